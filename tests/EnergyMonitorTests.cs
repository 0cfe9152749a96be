/*
 * Checks ExtremeEnergyMonitorME against bars pushed through a BarFeed. Each test builds a price
 * history, starts the monitor on the feed's instrument and sets slot 0 to one-minute bars, then
 * reads States, which holds one value for each of four slots. A slot reads 0 until there are
 * twenty bars. After that, a rising trend gives 1, the mirrored feed gives -1 and a flat one gives
 * 0, and each later bar updates the value live.
 */
using NinjaTrader.Data;
using NinjaTrader.Gui.NinjaScript.EvtaZo;
using Xunit;

namespace EvtaZoDashboard.Tests
{
    public class EnergyMonitorTests
    {
        // As the dashboard tab joins it: started for the instrument, then one slot set.
        private static ExtremeEnergyMonitorME Monitor(BarFeed feed)
        {
            var monitor = new ExtremeEnergyMonitorME();
            monitor.Start(feed.Instrument);
            monitor.SetSlot(0, BarsPeriodType.Minute, 1);
            return monitor;
        }

        [Theory]
        [InlineData(false, 1, 1)]
        [InlineData(true, 1, -1)]
        [InlineData(false, 0, 0)]
        public void StateFollowsTheSpreadOfTheAverages(bool mirrored, double step, int state)
        {
            var feed = new BarFeed(mirrored);
            feed.Trend(20, step);

            // Only slot 0 was set, so the other three entries stay 0 whatever the trend.
            Assert.Equal(new[] { state, 0, 0, 0 }, Monitor(feed).States);
        }

        [Fact]
        public void NewBarsUpdateTheStateOnceThereAreTwenty()
        {
            var feed = new BarFeed();
            feed.Trend(19, 1);
            var monitor = Monitor(feed);
            Assert.Equal(0, monitor.States[0]);

            feed.Trend(1, 1);
            Assert.Equal(1, monitor.States[0]);

            // Eight falling bars after twenty rising ones are enough to turn slot 0 from 1 to -1.
            feed.Trend(8, -1);
            Assert.Equal(-1, monitor.States[0]);
        }

        [Fact]
        public void SlotsOutsideTheFourOrSetBeforeStartAreIgnored()
        {
            var feed = new BarFeed();
            feed.Trend(20, 1);
            var monitor = new ExtremeEnergyMonitorME();
            // Set before Start, so this slot does not count: even a rising bar after Start leaves
            // slot 0 at 0.
            monitor.SetSlot(0, BarsPeriodType.Minute, 1);
            monitor.Start(feed.Instrument);
            // Indexes -1 and 4 lie outside the four slots and must neither throw nor change any
            // state.
            monitor.SetSlot(-1, BarsPeriodType.Minute, 1);
            monitor.SetSlot(4, BarsPeriodType.Minute, 1);

            feed.Trend(1, 1);

            Assert.Equal(new[] { 0, 0, 0, 0 }, monitor.States);
        }

        [Fact]
        public void StopResetsTheStates()
        {
            var feed = new BarFeed();
            feed.Trend(20, 1);
            var monitor = Monitor(feed);
            Assert.Equal(1, monitor.States[0]);

            // After Stop the states are back at 0, and a further rising bar does not bring slot 0
            // back.
            monitor.Stop();
            feed.Trend(1, 1);

            Assert.Equal(0, monitor.States[0]);
        }
    }
}
