// Replays bars from a CSV file (time,open,high,low,close) through the dashboard's trading engines and
// energy monitor. It does the host's part only: the instrument and its bars on the platform's stand-in.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.NinjaScript.EvtaZo;

namespace EvtaZoDashboard.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Replay.exe BARS.csv");
                return 2;
            }
            var rows = File.ReadLines(args[0]).Skip(1).Where(line => line.Trim() != "").Select(line => line.Split(',')).ToList();
            var instrument = new Instrument("ES 03-27", 0.25, 50);
            var account = new Account("Sim101");
            foreach (string[] row in rows.Take(20)) AddBar(instrument, row);

            // As the dashboard tab starts a BUY and a SELL button's engine and one energy slot.
            var period = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 };
            new ME2TradingEngine("Buy1", true, 1, Console.WriteLine).Start(instrument, account, period);
            new ME2TradingEngine("Sell1", false, 1, Console.WriteLine).Start(instrument, account, period);
            var energy = new ExtremeEnergyMonitorME();
            energy.Start(instrument);
            energy.SetSlot(0, BarsPeriodType.Minute, 1);

            foreach (string[] row in rows.Skip(20))
            {
                AddBar(instrument, row);
                int state = energy.States[0];
                Console.WriteLine($"{row[0]} close {row[4]} | Energy 1M: {(state == 1 ? "BULL" : state == -1 ? "BEAR" : "---")}");
            }
            return 0;
        }

        private static void AddBar(Instrument instrument, string[] row)
        {
            double[] price = row.Skip(1).Take(4).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            instrument.AddBar(DateTime.Parse(row[0], CultureInfo.InvariantCulture), price[0], price[1], price[2], price[3]);
        }
    }
}
