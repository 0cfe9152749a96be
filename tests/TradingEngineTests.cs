/*
 * Drives the trading engine through BarFeed. Each test pushes a history of bars and creates a buy
 * or sell engine with feed.Engine, optionally with a trading window given as HHMM start and end.
 * It then pushes more bars and checks CurrentPosition, LastNetValue and the lines written to
 * feed.Log. Most theories also run on a mirrored feed, where every price is 200 less the plain
 * one, so the same moves that make a long make a short and each rule is checked for both sides.
 */
using System;
using System.Linq;
using NinjaTrader.Cbi;
using Xunit;

namespace EvtaZoDashboard.Tests
{
    public class TradingEngineTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FirstLoadEntersWithTheTrendAndTheOtherSideWaits(bool mirrored)
        {
            var feed = new BarFeed(mirrored);
            feed.Trend(20, 1);

            // On a rising history, the buy engine enters at once when it loads, while the sell
            // engine only logs that it waits; on the mirrored feed the two roles swap.
            var buy = feed.Engine(true);
            var sell = feed.Engine(false);

            Assert.Equal(mirrored ? MarketPosition.Flat : MarketPosition.Long, buy.CurrentPosition);
            Assert.Equal(mirrored ? MarketPosition.Short : MarketPosition.Flat, sell.CurrentPosition);
            Assert.Contains(feed.Log, l => l.StartsWith(mirrored ? "[Sell1] ▼ SHORT IMMEDIATE" : "[Buy1] ► LONG IMMEDIATE"));
            Assert.Contains(feed.Log, l => l.StartsWith(mirrored ? "[Buy1] Waiting for Long entry" : "[Sell1] Waiting for Short entry"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EntersOnANewClosedBarWhenFlat(bool mirrored)
        {
            var feed = new BarFeed(mirrored);
            feed.Trend(20, -1);
            // Engine(!mirrored) is the buy engine on a plain feed and the sell engine on a
            // mirrored one, so it faces a trend against it and stays flat.
            var engine = feed.Engine(!mirrored);
            Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);

            // Six rising bars turn the trend, and the flat engine enters on a new closed bar, with
            // LastNetValue at or above 0 for a long and below 0 for a short.
            feed.Trend(6, 1);

            Assert.Equal(mirrored ? MarketPosition.Short : MarketPosition.Long, engine.CurrentPosition);
            Assert.Contains(feed.Log, l => l.Contains(mirrored ? "▼ SHORT ENTRY" : "► LONG ENTRY"));
            Assert.True(mirrored ? engine.LastNetValue < 0 : engine.LastNetValue >= 0);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExitsWhenNetCrossesOver(bool mirrored)
        {
            var feed = new BarFeed(mirrored);
            feed.Trend(20, 1);
            var engine = feed.Engine(!mirrored);

            // Four falling bars after the entry pull Net across zero, and the position closes for
            // that reason alone.
            feed.Trend(4, -1);

            Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);
            Assert.Contains(feed.Log, l => l.Contains(mirrored ? "▲ EXIT SHORT (Net Crossover)" : "◄ EXIT LONG (Net Crossover)"));
        }

        // Entry on bar 18: the stop is the lowest low of bars 16 to 18 (115.5) less a tick, 115.25.
        // Bar 20 closes at 115.1 with a long lower wick, so Net stays positive and only the stop exits.
        [Theory]
        [InlineData(false, "◄ EXIT LONG (Stop Loss) @ Close=115.10 < Stop=115.25")]
        [InlineData(true, "▲ EXIT SHORT (Stop Loss) @ Close=84.90 > Stop=84.75")]
        public void StopLossLiesATickBeyondTheLastThreeBars(bool mirrored, string exit)
        {
            // Mirrored, 115.10 becomes 84.90 and the stop 115.25 becomes 84.75, so the short exits
            // because the close rises above the stop.
            var feed = new BarFeed(mirrored);
            feed.Trend(20, 1);
            var engine = feed.Engine(!mirrored);

            feed.Bar(120, 120.5, 110, 115.1);
            feed.Trend(1, 0);

            Assert.Contains(feed.Log, l => l.EndsWith(exit));
            Assert.DoesNotContain(feed.Log, l => l.Contains("Net Crossover"));
        }

        // Ten more rising bars pull the SAR up behind the trend; bar 30 drops to 126.25, below the
        // SAR (126.66) less a tick, while Net stays positive and the stop lies far below.
        [Theory]
        [InlineData(false, "◄ EXIT LONG (PSAR) @ Close=126.25 <= PSARStop=126.41")]
        [InlineData(true, "▲ EXIT SHORT (PSAR) @ Close=73.75 >= PSARStop=73.59")]
        public void ExitsWhenTheCloseCrossesTheParabolicSar(bool mirrored, string exit)
        {
            // The PSAR stop is 126.66 less a 0.25 tick, 126.41, and the close may touch it (<=) to
            // exit; mirrored, 73.75 >= 73.59.
            var feed = new BarFeed(mirrored);
            feed.Trend(20, 1);
            feed.Engine(!mirrored);
            feed.Trend(10, 1);

            feed.Bar(130, 130, 126.25, 126.25);
            feed.Trend(1, 0);

            Assert.Contains(feed.Log, l => l.EndsWith(exit));
        }

        [Theory]
        [InlineData(930, 1600, 10, true)]
        [InlineData(930, 1600, 8, false)]
        [InlineData(1800, 400, 2, true)]
        [InlineData(1800, 400, 12, false)]
        [InlineData(1800, 1800, 12, true)]
        public void TradesOnlyInsideTheTimeWindow(int start, int end, int hour, bool inside)
        {
            // Times are HHMM: 1800 to 400 wraps past midnight, so hour 2 is inside and hour 12
            // outside, and equal start and end let every hour in.
            var feed = new BarFeed { Time = new DateTime(2026, 1, 5, hour, 0, 0) };
            feed.Trend(20, 1);

            var engine = feed.Engine(true, start, end);

            Assert.Equal(inside ? MarketPosition.Long : MarketPosition.Flat, engine.CurrentPosition);
            Assert.Equal(!inside, feed.Log.Contains("[Buy1] Outside trading time, waiting..."));
            // The logged time is that of the twentieth bar, 19 minutes past the start hour, so
            // hour 8 logs Time 819.
            Assert.Equal(!inside, feed.Log.Contains($"[Buy1] Time {hour * 100 + 19} outside window [{start}-{end}]"));
        }

        [Fact]
        public void SkipsNewBarsUntilTheWindowOpens()
        {
            // The twenty bars run from 9:09 to 9:28, so the engine loads outside the window, the
            // 9:29 bar is skipped, and the 9:30 bar opens the window and enters.
            var feed = new BarFeed { Time = new DateTime(2026, 1, 5, 9, 9, 0) };
            feed.Trend(20, 1);
            var engine = feed.Engine(true, 930, 1600);

            feed.Trend(1, 1);
            Assert.Equal("[Buy1] Outside trading time, skipping", feed.Log.Last());
            Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);

            feed.Trend(1, 1);
            Assert.Equal(MarketPosition.Long, engine.CurrentPosition);
            Assert.Contains(feed.Log, l => l.StartsWith("[Buy1] ► LONG ENTRY"));
        }

