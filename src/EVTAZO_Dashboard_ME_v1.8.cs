#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.Gui.NinjaScript.EvtaZo
{
    public class EVTAZO_Dashboard_ME : NinjaTrader.NinjaScript.AddOnBase
    {
        private NinjaTrader.Gui.Tools.NTMenuItem addOnFrameworkMenuItem;
        private NinjaTrader.Gui.Tools.NTMenuItem existingMenuItemInControlCenter;

        protected override void OnStateChange()
        {
            if (State == NinjaTrader.NinjaScript.State.SetDefaults)
            {
                Description = "EVTAZO Dashboard ME";
                Name = "EVTAZO Dashboard ME";
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            ControlCenter controlCenterWindow = window as ControlCenter;
            if (controlCenterWindow == null)
                return;

            existingMenuItemInControlCenter = NinjaTrader.NinjaScript.Extensions.FindFirst(controlCenterWindow, "ControlCenterMenuItemNew") as NinjaTrader.Gui.Tools.NTMenuItem;
            if (existingMenuItemInControlCenter == null)
                return;

            addOnFrameworkMenuItem = new NinjaTrader.Gui.Tools.NTMenuItem
            {
                Header = "EVTAZO Dashboard ME v1.8",
                Style = Application.Current.TryFindResource("MainMenuItem") as Style
            };
            existingMenuItemInControlCenter.Items.Add(addOnFrameworkMenuItem);
            addOnFrameworkMenuItem.Click += OnMenuItemClick;
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (addOnFrameworkMenuItem != null && window is ControlCenter)
            {
                if (existingMenuItemInControlCenter != null && existingMenuItemInControlCenter.Items.Contains(addOnFrameworkMenuItem))
                    existingMenuItemInControlCenter.Items.Remove(addOnFrameworkMenuItem);

                addOnFrameworkMenuItem.Click -= OnMenuItemClick;
                addOnFrameworkMenuItem = null;
            }
        }

        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Execute directly without license check
            NinjaTrader.Core.Globals.RandomDispatcher.BeginInvoke(new Action(() =>
            {
                EvtaZoDash2Window window = new EvtaZoDash2Window();
                window.Show();
            }));
        }
    }

    public class EvtaZoDash2WindowFactory : NinjaTrader.Gui.Tools.INTTabFactory
    {
        public NinjaTrader.Gui.Tools.NTWindow CreateParentWindow()
        {
            return new EvtaZoDash2Window();
        }

        public NinjaTrader.Gui.Tools.NTTabPage CreateTabPage(string typeName, bool isTrue)
        {
            return new EvtaZoDash2Tab();
        }
    }

    public class EvtaZoDash2Window : NinjaTrader.Gui.Tools.NTWindow, NinjaTrader.Gui.Tools.IWorkspacePersistence
    {
        private string WSName = "";
        private XElement WSElement = null;

        public EvtaZoDash2Window()
        {
            Caption = "EVTAZO Dashboard ME v1.8";
            Width = 600;
            Height = 760;
            WindowState = WindowState.Normal;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ResizeMode = System.Windows.ResizeMode.CanResize;

            var tabcontrol = new System.Windows.Controls.TabControl();
            NinjaTrader.Gui.Tools.TabControlManager.SetIsMovable(tabcontrol, true);
            NinjaTrader.Gui.Tools.TabControlManager.SetFactory(tabcontrol, new EvtaZoDash2WindowFactory());
            Content = tabcontrol;

            tabcontrol.AddNTTabPage(new EvtaZoDash2Tab());

            this.Loaded += (o, e) =>
            {
                if (WorkspaceOptions == null)
                {
                    if (WSName == "")
                        WSName = "TOPHF2-" + System.Guid.NewGuid().ToString("N");
                    WorkspaceOptions = new NinjaTrader.Gui.Tools.WorkspaceOptions(WSName, this);
                }
                if (MainTabControl != null && WSElement != null)
                {
                    MainTabControl.RestoreFromXElement(WSElement);
                }
            };

            this.Unloaded += (o, e) =>
            {
                if (MainTabControl != null && WSElement != null)
                {
                    MainTabControl.SaveToXElement(WSElement);
                }
            };
        }

        public void Restore(XDocument document, XElement element)
        {
            if (MainTabControl != null)
            {
                MainTabControl.RestoreFromXElement(element);
                WSElement = element;
            }
        }

        public void Save(XDocument document, XElement element)
        {
            if (MainTabControl != null)
            {
                MainTabControl.SaveToXElement(element);
                WSElement = element;
            }
        }

        public NinjaTrader.Gui.Tools.WorkspaceOptions WorkspaceOptions { get; set; }
    }

    // Trading Engine for ME2
    public class ME2TradingEngine
    {
        public string Name { get; set; }
        public bool IsLong { get; set; }
        public int Qty { get; set; }
        public bool IsEnabled { get; set; }
        public int AnalysisPeriod { get; set; } = 5;
        public int NetAvgLength { get; set; } = 3;
        public int StopLookback { get; set; } = 3;
        public double LastNetValue = double.NaN;

        public NinjaTrader.Cbi.Instrument Instrument { get; set; }
        public NinjaTrader.Cbi.Account Account { get; set; }
        public NinjaTrader.Data.BarsPeriod BarsPeriod { get; set; }
        public int StartTime { get; set; }
        public int EndTime { get; set; }

        private NinjaTrader.Data.BarsRequest barsRequest;
        private NinjaTrader.Data.Bars bars;
        private int LastProcessedBarCount;
        public NinjaTrader.Cbi.MarketPosition CurrentPosition { get; set; } = NinjaTrader.Cbi.MarketPosition.Flat;
        private double BuyStopPrice = 0.0;
        private double SellStopPrice = 0.0;

        // Default PSAR settings
        private double ParabolicSARValue = 0.0;
        private double AF = 0.02;
        private double AFStep = 0.02;
        private double AFLimit = 0.2;
        private double EP = 0;
        private bool IsLongSAR = true;

        private Action<string> Logger;

        public ME2TradingEngine(string name, bool isLong, int qty, Action<string> logger)
        {
            Name = name;
            IsLong = isLong;
            Qty = qty;
            Logger = logger;
            IsEnabled = false;
        }

        public void Start(NinjaTrader.Cbi.Instrument instrument, NinjaTrader.Cbi.Account account, NinjaTrader.Data.BarsPeriod barsPeriod)
        {
            Instrument = instrument;
            Account = account;
            BarsPeriod = barsPeriod;

            Logger($"[{Name}] Starting data subscription...");

            var loadComplete = new System.Threading.ManualResetEvent(false);
            barsRequest = new NinjaTrader.Data.BarsRequest(Instrument, 200);
            barsRequest.BarsPeriod = new NinjaTrader.Data.BarsPeriod
            {
                BarsPeriodType = barsPeriod.BarsPeriodType,
                Value = barsPeriod.Value
            };
            barsRequest.TradingHours = Instrument.MasterInstrument.TradingHours;

            barsRequest.Update += OnBarsUpdate;
            barsRequest.Request((barsReq, errorCode, errorMessage) =>
            {
                if (errorCode != NinjaTrader.Cbi.ErrorCode.NoError)
                {
                    Logger($"[{Name}] ERROR: {errorMessage}");
                    loadComplete.Set();
                    return;
                }

                bars = barsReq.Bars;
                Logger($"[{Name}] Data subscription active. Bars: {(bars != null ? bars.Count.ToString() : "null")}");

                // IMMEDIATE entry check on first load
                if (bars != null && bars.Count >= 20)
                {
                    LastProcessedBarCount = bars.Count;
                    
                    if (IsTradingTime())
                    {
                        double netCurrent = CalculateNet(bars.Count - 2);
                        double prevNet = CalculateNet(bars.Count - 3);
                        Logger($"[{Name}] INITIAL CHECK: Net={netCurrent:F4}, PrevNet={prevNet:F4}");
                        TryEnter(netCurrent, "IMMEDIATE");
                    }
                    else
                    {
                        Logger($"[{Name}] Outside trading time, waiting...");
                    }
                }

                loadComplete.Set();
            });

            // Wait for data to load before setting enabled
            loadComplete.WaitOne(2000);
            
            IsEnabled = true;
        }

        public void Stop()
        {
            IsEnabled = false;
            if (barsRequest != null)
            {
                barsRequest.Update -= OnBarsUpdate;
                barsRequest.Dispose();
                barsRequest = null;
            }
            bars = null;
            Logger($"[{Name}] Stopped");
        }

        private void OnBarsUpdate(object sender, NinjaTrader.Data.BarsUpdateEventArgs e)
        {
            // Check if disabled or no data
            if (!IsEnabled || bars == null || bars.Count < 20)
                return;
            
            try
            {
                int barCount = bars.Count;

                if (barCount <= LastProcessedBarCount)
                    return;

                LastProcessedBarCount = barCount;

                if (!IsTradingTime())
                {
                    Logger($"[{Name}] Outside trading time, skipping");
                    return;
                }

                int idxCurrent = barCount - 2;
                double netCurrent = CalculateNet(idxCurrent);
                LastNetValue = netCurrent;

                DateTime barTime = bars.GetTime(idxCurrent);
                Logger($"[{Name}] NEW BAR CLOSED @ {barTime:HH:mm:ss} | Net={netCurrent:F4} | Pos={CurrentPosition}");

                ProcessExits(netCurrent);
                ProcessEntries(netCurrent);
            }
            catch (Exception ex)
            {
                Logger($"[{Name}] ERROR in OnBarsUpdate: {ex.Message}");
            }
        }

        private double CalculateNet(int idx)
        {
            if (bars == null || idx < AnalysisPeriod || idx >= bars.Count) return 0.0;

            int lookback = NetAvgLength * 10;
            int startIdx = Math.Max(AnalysisPeriod, idx - lookback);

            var distLowList = new List<double>();
            var distHighList = new List<double>();

            for (int i = startIdx; i <= idx; i++)
            {
                double minPeriod = double.MaxValue;
                double maxPeriod = double.MinValue;

                for (int j = 0; j < AnalysisPeriod; j++)
                {
                    minPeriod = Math.Min(minPeriod, bars.GetLow(i - j));
                    maxPeriod = Math.Max(maxPeriod, bars.GetHigh(i - j));
                }

                distLowList.Add(bars.GetClose(i) - minPeriod);
                distHighList.Add(maxPeriod - bars.GetClose(i));
            }

            var netList = new List<double>();
            for (int k = 0; k < distLowList.Count; k++)
            {
                netList.Add(distLowList[k] - distHighList[k]);
            }

            return CalculateEMA(netList, NetAvgLength);
        }

        private double CalculateEMA(List<double> series, int period)
        {
            if (series.Count == 0) return 0.0;
            if (period > series.Count) period = series.Count;

            double sum = 0;
            for (int i = 0; i < period; i++)
                sum += series[i];
            double ema = sum / period;

            double alpha = 2.0 / (period + 1);
            for (int i = period; i < series.Count; i++)
            {
                ema = series[i] * alpha + ema * (1 - alpha);
            }
            return ema;
        }

        private void ProcessExits(double netCurrent)
        {
            if (CurrentPosition == NinjaTrader.Cbi.MarketPosition.Flat)
                return;

            int idxCurrent = bars.Count - 2;
            double close = bars.GetClose(idxCurrent);
            double high = bars.GetHigh(idxCurrent);
            double low = bars.GetLow(idxCurrent);
            double tickSize = Instrument?.MasterInstrument.TickSize ?? 0.25;

            if (CurrentPosition == NinjaTrader.Cbi.MarketPosition.Long)
            {
                UpdateParabolicSAR(true, high, low);

                if (netCurrent < 0.0)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Flat;
                    Logger($"[{Name}] ◄ EXIT LONG (Net Crossover) @ Net={netCurrent:F4}");
                    return;
                }

                if (close < BuyStopPrice)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Flat;
                    Logger($"[{Name}] ◄ EXIT LONG (Stop Loss) @ Close={close:F2} < Stop={BuyStopPrice:F2}");
                    return;
                }

                double psarStopPrice = ParabolicSARValue - tickSize;
                if (close <= psarStopPrice)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Flat;
                    Logger($"[{Name}] ◄ EXIT LONG (PSAR) @ Close={close:F2} <= PSARStop={psarStopPrice:F2}");
                    return;
                }
            }
            else if (CurrentPosition == NinjaTrader.Cbi.MarketPosition.Short)
            {
                UpdateParabolicSAR(false, high, low);

                if (netCurrent >= 0.0)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Flat;
                    Logger($"[{Name}] ▲ EXIT SHORT (Net Crossover) @ Net={netCurrent:F4}");
                    return;
                }

                if (close > SellStopPrice)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Flat;
                    Logger($"[{Name}] ▲ EXIT SHORT (Stop Loss) @ Close={close:F2} > Stop={SellStopPrice:F2}");
                    return;
                }

                double psarStopPrice = ParabolicSARValue + tickSize;
                if (close >= psarStopPrice)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Flat;
                    Logger($"[{Name}] ▲ EXIT SHORT (PSAR) @ Close={close:F2} >= PSARStop={psarStopPrice:F2}");
                    return;
                }
            }
        }

        // Separate method for normal entries (only when Flat)
        private void ProcessEntries(double netCurrent)
        {
            // Only check entries when flat (normal bar trigger)
            if (CurrentPosition != NinjaTrader.Cbi.MarketPosition.Flat)
                return;

            TryEnter(netCurrent, "ENTRY");
        }

        // Shared entry logic for both IMMEDIATE and ENTRY
        private void TryEnter(double netCurrent, string tag)
        {
            int idxCurrent = bars.Count - 2;
            double low = bars.GetLow(idxCurrent);
            double high = bars.GetHigh(idxCurrent);
            double tickSize = Instrument?.MasterInstrument.TickSize ?? 0.25;

            if (IsLong)
            {
                if (netCurrent >= 0.0)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Long;
                    BuyStopPrice = CalculateLowest(idxCurrent, StopLookback) - tickSize;
                    InitializeParabolicSAR(true, low);
                    Logger($"[{Name}] ► LONG {tag} @ Net={netCurrent:F4}, Stop={BuyStopPrice:F2}, PSAR={ParabolicSARValue:F2}");
                }
                else
                {
                    Logger($"[{Name}] Waiting for Long entry: Net={netCurrent:F4} (need >= 0)");
                }
            }
            else
            {
                if (netCurrent < 0.0)
                {
                    CurrentPosition = NinjaTrader.Cbi.MarketPosition.Short;
                    SellStopPrice = CalculateHighest(idxCurrent, StopLookback) + tickSize;
                    InitializeParabolicSAR(false, high);
                    Logger($"[{Name}] ▼ SHORT {tag} @ Net={netCurrent:F4}, Stop={SellStopPrice:F2}, PSAR={ParabolicSARValue:F2}");
                }
                else
                {
                    Logger($"[{Name}] Waiting for Short entry: Net={netCurrent:F4} (need < 0)");
                }
            }
        }

        private double CalculateLowest(int idx, int period)
        {
            if (bars == null || bars.Count < period) return 0.0;
            
            double lowest = double.MaxValue;
            for (int i = 0; i < Math.Min(period, idx + 1); i++)
            {
                lowest = Math.Min(lowest, bars.GetLow(idx - i));
            }
            return lowest != double.MaxValue ? lowest : 0.0;
        }

        private double CalculateHighest(int idx, int period)
        {
            if (bars == null || bars.Count < period) return 0.0;
            
            double highest = double.MinValue;
            for (int i = 0; i < Math.Min(period, idx + 1); i++)
            {
                highest = Math.Max(highest, bars.GetHigh(idx - i));
            }
            return highest != double.MinValue ? highest : 0.0;
        }

        private void InitializeParabolicSAR(bool isLong, double price)
        {
            IsLongSAR = isLong;
            AF = AFStep;
            EP = price;
            ParabolicSARValue = price;
        }

        private void UpdateParabolicSAR(bool isLong, double high, double low)
        {
            if (isLong)
            {
                if (high > EP)
                {
                    EP = high;
                    AF = Math.Min(AF + AFStep, AFLimit);
                }
                ParabolicSARValue += AF * (EP - ParabolicSARValue);
                double prevLow = bars.Count >= 4 ? Math.Min(bars.GetLow(bars.Count - 3), bars.GetLow(bars.Count - 4)) : low;
                if (ParabolicSARValue > prevLow)
                    ParabolicSARValue = prevLow;
            }
            else
            {
                if (low < EP)
                {
                    EP = low;
                    AF = Math.Min(AF + AFStep, AFLimit);
                }
                ParabolicSARValue += AF * (EP - ParabolicSARValue);
                double prevHigh = bars.Count >= 4 ? Math.Max(bars.GetHigh(bars.Count - 3), bars.GetHigh(bars.Count - 4)) : high;
                if (ParabolicSARValue < prevHigh)
                    ParabolicSARValue = prevHigh;
            }
        }

        private bool IsTradingTime()
        {
            if (bars == null || bars.Count == 0) return false;
            if (StartTime == 0 && EndTime == 0) return true;

            DateTime lastBarTime = bars.GetTime(bars.Count - 1);
            int currentTime = lastBarTime.Hour * 100 + lastBarTime.Minute;

            if (StartTime == EndTime) return true;

            bool inWindow;
            if (StartTime < EndTime)
                inWindow = (currentTime >= StartTime && currentTime < EndTime);
            else
                inWindow = (currentTime >= StartTime || currentTime < EndTime);

            if (!inWindow)
            {
                Logger($"[{Name}] Time {currentTime} outside window [{StartTime}-{EndTime}]");
            }
            
            return inWindow;
        }
    }

    // Extreme Energy Monitor for ME2 - uses the selected timeframe per slot
    public class ExtremeEnergyMonitorME
    {
        private int Period1 = 3;
        private int Period2 = 7;
        private int Period3 = 14;
        private double PipsMinSepPercent = 50;
        private double Factor = 1.2;

        private NinjaTrader.Data.BarsRequest[] barsRequests = new NinjaTrader.Data.BarsRequest[4];
        private NinjaTrader.Data.Bars[] barsData = new NinjaTrader.Data.Bars[4];
        public int[] States = new int[4];
        private bool isRunning = false;
        private NinjaTrader.Cbi.Instrument Instrument;

        public void Start(NinjaTrader.Cbi.Instrument instrument)
        {
            Instrument = instrument;
            if (Instrument == null) return;

            isRunning = true;
            // Slots are requested individually through SetSlot
        }

        public void Stop()
        {
            isRunning = false;
            for (int i = 0; i < 4; i++)
            {
                barsRequests[i]?.Dispose();
                barsRequests[i] = null;
                barsData[i] = null;
                States[i] = 0;
            }
        }

        public void SetSlot(int slot, NinjaTrader.Data.BarsPeriodType type, int value)
        {
            if (slot < 0 || slot > 3 || Instrument == null || !isRunning) return;

            // Clear previous
            barsRequests[slot]?.Dispose();
            barsRequests[slot] = null;
            barsData[slot] = null;
            States[slot] = 0;

            var req = new NinjaTrader.Data.BarsRequest(Instrument, 500);
            req.BarsPeriod = new NinjaTrader.Data.BarsPeriod
            {
                BarsPeriodType = type,
                Value = value
            };
            req.TradingHours = Instrument.MasterInstrument.TradingHours;

            req.Update += (sender, e) =>
            {
                if (!isRunning) return;
                var bars = barsData[slot];
                if (bars == null || bars.Count < 20) return;
                int latestIdx = bars.Count - 1;
                States[slot] = CalculateState(bars, latestIdx);
            };

            barsRequests[slot] = req;
            req.Request((barsReq, errorCode, errorMessage) =>
            {
                if (errorCode != NinjaTrader.Cbi.ErrorCode.NoError) return;
                barsData[slot] = barsReq.Bars;
                if (barsData[slot] != null && barsData[slot].Count >= 20)
                {
                    int latestIdx = barsData[slot].Count - 1;
                    States[slot] = CalculateState(barsData[slot], latestIdx);
                }
            });
        }

        private int CalculateState(NinjaTrader.Data.Bars b, int idx)
        {
            if (b == null || idx < Period3 || idx < 14) return 0;

            double ssa = CalculateEMA(b, idx, Period1, true);
            double ssb = CalculateEMA(b, idx, Period2, false);
            double ssc = CalculateEMA(b, idx, Period3, true);

            double upline = Math.Max(Math.Max(ssa, ssb), ssc);
            double dnline = Math.Min(Math.Min(ssa, ssb), ssc);
            double vector = upline - dnline;

            double atr = CalculateATR(b, idx, 14);
            double thresh = atr * (PipsMinSepPercent / 100.0);

            bool enxUp = ssa > ssb && vector > thresh * Factor;
            bool enxDn = ssb > ssa && vector > thresh * Factor;

            if (enxUp) return 1;
            if (enxDn) return -1;
            return 0;
        }

        private double CalculateEMA(NinjaTrader.Data.Bars b, int endIdx, int period, bool useClose)
        {
            double alpha = 2.0 / (period + 1);
            int startIdx = 0;
            double ema = useClose ? b.GetClose(startIdx) : b.GetOpen(startIdx);
            for (int i = startIdx + 1; i <= endIdx; i++)
            {
                double val = useClose ? b.GetClose(i) : b.GetOpen(i);
                ema = (val - ema) * alpha + ema;
            }
            return ema;
        }

        private double CalculateATR(NinjaTrader.Data.Bars b, int idx, int period)
        {
            if (idx < 1) return 0;

            double alpha = 1.0 / period;
            int startIdx = 1;

            double maxHL = b.GetHigh(startIdx) - b.GetLow(startIdx);
            double maxHC = Math.Abs(b.GetHigh(startIdx) - b.GetClose(startIdx - 1));
            double maxLC = Math.Abs(b.GetLow(startIdx) - b.GetClose(startIdx - 1));
            double atr = Math.Max(maxHL, Math.Max(maxHC, maxLC));

            for (int i = startIdx + 1; i <= idx; i++)
            {
                double hl = b.GetHigh(i) - b.GetLow(i);
                double hc = Math.Abs(b.GetHigh(i) - b.GetClose(i - 1));
                double lc = Math.Abs(b.GetLow(i) - b.GetClose(i - 1));
                double tr = Math.Max(hl, Math.Max(hc, lc));
                atr = (tr - atr) * alpha + atr;
            }
            return atr;
        }
    }
}
