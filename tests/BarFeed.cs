using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.NinjaScript.EvtaZo;
using Xunit;

// The stand-in's instrument and account lists are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaZoDashboard.Tests
{
    // Builds bars on one instrument of the stand-in's feed, one minute apart. Mirrored, every price is
    // reflected around 200 (highs become lows), so a rising run falls and a long case becomes a short one.
    public class BarFeed
    {
        public readonly Instrument Instrument = new Instrument("ES 03-27", 0.25, 50);
        public readonly List<string> Log = new List<string>();
        public DateTime Time = new DateTime(2026, 1, 5, 10, 0, 0);
        public double Last = 100;
        private readonly bool mirrored;

        public BarFeed(bool mirrored = false)
        {
            this.mirrored = mirrored;
        }

        public void Bar(double open, double high, double low, double close)
        {
            if (mirrored) Instrument.AddBar(Time, 200 - open, 200 - low, 200 - high, 200 - close);
            else Instrument.AddBar(Time, open, high, low, close);
            Last = close;
            Time = Time.AddMinutes(1);
        }

        // count bars, each closing step away from the one before, with half a point of wick each side.
        public void Trend(int count, double step)
        {
            for (int i = 0; i < count; i++)
            {
                double open = Last, close = Last + step;
                Bar(open, Math.Max(open, close) + 0.5, Math.Min(open, close) - 0.5, close);
            }
        }

        // As the dashboard tab starts an engine for its BUY or SELL button.
        public ME2TradingEngine Engine(bool isBuy, int startTime = 0, int endTime = 0)
        {
            var engine = new ME2TradingEngine(isBuy ? "Buy1" : "Sell1", isBuy, 1, Log.Add) { StartTime = startTime, EndTime = endTime };
            engine.Start(Instrument, new Account("Sim101"), new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 });
            return engine;
        }
    }
}