        [Fact]
        public void NothingHappensBelowTwentyBars()
        {
            var feed = new BarFeed();
            feed.Trend(10, 1);
            var engine = feed.Engine(true);

            // Ten bars at load plus nine give 19, short of the twenty needed, so only the two
            // subscription lines appear and LastNetValue stays NaN; the twentieth bar then enters
            // long.
            feed.Trend(9, 1);

            Assert.Equal(new[] { "[Buy1] Starting data subscription...", "[Buy1] Data subscription active. Bars: 10" }, feed.Log);
            Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);
            Assert.True(double.IsNaN(engine.LastNetValue));

            feed.Trend(1, 1);
            Assert.Equal(MarketPosition.Long, engine.CurrentPosition);
        }

        [Fact]
        public void BarsAfterStopChangeNothing()
        {
            var feed = new BarFeed();
            feed.Trend(20, 1);
            var engine = feed.Engine(true);
            // After Stop, falling bars that would otherwise close the trade leave CurrentPosition
            // at Long, and LastNetValue reads NaN.
            engine.Stop();

            feed.Trend(5, -1);

            Assert.Equal("[Buy1] Stopped", feed.Log.Last());
            Assert.Equal(MarketPosition.Long, engine.CurrentPosition);
            Assert.True(double.IsNaN(engine.LastNetValue));
        }
    }
}
