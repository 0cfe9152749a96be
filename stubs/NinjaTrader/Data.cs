// Stand-in for the NinjaTrader 8 platform, written from this project's calls: the bar feed.
// Bars are served as the host adds them (Instrument.AddBar); the requested BarsPeriod is kept but
// not used to aggregate, so every request of an instrument sees the same bars.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Second, Minute, Day }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class TradingHours { }

    public class MarketDataEventArgs : EventArgs { }

    public class BarsUpdateEventArgs : EventArgs { }

    public class Bars
    {
        private readonly List<DateTime> times = new List<DateTime>();
        private readonly List<double[]> prices = new List<double[]>();

        internal Bars() { }

        internal void Add(DateTime time, double open, double high, double low, double close)
        {
            times.Add(time);
            prices.Add(new[] { open, high, low, close });
        }

        public int Count => times.Count;
        public DateTime GetTime(int index) => times[index];
        public double GetOpen(int index) => prices[index][0];
        public double GetHigh(int index) => prices[index][1];
        public double GetLow(int index) => prices[index][2];
        public double GetClose(int index) => prices[index][3];
    }

    public class BarsRequest : IDisposable
    {
        private readonly Instrument instrument;
        private Action barAdded;

        public BarsRequest(Instrument instrument, int barsBack)
        {
            this.instrument = instrument;
        }

        public BarsPeriod BarsPeriod { get; set; }
        public TradingHours TradingHours { get; set; }
        public Bars Bars { get; private set; }
        public event EventHandler<BarsUpdateEventArgs> Update;

        public void Request(Action<BarsRequest, ErrorCode, string> callback)
        {
            Bars = instrument.Bars;
            barAdded = () => Update?.Invoke(this, new BarsUpdateEventArgs());
            instrument.BarAdded += barAdded;
            callback(this, ErrorCode.NoError, "");
        }

        // Ends the live subscription: later bars no longer raise Update.
        public void Dispose()
        {
            instrument.BarAdded -= barAdded;
        }
    }
}
