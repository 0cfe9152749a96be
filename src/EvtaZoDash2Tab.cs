/*
 * Runs a trading tab that starts and stops per-button engines on one account and instrument, and
 * keeps the account's position in line with the engines' combined signed position. Each engine is
 * keyed by the name of the Buy1–Buy4 or Sell1–Sell4 button that toggles it. The constructor builds
 * the controls from the embedded XAML and starts a background loop that posts UpdateVisuals to the
 * UI thread twice a second. That pass repaints buttons, energy labels and PnL, then
 * ContinuousAutoSync sends market orders for the gap between the engines' net and DashboardOwnQty,
 * capped by the account's real position. OnExecutionUpdate moves DashboardOwnQty on fills of the
 * dashboard's own orders, while OrderPending and PauseAutoSync hold sync back during orders and
 * manual actions. Target and limit are measured from a PnL snapshot taken when the first engine
 * starts, and a hit runs ProcessFlattenAll.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.Gui.NinjaScript.EvtaZo
{
    /// <summary>
    /// Tab state lives in the fields below and is touched from the UI thread and from account and
    /// instrument event handlers. The background task reaches it only through the Dispatcher. The
    /// engine dictionary and the own-order sets are read and written under Locker.
    /// </summary>
    public class EvtaZoDash2Tab : NTTabPage
    {
        /// <summary>
        /// A key present means that button's engine is running, so each button owns at most one
        /// engine. The count drives the first-engine and last-engine branches in ToggleEngine.
        /// </summary>
        private Dictionary<string, ME2TradingEngine> Engines = new Dictionary<string, ME2TradingEngine>();
        private List<TimeframeOption> availableTimeframes;
        private ComboBox accountSelector;
        /// <summary>
        /// selectLeadAccount is what the selector currently shows. lastLeadAccount is the account
        /// whose PositionUpdate and ExecutionUpdate events are subscribed, and all orders, flattens
        /// and PnL reads go through it. AccountSelector_SelectionChanged makes the two equal after
        /// each change.
        /// </summary>
        private Account selectLeadAccount;
        private Account lastLeadAccount;
        /// <summary>
        /// Backs accountSelector with one entry per connected account name. UpdateVisuals refills
        /// it whenever it is empty, and OnConnectionStatusUpdate rebuilds it on each connection
        /// status change.
        /// </summary>
        private ObservableCollection<StrategyAccount> activeAccountCollection;
        private Instrument Instrument;
        private InstrumentSelector instrumentSelector;
        private TextBox textBoxQty, textBoxTarget, textBoxLimit;
        private CheckBox checkBoxHideAccount;
        private TextBlock textBlockAsterix;
        private ComboBox comboTimeframe1, comboTimeframe2, comboTimeframe3, comboTimeframe4;
        private Button buttonBuy1, buttonBuy2, buttonBuy3, buttonBuy4;
        private Button buttonSell1, buttonSell2, buttonSell3, buttonSell4;
        private Button buttonFlattenAll, buttonMatchAccount, buttonSetTarget, buttonSetLimit;
        private TextBlock textBlockUnrealized, textBlockTotal, textBlockAccPosition, textBlockSyncState;
        
        // Energy 4 slots
        private TextBlock[] textBlockEnergy = new TextBlock[4];
        private ComboBox[] comboEnergyTF = new ComboBox[4];
        /// <summary>
        /// Created lazily once an instrument exists and stopped and nulled on an instrument change.
        /// Its States array is read by slot index 0 to 3 on every UI tick.
        /// </summary>
        private ExtremeEnergyMonitorME energyMonitor;
        private List<TimeframeOption> energyTimeframes;

        /// <summary>
        /// The background loop ends after its current half-second sleep once StopProcess is set,
        /// which only Cleanup does.
        /// </summary>
        private Task MonitorProcess;
        private bool StopProcess;
        /// <summary>
        /// Today's realized PnL, recomputed from the account's executions on every UpdatePnLDisplay
        /// pass. It is set to zero when the local date changes.
        /// </summary>
        private double SessionRealizedPnL = 0;
        private object Locker = new object();
        /// <summary>
        /// PauseAutoSync blocks ContinuousAutoSync. AutoSyncPauseUntil gives its expiry:
        /// UpdateVisuals clears a finite time once it passes. DateTime.MaxValue lasts until an
        /// engine is started into an empty engine set.
        /// </summary>
        private bool PauseAutoSync = false;
        /// <summary>
        /// SubmitMarketOrder sets OrderPending. It is cleared by any position or execution update,
        /// a submit error, ProcessFlattenAll, or the five-second timeout in ContinuousAutoSync.
        /// While it is set, auto-sync sends nothing.
        /// </summary>
        private bool OrderPending = false;
        // Track fills emitted by this dashboard's own orders so the auto-sync
        // baseline tracks dashboard contributions exactly.
        private HashSet<NinjaTrader.Cbi.Order> MyOrders = new HashSet<NinjaTrader.Cbi.Order>();
        private HashSet<string> MyOrderIds = new HashSet<string>(); // also keyed by OrderId
        /// <summary>
        /// AutoSyncWindowCount counts auto-sync orders since AutoSyncWindowStart. The window
        /// restarts after three seconds, and a sixth order inside one window sets AutoSyncHalted.
        /// </summary>
        private int AutoSyncWindowCount = 0;
        private bool AutoSyncHalted = false;
        private DateTime AutoSyncWindowStart = DateTime.MinValue;
        /// <summary>
        /// Signed net quantity filled by the dashboard's own orders, with long positive and short
        /// negative. Auto-sync drives it toward the engines' net. Flatten paths set it to zero, and
        /// Match re-bases it to the account position.
        /// </summary>
        private int DashboardOwnQty = 0;
        /// <summary>
        /// Local date of the last PnL reset. Once DateTime.Now.Date differs from it,
        /// UpdatePnLDisplay clears the session figures and the baseline.
        /// </summary>
        private DateTime LastResetDate = DateTime.Now.Date;
        // stale-fill guards
        private DateTime OrderPendingSince = DateTime.MinValue;
        /// <summary>
        /// StartingPnL is session realized plus floating PnL across all positions, taken when an
        /// engine starts into an empty set with EnginesEverStarted false. Target and limit compare
        /// against the change from it.
        /// </summary>
        private DateTime AutoSyncPauseUntil = DateTime.MinValue;
        private double StartingPnL = 0;
        /// <summary>
        /// False until a baseline exists. It is cleared by ProcessFlattenAll, by the last engine
        /// stopping and by the daily reset, so the next first engine takes a new snapshot.
        /// </summary>
        private bool EnginesEverStarted = false;
        /// <summary>
        /// Target and limit currently in force, in account currency, where zero switches each off.
        /// Only the SET buttons change them. Typing into the boxes does not.
        /// </summary>
        private double ActiveTargetValue = 0;
        private double ActiveLimitValue = 0;
        /// <summary>
        /// Latched when a target or limit fires so the check does not fire again. Cleared by
        /// pressing SET on that side or by starting an engine into an empty set.
        /// </summary>
        private bool TargetHit = false;
        private bool LimitHit = false;
        /// <summary>
        /// While PnLFrozen is set, the Total line shows FrozenTotalPnL, which is the last live
        /// total shown before ProcessFlattenAll ran.
        /// </summary>
        private bool PnLFrozen = false;
        private double FrozenTotalPnL = 0;
        
        /// <summary>
        /// Item type for all eight timeframe combos. ToString returns Display, and that is what
        /// those combos show, since they set no DisplayMemberPath.
        /// </summary>
        private class TimeframeOption
        {
            public int Value { get; set; }
            public BarsPeriodType Type { get; set; }
            public string Display { get; set; }
            public override string ToString() { return Display; }
        }
        
        /// <summary>
        /// A copy of the selected option that ToggleEngine builds its BarsPeriod from, so a later
        /// combo change cannot alter the period being built.
        /// </summary>
        private class TimeframeConfig
        {
            public int Value;
            public BarsPeriodType Type;
            public string Display;
            
            public TimeframeConfig(int v, BarsPeriodType t, string d)
            {
                Value = v;
                Type = t;
                Display = d;
            }
        }

        /// <summary>
        /// The license gate runs first. On failure the constructor returns before the lists,
        /// Content, the connection handler or the monitor task are set up, so UpdateVisuals is
        /// never scheduled.
        /// </summary>
        public EvtaZoDash2Tab()
        {
            // License check - open the license dialog on first load
            if (!LicenseValidator.IsValidated && !LicenseValidator.ShowLicenseDialog())
            {
                MessageBox.Show("No valid license. Dashboard will not load.", "EVTAZO Dashboard",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Options for the four engine timeframe combos. LoadXAML preselects indices 3, 5, 7
            // and 10 (15S, 30S, 1M, 5M). Save and Restore store the selected index rather than the
            // value, so reordering this list changes what a saved layout restores.
            availableTimeframes = new List<TimeframeOption>
            {
                new TimeframeOption { Value = 3, Type = BarsPeriodType.Second, Display = "3S" },
                new TimeframeOption { Value = 5, Type = BarsPeriodType.Second, Display = "5S" },
                new TimeframeOption { Value = 10, Type = BarsPeriodType.Second, Display = "10S" },
                new TimeframeOption { Value = 15, Type = BarsPeriodType.Second, Display = "15S" },
                new TimeframeOption { Value = 20, Type = BarsPeriodType.Second, Display = "20S" },
                new TimeframeOption { Value = 30, Type = BarsPeriodType.Second, Display = "30S" },
                new TimeframeOption { Value = 45, Type = BarsPeriodType.Second, Display = "45S" },
                new TimeframeOption { Value = 1, Type = BarsPeriodType.Minute, Display = "1M" },
                new TimeframeOption { Value = 2, Type = BarsPeriodType.Minute, Display = "2M" },
                new TimeframeOption { Value = 3, Type = BarsPeriodType.Minute, Display = "3M" },
                new TimeframeOption { Value = 5, Type = BarsPeriodType.Minute, Display = "5M" },
                new TimeframeOption { Value = 10, Type = BarsPeriodType.Minute, Display = "10M" },
                new TimeframeOption { Value = 15, Type = BarsPeriodType.Minute, Display = "15M" },
                new TimeframeOption { Value = 30, Type = BarsPeriodType.Minute, Display = "30M" },
                new TimeframeOption { Value = 60, Type = BarsPeriodType.Minute, Display = "1H" },
                new TimeframeOption { Value = 120, Type = BarsPeriodType.Minute, Display = "2H" },
                new TimeframeOption { Value = 240, Type = BarsPeriodType.Minute, Display = "4H" },
                new TimeframeOption { Value = 1, Type = BarsPeriodType.Day, Display = "1D" },
                new TimeframeOption { Value = 100, Type = BarsPeriodType.Tick, Display = "100T" },
                new TimeframeOption { Value = 200, Type = BarsPeriodType.Tick, Display = "200T" },
                new TimeframeOption { Value = 300, Type = BarsPeriodType.Tick, Display = "300T" },
                new TimeframeOption { Value = 500, Type = BarsPeriodType.Tick, Display = "500T" },
                new TimeframeOption { Value = 1000, Type = BarsPeriodType.Tick, Display = "1000T" },
            };
            
            // A separate list for the four energy combos. LoadXAML preselects indices 0 to 3 (3S,
            // 5S, 10S and 15S), and these are also saved by index as ETF0 to ETF3.
            energyTimeframes = new List<TimeframeOption>
            {
                new TimeframeOption { Value = 3, Type = BarsPeriodType.Second, Display = "3S" },
                new TimeframeOption { Value = 5, Type = BarsPeriodType.Second, Display = "5S" },
                new TimeframeOption { Value = 10, Type = BarsPeriodType.Second, Display = "10S" },
                new TimeframeOption { Value = 15, Type = BarsPeriodType.Second, Display = "15S" },
                new TimeframeOption { Value = 20, Type = BarsPeriodType.Second, Display = "20S" },
                new TimeframeOption { Value = 30, Type = BarsPeriodType.Second, Display = "30S" },
                new TimeframeOption { Value = 45, Type = BarsPeriodType.Second, Display = "45S" },
                new TimeframeOption { Value = 1, Type = BarsPeriodType.Minute, Display = "1M" },
                new TimeframeOption { Value = 2, Type = BarsPeriodType.Minute, Display = "2M" },
                new TimeframeOption { Value = 3, Type = BarsPeriodType.Minute, Display = "3M" },
                new TimeframeOption { Value = 5, Type = BarsPeriodType.Minute, Display = "5M" },
                new TimeframeOption { Value = 10, Type = BarsPeriodType.Minute, Display = "10M" },
                new TimeframeOption { Value = 15, Type = BarsPeriodType.Minute, Display = "15M" },
                new TimeframeOption { Value = 30, Type = BarsPeriodType.Minute, Display = "30M" },
                new TimeframeOption { Value = 60, Type = BarsPeriodType.Minute, Display = "1H" },
                new TimeframeOption { Value = 120, Type = BarsPeriodType.Minute, Display = "2H" },
                new TimeframeOption { Value = 240, Type = BarsPeriodType.Minute, Display = "4H" },
                new TimeframeOption { Value = 1, Type = BarsPeriodType.Day, Display = "1D" },
                new TimeframeOption { Value = 100, Type = BarsPeriodType.Tick, Display = "100T" },
                new TimeframeOption { Value = 200, Type = BarsPeriodType.Tick, Display = "200T" },
                new TimeframeOption { Value = 300, Type = BarsPeriodType.Tick, Display = "300T" },
                new TimeframeOption { Value = 500, Type = BarsPeriodType.Tick, Display = "500T" },
                new TimeframeOption { Value = 1000, Type = BarsPeriodType.Tick, Display = "1000T" },
            };
            
            // LoadXAML returns null if loading throws. If that happens before the buttons are
            // found, the buttonBuy1 check in UpdateVisuals makes every tick return at once.
            // TabName starts as a placeholder that GetHeaderPart resolves until UpdateTabName
            // replaces it with literal text.
            Content = LoadXAML();
            TabName = "@INSTRUMENT_FULL";

            Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;
            
            StopProcess = false;
            // Runs on a thread-pool task and touches no controls itself. Each iteration only posts
            // UpdateVisuals with Dispatcher.InvokeAsync, so UpdateVisuals and everything it calls
            // run on the UI thread.
            MonitorProcess = Task.Factory.StartNew(() =>
            {
                do
                {
                    try { Dispatcher.InvokeAsync(() => UpdateVisuals()); }
                    catch(Exception ex) { Print("Monitor error: " + ex.Message); }
                    System.Threading.Thread.Sleep(500);
                }
                while (!StopProcess);
            });
        }

        /// <summary>
        /// Shared click handler for every button wired by SetupButton. The eight trade buttons all
        /// go to ToggleEngine, which reads the engine key from the button's Name. The remaining
        /// four map one-to-one to actions.
        /// </summary>
        private void OnButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;
            
            if (sender == buttonBuy1 || sender == buttonBuy2 || sender == buttonBuy3 || sender == buttonBuy4 ||
                sender == buttonSell1 || sender == buttonSell2 || sender == buttonSell3 || sender == buttonSell4)
            {
                ToggleEngine(button);
            }
            else if (sender == buttonFlattenAll) ProcessFlattenAll();
            else if (sender == buttonMatchAccount) ProcessMatch();
            else if (sender == buttonSetTarget) ProcessSetTarget();
            else if (sender == buttonSetLimit) ProcessSetLimit();
        }

        /// <summary>
        /// double.Parse uses the current culture and throws on empty or non-numeric text, which
        /// keeps the previous target in force. Applying any value, even the same one, clears
        /// TargetHit and so re-arms a target that already fired.
        /// </summary>
        private void ProcessSetTarget()
        {
            try
            {
                double val = double.Parse(textBoxTarget.Text);
                ActiveTargetValue = val;
                TargetHit = false;
                // Grey when OFF
                textBoxTarget.Background = val != 0 ? Brushes.Green : new SolidColorBrush(Color.FromRgb(80, 80, 80));
                Print($"✓ TARGET SET: {ActiveTargetValue:C}");
            }
            catch { Print("✗ Invalid Target value!"); }
        }
        
        /// <summary>
        /// Same flow as the target. The box starts as "-0", which parses to negative zero. That
        /// compares equal to 0, so the limit stays off and the box turns grey.
        /// </summary>
        private void ProcessSetLimit()
        {
            try
            {
                double val = double.Parse(textBoxLimit.Text);
                ActiveLimitValue = val;
                LimitHit = false;
                // Grey when OFF
                textBoxLimit.Background = val != 0 ? Brushes.DarkRed : new SolidColorBrush(Color.FromRgb(80, 80, 80));
                Print($"✓ LIMIT SET: {ActiveLimitValue:C}");
            }
            catch { Print("✗ Invalid Limit value!"); }
        }
        
        /// <summary>
        /// Any edit greys the box until SET is pressed again, so its colour shows whether the typed
        /// value is the one in force. The handler is attached only after the XAML is loaded, so the
        /// initial text does not trigger it.
        /// </summary>
        private void OnTargetTextChanged(object sender, TextChangedEventArgs e)
        {
            if (textBoxTarget != null)
                textBoxTarget.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
        }
        
        private void OnLimitTextChanged(object sender, TextChangedEventArgs e)
        {
            if (textBoxLimit != null)
                textBoxLimit.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
        }

        /// <summary>
        /// True only when the selected account's name contains "Playback", matched
        /// case-sensitively. UpdateVisuals uses it to disable and dim the Match button.
        /// </summary>
        private bool IsPlaybackMode()
        {
            if (selectLeadAccount == null) return false;
            return selectLeadAccount.Name.Contains("Playback");
        }

        /// <summary>
        /// A Buy and a Sell button with the same digit share one timeframe combo. An unrecognised
        /// name, or a combo with no selection, falls back to one minute.
        /// </summary>
        private TimeframeConfig GetTimeframeForButton(string buttonName)
        {
            ComboBox tfCombo = null;
            if (buttonName == "Buy1" || buttonName == "Sell1") tfCombo = comboTimeframe1;
            else if (buttonName == "Buy2" || buttonName == "Sell2") tfCombo = comboTimeframe2;
            else if (buttonName == "Buy3" || buttonName == "Sell3") tfCombo = comboTimeframe3;
            else if (buttonName == "Buy4" || buttonName == "Sell4") tfCombo = comboTimeframe4;
            
            if (tfCombo == null || tfCombo.SelectedItem == null)
                return new TimeframeConfig(1, BarsPeriodType.Minute, "1M");
            
            var selected = tfCombo.SelectedItem as TimeframeOption;
            return new TimeframeConfig(selected.Value, selected.Type, selected.Display);
        }

        /// <summary>
        /// A click starts the engine for that button when no engine is keyed by its Name, and stops
        /// it otherwise. The whole toggle, including any order it sends, runs under Locker.
        /// SubmitMarketOrder takes Locker again, which works because a Monitor lock is re-entrant
        /// on the same thread.
        /// </summary>
        private void ToggleEngine(Button button)
        {
            if (selectLeadAccount == null || Instrument == null)
            {
                Print("✗ ERROR: Account or Instrument not selected!");
                return;
            }

            string engineName = button.Name;
            
            lock (Locker)
            {
                if (Engines.ContainsKey(engineName))
                {
                    ME2TradingEngine engine = Engines[engineName];
                    
                    Print($"═══ STOPPING ENGINE: {engineName} ═══");
                    // Auto-sync is held off for 500 ms, so during that time the immediate order
                    // below is the only correction sent for the stopped engine.
                    PauseAutoSync = true;
                    AutoSyncPauseUntil = DateTime.Now.AddMilliseconds(500);
                    // The dashboard's baseline is captured before Stop and Remove, and the stop
                    // delta below is measured from this captured value.
                    int capturedOwnQty = DashboardOwnQty;
                    engine.Stop();
                    Engines.Remove(engineName);

                    // With no engine left, the pause becomes indefinite and the baseline flag is
                    // cleared. Then the instrument's orders are cancelled and its position
                    // flattened. Own quantity and order tracking are reset only if those calls
                    // return without throwing.
                    if (Engines.Count == 0)
                    {
                        Print("  → LAST ENGINE! FLATTENING ALL");
                        PauseAutoSync = true;
                        AutoSyncPauseUntil = DateTime.MaxValue;
                        EnginesEverStarted = false;
                        try
                        {
                            if (lastLeadAccount != null && Instrument != null)
                            {
                                lastLeadAccount.CancelAllOrders(Instrument);
                                lastLeadAccount.Flatten(new Instrument[] { Instrument });
                                DashboardOwnQty = 0;
                                MyOrderIds.Clear(); MyOrders.Clear();
                                Print("  ✓ FLATTEN EXECUTED");
                            }
                        }
                        catch (Exception ex)
                        {
                            Print("  ✗ Flatten error: " + ex.Message);
                        }
                    }
                    else
                    {
                        // Remaining engines' signed net: long adds Qty and short subtracts it.
                        // Example: Buy1 is long 2, Sell2 is short 1 and DashboardOwnQty is 1.
                        // Stopping Buy1 leaves -1, so stopDelta is -1 - 1 = -2 and SELL 2 is sent.
                        int calculatedQty = 0;
                        foreach (var eng in Engines.Values)
                        {
                            if (eng.CurrentPosition == MarketPosition.Long) calculatedQty += eng.Qty;
                            else if (eng.CurrentPosition == MarketPosition.Short) calculatedQty -= eng.Qty;
                        }
                        int stopDelta = calculatedQty - capturedOwnQty;
                        if (stopDelta != 0)
                        {
                            if (stopDelta > 0)
                            {
                                Print($"  → IMMEDIATE SYNC: BUY {stopDelta}");
                                SubmitMarketOrder(OrderAction.Buy, stopDelta, "ImmediateSync");
                            }
                            else
                            {
                                Print($"  → IMMEDIATE SYNC: SELL {Math.Abs(stopDelta)}");
                                SubmitMarketOrder(OrderAction.SellShort, Math.Abs(stopDelta), "ImmediateSync");
                            }
                        }
                    }
                    Print("═══ ENGINE STOPPED ═══");
                }
                else
                {
                    // STARTING ENGINE
                    TimeframeConfig config = GetTimeframeForButton(engineName);
                    // Direction comes from the button name. Any name not starting with "Buy" makes
                    // a sell engine.
                    bool isBuy = engineName.StartsWith("Buy");
                    int qty = 1;
                    // Text that is not an integer falls back to a quantity of 1. The engine
                    // receives whatever integer parses.
                    try { qty = int.Parse(textBoxQty.Text); } catch { qty = 1; }

                    Print($"═══ STARTING ENGINE: {engineName} ═══");
                    Print($"  Config: {config.Display}, {(isBuy ? "BUY" : "SELL")}, Qty={qty}");

                    var engine = new ME2TradingEngine(engineName, isBuy, qty, Print);
                    var period = new BarsPeriod { BarsPeriodType = config.Type, Value = config.Value };
                    // Start runs before the engine is stored. If Start throws, the key is never
                    // added and the button stays grey on the next tick.
                    engine.Start(Instrument, selectLeadAccount, period);
                    Engines[engineName] = engine;

                    // Starting into an empty set re-arms everything the stop and flatten paths
                    // switch off: the pause, the target and limit latches, and the rate-limit
                    // halt. This is the only place AutoSyncHalted is cleared.
                    if (Engines.Count == 1)
                    {
                        PauseAutoSync = false;
                        TargetHit = false; LimitHit = false;
                        AutoSyncHalted = false; AutoSyncWindowCount = 0;

                        // Snapshot PnL baseline when the first engine starts.
                        if (!EnginesEverStarted && lastLeadAccount != null)
                        {
                            // The snapshot is skipped while EnginesEverStarted is still true. That
                            // happens when the rate-limit halt emptied the engines, so that run
                            // keeps its earlier baseline. Floating PnL covers every open position
                            // on the account, matching unrealizedTotal in UpdatePnLDisplay.
                            double floatingPnL = 0;
                            try
                            {
                                if (lastLeadAccount.Positions != null)
                                {
                                    foreach (var p in lastLeadAccount.Positions)
                                    {
                                        if (p != null && p.MarketPosition != MarketPosition.Flat)
                                            floatingPnL += p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue);
                                    }
                                }
                            }
                            catch (Exception ex) { Print("  ⚠ PnL Snapshot warning: " + ex.Message); }

                            // SessionRealizedPnL is the value from the most recent
                            // UpdatePnLDisplay run and is not recomputed here. Example: realized
                            // 150 and floating -30 give StartingPnL 120.
                            StartingPnL = SessionRealizedPnL + floatingPnL;
                            EnginesEverStarted = true;
                            PnLFrozen = false;
                            Print($"  PnL SNAPSHOT: {StartingPnL:C} (Target/Limit count from here)");
                        }

                        Print("  Auto-Sync ENABLED");
                    }

                    // Same lazy creation as in UpdateVisuals. Each slot takes its combo's current
                    // selection, and slots without a selection are not set.
                    if (energyMonitor == null && Instrument != null)
                    {
                        energyMonitor = new ExtremeEnergyMonitorME();
                        energyMonitor.Start(Instrument);
                        for (int i = 0; i < 4; i++)
                        {
                            if (comboEnergyTF[i] != null && comboEnergyTF[i].SelectedItem != null)
                            {
                                var tf = comboEnergyTF[i].SelectedItem as TimeframeOption;
                                energyMonitor.SetSlot(i, tf.Type, tf.Value);
                            }
                        }
                    }
                    
                    Print("═══ ENGINE STARTED ═══");
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread every half second. It returns early until the XAML fields exist,
        /// and again until both an account and an instrument are chosen.
        /// </summary>
        private void UpdateVisuals()
        {
            if (buttonBuy1 == null || textBlockUnrealized == null) return;
            
            // Refills the account list when it is empty, for example when no account was connected
            // while LoadXAML ran. Setting SelectedIndex raises SelectionChanged, whose handler
            // picks the account and subscribes its events. The two assignments after it repeat
            // what the handler already set.
            if (accountSelector != null && activeAccountCollection != null && activeAccountCollection.Count == 0)
            {
                foreach (var account in Account.All.Where(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected))
                {
                    if (!activeAccountCollection.Any(x => x.Name == account.Name))
                        activeAccountCollection.Add(new StrategyAccount { Name = account.Name });
                }
                if (activeAccountCollection.Count > 0)
                {
                    accountSelector.ItemsSource = activeAccountCollection;
                    accountSelector.SelectedIndex = 0;
                    selectLeadAccount = Account.All.First(x => x.Name == activeAccountCollection[0].ToString());
                    lastLeadAccount = selectLeadAccount;
                }
            }
            
            if (selectLeadAccount == null || Instrument == null) return;
            
            // auto-clear a pause that was never reset by a fill event
            if (PauseAutoSync && AutoSyncPauseUntil != DateTime.MaxValue && DateTime.Now > AutoSyncPauseUntil)
                PauseAutoSync = false;
            
            // Colours show each engine's current position: lime for long, red for short, orange
            // for running but flat, and grey for not running.
            UpdateButtonColor(buttonBuy1, "Buy1");
            UpdateButtonColor(buttonBuy2, "Buy2");
            UpdateButtonColor(buttonBuy3, "Buy3");
            UpdateButtonColor(buttonBuy4, "Buy4");
            UpdateButtonColor(buttonSell1, "Sell1");
            UpdateButtonColor(buttonSell2, "Sell2");
            UpdateButtonColor(buttonSell3, "Sell3");
            UpdateButtonColor(buttonSell4, "Sell4");
            
            // Initialize energy monitor if needed
            if (energyMonitor == null && Instrument != null)
            {
                // After OnInstrumentChanged nulls the monitor, it is rebuilt here on the next tick
                // for the new instrument, whether or not any engine runs.
                energyMonitor = new ExtremeEnergyMonitorME();
                energyMonitor.Start(Instrument);
                for (int i = 0; i < 4; i++)
                {
                    if (comboEnergyTF[i] != null && comboEnergyTF[i].SelectedItem != null)
                    {
                        var tf = comboEnergyTF[i].SelectedItem as TimeframeOption;
                        energyMonitor.SetSlot(i, tf.Type, tf.Value);
                    }
                }
            }
            
            // Update Energy labels
            for (int i = 0; i < 4; i++)
            {
                // A missing monitor shows every slot as neutral. This also overwrites the
                // timeframe text that OnEnergyTFChanged writes onto the labels.
                int state = energyMonitor != null ? energyMonitor.States[i] : 0;
                UpdateEnergyLabel(textBlockEnergy[i], state);
            }
            
            UpdatePnLDisplay();
            
            if (textBlockSyncState != null) textBlockSyncState.Visibility = Visibility.Visible;
            if (buttonMatchAccount != null)
            {
                buttonMatchAccount.Visibility = Visibility.Visible;
                // Match is disabled and dimmed on accounts whose name marks them as playback.
                buttonMatchAccount.IsEnabled = !IsPlaybackMode();
                buttonMatchAccount.Opacity = IsPlaybackMode() ? 0.5 : 1.0;
            }
            
            // Auto-sync runs last, after UpdatePnLDisplay. If a target or limit has just
            // flattened, the engines are already cleared and the pause set, so this tick sends
            // nothing.
            if (!PauseAutoSync) ContinuousAutoSync();
        }

        /// <summary>
        /// Any state other than 1 or -1 renders as the neutral grey label.
        /// </summary>
        private void UpdateEnergyLabel(TextBlock label, int state)
        {
            if (label == null) return;
            
            if (state == 1) // Bull
            {
                label.Background = new SolidColorBrush(Color.FromRgb(0, 200, 0));
                label.Foreground = Brushes.White;
                label.Text = "BULL";
            }
            else if (state == -1) // Bear
            {
                label.Background = new SolidColorBrush(Color.FromRgb(220, 0, 0));
                label.Foreground = Brushes.White;
                label.Text = "BEAR";
            }
            else // Neutral
            {
                label.Background = new SolidColorBrush(Color.FromRgb(70, 70, 70));
                label.Foreground = Brushes.White;
                label.Text = "---";
            }
        }

        /// <summary>
        /// The slot index comes from Tag, which LoadXAML sets to the loop index. With no monitor,
        /// only the label changes, and the selection is applied when the monitor is next built from
        /// the combos.
        /// </summary>
        private void OnEnergyTFChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if (combo == null || combo.SelectedItem == null) return;
            
            int slotIndex = (int)combo.Tag;
            var tf = combo.SelectedItem as TimeframeOption;
            
            // Show the selected timeframe on the label
            if (slotIndex >= 0 && slotIndex < 4 && textBlockEnergy[slotIndex] != null)
            {
                textBlockEnergy[slotIndex].Text = "  " + tf.Display + "  ";
            }
            
            if (energyMonitor != null)
                energyMonitor.SetSlot(slotIndex, tf.Type, tf.Value);
        }

        /// <summary>
        /// Sends at most one market order per call to close the gap between the engines' signed net
        /// and DashboardOwnQty. The size is engNeed limited by accNeed in the same direction, and
        /// zero if accNeed points the other way. So an order never carries the account position
        /// past the engines' net.
        /// </summary>
        private void ContinuousAutoSync()
        {
            if (Engines.Count == 0) return;
            if (selectLeadAccount == null || Instrument == null) return;
            if (AutoSyncHalted) return;
            if (OrderPending)
            {
                // A pending flag older than five seconds is dropped here, so a missing fill
                // callback stalls auto-sync for about that long at most.
                if ((DateTime.Now - OrderPendingSince).TotalSeconds > 5)
                {
                    Print("[ORDER-LOCK] Timeout - resetting OrderPending flag");
                    OrderPending = false;
                }
            }
            if (OrderPending) return;

            lock (Locker)
            {
                int engineQty = 0;
                foreach (var engine in Engines.Values)
                {
                    if (engine.CurrentPosition == MarketPosition.Long) engineQty += engine.Qty;
                    else if (engine.CurrentPosition == MarketPosition.Short) engineQty -= engine.Qty;
                }

                int accountPositionQty = 0;
                try
                {
                    // Any error reading the account position leaves accountPositionQty at 0 for
                    // this pass.
                    Position pos = lastLeadAccount.GetPosition(Instrument.Id);
                    if (pos != null)
                    {
                        if (pos.MarketPosition == MarketPosition.Long) accountPositionQty = pos.Quantity;
                        else if (pos.MarketPosition == MarketPosition.Short) accountPositionQty = -pos.Quantity;
                    }
                }
                catch { }

                // Example: engines net +3, DashboardOwnQty 1 and account +2 give engNeed 2 and
                // accNeed 1, so BUY 1 is sent. With account +4, accNeed is -1, the cap becomes 0
                // and nothing is sent. Short side: net -2, own 0 and account -1 give SELL 1.
                int engNeed   = engineQty - DashboardOwnQty;
                int accNeed   = engineQty - accountPositionQty;
                int orderQty  = engNeed;
                if (orderQty > 0) orderQty = Math.Min(orderQty, Math.Max(0, accNeed));
                else if (orderQty < 0) orderQty = Math.Max(orderQty, Math.Min(0, accNeed));

                if (orderQty == 0) return;

                // Every order attempt counts into a window that restarts once more than three
                // seconds have passed since its start. The sixth attempt in one window is not
                // sent. Instead auto-sync halts, every engine is stopped and the set is cleared,
                // and the account position is left as it is.
                DateTime now = DateTime.Now;
                if ((now - AutoSyncWindowStart).TotalSeconds > 3) { AutoSyncWindowStart = now; AutoSyncWindowCount = 0; }
                AutoSyncWindowCount++;
                if (AutoSyncWindowCount > 5)
                {
                    AutoSyncHalted = true;
                    Print("[AUTOSYNC-HALT] Too many sync orders in a short window - AutoSync halted for safety. Press FLATTEN to reset.");
                    foreach (var eng in Engines.Values.ToList()) eng.Stop();
                    Engines.Clear();
                    return;
                }
                if (orderQty > 0) SubmitMarketOrder(OrderAction.Buy, orderQty, "AutoSync");
                else             SubmitMarketOrder(OrderAction.SellShort, Math.Abs(orderQty), "AutoSync");
            }
        }

        private void UpdateButtonColor(Button btn, string engineName) 
        { 
            if (btn == null) return; 
            lock (Locker) 
            { 
                if (Engines.ContainsKey(engineName)) 
                { 
                    var engine = Engines[engineName]; 
                    if (engine.CurrentPosition == MarketPosition.Long) btn.Background = Brushes.LimeGreen; 
                    else if (engine.CurrentPosition == MarketPosition.Short) btn.Background = Brushes.Red; 
                    else btn.Background = Brushes.Orange; 
                } 
                else btn.Background = new SolidColorBrush(Color.FromRgb(70, 70, 70)); 
            } 
        }

        /// <summary>
        /// Refreshes unrealized, total and position text, and checks target and limit against the
        /// account-wide total's change since the PnL snapshot.
        /// </summary>
        private void UpdatePnLDisplay()
        {
            if (lastLeadAccount == null) return;
            if (textBlockUnrealized == null || textBlockTotal == null || textBlockAccPosition == null || textBlockSyncState == null) return;

            try
            {
                // The daily reset compares local dates and drops the baseline and the freeze.
                // Target and limit then stay inactive until an engine is started into an empty set
                // and takes a new snapshot.
                if (DateTime.Now.Date != LastResetDate) 
                { 
                    SessionRealizedPnL = 0; 
                    LastResetDate = DateTime.Now.Date;
                    StartingPnL = 0;
                    EnginesEverStarted = false;
                    PnLFrozen = false;
                    FrozenTotalPnL = 0;
                    
                    Print("═══ NEW DAY: PnL RESET ═══"); 
                }

                // Unrealized JEN pro Instrument
                double unrealized = 0;
                // The first display line covers the selected instrument only.
                if (Instrument != null)
                {
                    try
                    {
                        Position pos = lastLeadAccount.GetPosition(Instrument.Id);
                        if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                        {
                            unrealized = pos.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue);
                        }
                    }
                    catch (Exception ex) { Print($"[PnL] Instrument unrealized error: {ex.Message}"); }
                }

                // Total unrealized = všechny pozice
                double unrealizedTotal = 0;
                // Summed over every non-flat position on the account, across all instruments. Both
                // the Total line and the target and limit check use this sum.
                try
                {
                    if (lastLeadAccount.Positions != null)
                    {
                        foreach (var p in lastLeadAccount.Positions)
                        {
                            if (p != null && p.MarketPosition != MarketPosition.Flat)
                            {
                                unrealizedTotal += p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue);
                            }
                        }
                    }
                }
                catch (Exception ex) { Print($"[PnL] Total unrealized error: {ex.Message}"); }
                
                DateTime today = DateTime.Now.Date;
                double realized = 0;
                try
                {
                    // Replays today's executions in time order, using the local date, with an
                    // average-cost position per instrument. Only executions whose order has
                    // reached Filled are included. Buy and BuyToCover count as buys, and every
                    // other action counts as a sell.
                    var executions = lastLeadAccount.Executions
                        .Where(x => x != null && x.Instrument != null &&
                               x.Time.Date == today && x.Order != null &&
                               x.Order.OrderState == OrderState.Filled)
                        .OrderBy(x => x.Time)
                        .ToList();
                    
                    var instrumentAvgPrice = new Dictionary<string, double>();
                    var instrumentQty = new Dictionary<string, int>();
                    
                    foreach (var exec in executions)
                    {
                        string instName = exec.Instrument.FullName;
                        if (!instrumentAvgPrice.ContainsKey(instName))
                        {
                            instrumentAvgPrice[instName] = 0;
                            instrumentQty[instName] = 0;
                        }
                        
                        double avgPrice = instrumentAvgPrice[instName];
                        int currentQty = instrumentQty[instName];
                        
                        // A buy against a short closes the smaller of the fill and the short size,
                        // realizing (avg - price) times point value, and any remainder opens a
                        // long at the fill price. Example: short 2 at avg 100, then buy 3 at 98
                        // with point value 50: 2 × 2 × 50 = 200 realized, leaving long 1 at 98.
                        if (exec.Order.OrderAction == OrderAction.Buy || exec.Order.OrderAction == OrderAction.BuyToCover)
                        {
                            if (currentQty < 0)
                            {
                                int closeQty = Math.Min(exec.Quantity, Math.Abs(currentQty));
                                realized += closeQty * (avgPrice - exec.Price) * exec.Instrument.MasterInstrument.PointValue;
                                currentQty += closeQty;
                                
                                int newQty = exec.Quantity - closeQty;
                                if (newQty > 0)
                                {
                                    if (currentQty == 0) { avgPrice = exec.Price; currentQty = newQty; }
                                    else { avgPrice = ((avgPrice * currentQty) + (exec.Price * newQty)) / (currentQty + newQty); currentQty += newQty; }
                                }
                                else if (currentQty == 0) avgPrice = 0;
                            }
                            else
                            {
                                // Opening from flat takes the fill price. Adding to a long uses a
                                // quantity-weighted average, e.g. long 1 at 100 plus a buy of 1 at
                                // 102 gives avg 101 and qty 2.
                                if (currentQty == 0) { avgPrice = exec.Price; currentQty = exec.Quantity; }
                                else { avgPrice = ((avgPrice * currentQty) + (exec.Price * exec.Quantity)) / (currentQty + exec.Quantity); currentQty += exec.Quantity; }
                            }
                        }
                        else
                        {
                            // Mirror of the buy side. A sell against a long realizes (price - avg)
                            // times point value on the closed part, and any remainder opens a
                            // short at the fill price.
                            if (currentQty > 0)
                            {
                                int closeQty = Math.Min(exec.Quantity, currentQty);
                                realized += closeQty * (exec.Price - avgPrice) * exec.Instrument.MasterInstrument.PointValue;
                                currentQty -= closeQty;
                                
                                int newQty = exec.Quantity - closeQty;
                                if (newQty > 0)
                                {
                                    if (currentQty == 0) { avgPrice = exec.Price; currentQty = -newQty; }
                                    else { avgPrice = ((Math.Abs(avgPrice * currentQty)) + (exec.Price * newQty)) / (Math.Abs(currentQty) + newQty); currentQty -= newQty; }
                                }
                                else if (currentQty == 0) avgPrice = 0;
                            }
                            else
                            {
                                // Shorts keep currentQty negative, so Math.Abs turns avg × qty
                                // back into a positive cost before weighting. Example: short 1 at
                                // 100 plus a sell of 1 at 102 gives avg 101 and qty -2.
                                if (currentQty == 0) { avgPrice = exec.Price; currentQty = -exec.Quantity; }
                                else { avgPrice = ((Math.Abs(avgPrice * currentQty)) + (exec.Price * exec.Quantity)) / (Math.Abs(currentQty) + exec.Quantity); currentQty -= exec.Quantity; }
                            }
                        }
                        
                        // The per-instrument state exists only for this pass. Only the accumulated
                        // realized figure is used afterwards.
                        instrumentAvgPrice[instName] = avgPrice;
                        instrumentQty[instName] = currentQty;
                    }
                }
                catch (Exception ex) { Print($"[PnL] Realized calculation error: {ex.Message}"); }
                
                // SessionRealizedPnL comes from the replay; target and limit measure it plus
                // unrealized on all positions from the snapshot, as the baseline was taken. The
                // total shown uses the account's own realized figure instead.
                SessionRealizedPnL = realized;
                // The account's realized figure is requested in US dollars, and unrealizedTotal is
                // added to it as reported per position.
                double totalPnL = lastLeadAccount.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar) + unrealizedTotal;
                
                // Target/Limit: uzamknutý, už se netestují
                if (!TargetHit && !LimitHit && Engines.Count > 0 && EnginesEverStarted)
                {
                    // Example: StartingPnL 120, realized 600 and unrealized 20 give runPnL 500.
                    // That meets a target of 500 and flattens everything.
                    double runPnL = SessionRealizedPnL + unrealizedTotal - StartingPnL;
                    // Zero disables the target; the comparison uses the session total measured
                    // from StartingPnL.
                    if (ActiveTargetValue != 0 && runPnL >= ActiveTargetValue)
                    {
                        TargetHit = true;
                        Print("═══════════════════════════════════");
                        Print($"🎯 TARGET HIT! PnL since start: {runPnL:C} >= Target: {ActiveTargetValue:C}");
                        Print("═══════════════════════════════════");
                        ProcessFlattenAll();
                    }
                    
                    // Zero disables the limit; limits are expected as negative values, so a hit
                    // means the session total measured from StartingPnL fell to or below it.
                    if (ActiveLimitValue != 0 && runPnL <= ActiveLimitValue)
                    {
                        LimitHit = true;
                        Print("═══════════════════════════════════");
                        Print($"🛑 LIMIT HIT! PnL since start: {runPnL:C} <= Limit: {ActiveLimitValue:C}");
                        Print("═══════════════════════════════════");
                        ProcessFlattenAll();
                    }
                }

                textBlockUnrealized.Text = $"Unrealized: {unrealized:C}";
                textBlockUnrealized.Foreground = unrealized >= 0 ? Brushes.Green : Brushes.Red;
                
                if (PnLFrozen) {
                    textBlockTotal.Text = $"Total: {FrozenTotalPnL:C}";
                    textBlockTotal.Foreground = FrozenTotalPnL >= 0 ? Brushes.Green : Brushes.Red;
                } else {
                    // While not frozen, FrozenTotalPnL follows the live total on every pass, so
                    // ProcessFlattenAll freezes the last total that was shown.
                    FrozenTotalPnL = totalPnL;
                    textBlockTotal.Text = $"Total: {totalPnL:C}";
                    textBlockTotal.Foreground = totalPnL >= 0 ? Brushes.Green : Brushes.Red;
                }

                if (Instrument != null)
                {
                    try
                    {
                        Position accPos = lastLeadAccount.GetPosition(Instrument.Id);
                        
                        string posText = "Position: ";
                        if (accPos != null)
                        {
                            if (accPos.MarketPosition == MarketPosition.Long)
                                posText += $"LONG {accPos.Quantity}";
                            else if (accPos.MarketPosition == MarketPosition.Short)
                                posText += $"SHORT {accPos.Quantity}";
                            else
                                posText += "FLAT";
                        }
                        else
                        {
                            posText += "FLAT";
                        }
                        
                        textBlockAccPosition.Text = posText;
                        textBlockAccPosition.Foreground = accPos != null && accPos.MarketPosition == MarketPosition.Long ? Brushes.Green : 
                                                          accPos != null && accPos.MarketPosition == MarketPosition.Short ? Brushes.Red : Brushes.Gray;
                        
                        // textBlockSyncState always visible - account vs. engine quantity computed live
                        int engQty = 0;
                        int accQty = 0;
                        if (accPos != null)
                        {
                            if (accPos.MarketPosition == MarketPosition.Long) accQty = accPos.Quantity;
                            else if (accPos.MarketPosition == MarketPosition.Short) accQty = -accPos.Quantity;
                        }
                        lock (Locker)
                        {
                            foreach (var eng in Engines.Values)
                            {
                                if (eng.CurrentPosition == MarketPosition.Long) engQty += eng.Qty;
                                else if (eng.CurrentPosition == MarketPosition.Short) engQty -= eng.Qty;
                            }
                        }
                        // Compares the account's signed position with the engines' signed net, not
                        // with DashboardOwnQty.
                        bool inSync = accQty == engQty;
                        if (textBlockSyncState != null)
                        {
                            textBlockSyncState.Visibility = Visibility.Visible;
                            // Label priority is target hit, then limit hit, then paused, then the
                            // live sync comparison.
                            if (TargetHit)
                            {
                                textBlockSyncState.Text = "🎯 TARGET HIT!";
                                textBlockSyncState.Foreground = Brushes.Gold;
                            }
                            else if (LimitHit)
                            {
                                textBlockSyncState.Text = "🛑 LIMIT HIT!";
                                textBlockSyncState.Foreground = Brushes.DarkRed;
                            }
                            else if (PauseAutoSync)
                            {
                                textBlockSyncState.Text       = "Sync: PAUSED";
                                textBlockSyncState.Foreground = Brushes.Orange;
                            }
                            else
                            {
                                textBlockSyncState.Text       = inSync ? "Sync: ✓" : $"Sync: ✗ (Acc:{accQty} Eng:{engQty})";
                                textBlockSyncState.Foreground = inSync ? Brushes.Green : Brushes.Red;
                            }
                            textBlockSyncState.FontSize   = 14;
                            textBlockSyncState.FontWeight = FontWeights.Bold;
                        }
                    }
                    catch (Exception ex) { Print($"[PnL] Position display error: {ex.Message}"); }
                }
            }
            catch (Exception ex) { Print("✗ PnL Display Error: " + ex.Message); }
        }

        /// <summary>
        /// Called from the FLATTEN ALL button and from UpdatePnLDisplay on a target or limit hit.
        /// It clears order tracking and freezes the total first, then pauses auto-sync with no
        /// expiry, stops and drops every engine, and cancels and flattens the instrument.
        /// AutoSyncHalted is not cleared here.
        /// </summary>
        private void ProcessFlattenAll()
        {
            lock (Locker)
            {
                Print("═══ FLATTEN ALL ═══");
                
                OrderPending = false;

                DashboardOwnQty = 0; MyOrderIds.Clear(); MyOrders.Clear();

                PnLFrozen = true;
                
                {
                    PauseAutoSync = true;
                    AutoSyncPauseUntil = DateTime.MaxValue;
                    
                    foreach (var engine in Engines.Values.ToList())
                    {
                        engine.Stop();
                    }
                    Engines.Clear();
                    EnginesEverStarted = false;
                    
                    if (lastLeadAccount != null && Instrument != null)
                    {
                        lastLeadAccount.CancelAllOrders(Instrument);
                        lastLeadAccount.Flatten(new Instrument[] { Instrument });
                        Print("  ✓ All engines stopped and positions flattened");
                        
                        // Safety flatten after 1 second
                        Task.Delay(1000).ContinueWith(t => {
                            // A second cancel-and-flatten runs about one second later on the UI
                            // thread, so anything still working or filled after the first call is
                            // flattened again.
                            Dispatcher.InvokeAsync(() => {
                                try {
                                    if (lastLeadAccount != null && Instrument != null) {
                                        lastLeadAccount.CancelAllOrders(Instrument);
                                        lastLeadAccount.Flatten(new Instrument[] { Instrument });
                                        Print("  ✓ Safety flatten executed");
                                    }
                                } catch (Exception ex) { Print("  Safety flatten error: " + ex.Message); }
                            });
                        });
                    }
                    
                    // Recolouring is posted to the dispatcher. FindName looks the buttons up by
                    // name, and a lookup that yields no Button passes null, which
                    // UpdateButtonColor ignores.
                    Dispatcher.InvokeAsync(() => {
                        UpdateButtonColor(FindName("Buy1") as Button, "Buy1");
                        UpdateButtonColor(FindName("Sell1") as Button, "Sell1");
                        UpdateButtonColor(FindName("Buy2") as Button, "Buy2");
                        UpdateButtonColor(FindName("Sell2") as Button, "Sell2");
                        UpdateButtonColor(FindName("Buy3") as Button, "Buy3");
                        UpdateButtonColor(FindName("Sell3") as Button, "Sell3");
                        UpdateButtonColor(FindName("Buy4") as Button, "Buy4");
                        UpdateButtonColor(FindName("Sell4") as Button, "Sell4");
                    });
                }
            }
        }

        /// <summary>
        /// One-shot correction to the engines' net that ignores the accumulated DashboardOwnQty.
        /// Auto-sync is paused for three seconds. Example: engines +2 and account -1 give delta 3,
        /// so BUY 3 is sent.
        /// </summary>
        private void ProcessMatch()
        {
            lock (Locker)
            {
                if (lastLeadAccount == null || Instrument == null) return;
                
                Print("═══ MATCH ACCOUNT ═══");
                PauseAutoSync = true;
                AutoSyncPauseUntil = DateTime.Now.AddSeconds(3);
                
                int targetPosition = 0;
                foreach (var engine in Engines.Values)
                {
                    if (engine.CurrentPosition == MarketPosition.Long) targetPosition += engine.Qty;
                    else if (engine.CurrentPosition == MarketPosition.Short) targetPosition -= engine.Qty;
                }
                
                Position currentPos = lastLeadAccount.GetPosition(Instrument.Id);
                
                int currentPosition = 0;
                if (currentPos != null)
                {
                    if (currentPos.MarketPosition == MarketPosition.Long) currentPosition = currentPos.Quantity;
                    else if (currentPos.MarketPosition == MarketPosition.Short) currentPosition = -currentPos.Quantity;
                }
                
                // Re-basing to the account position means the Match order's own fills carry
                // DashboardOwnQty to the engines' net, -1 to +2 in the example, leaving auto-sync
                // nothing to send.
                DashboardOwnQty = currentPosition; // baseline = actual account position
                int delta = targetPosition - currentPosition;
                
                Print($"  Target: {targetPosition}, Current: {currentPosition}, Diff: {delta}");
                
                if (delta == 0)
                {
                    Print("  ✓ Already in sync!");
                    return;
                }
                
                if (delta > 0)
                {
                    Print($"  → BUY {delta}");
                    SubmitMarketOrder(OrderAction.Buy, delta, "Match");
                }
                else
                {
                    Print($"  → SELL {Math.Abs(delta)}");
                    SubmitMarketOrder(OrderAction.SellShort, Math.Abs(delta), "Match");
                }
            }
        }

        /// <summary>
        /// Builds a day market order on the lead account for the chosen instrument. name is passed
        /// to CreateOrder and also appears in the prints.
        /// </summary>
        private void SubmitMarketOrder(OrderAction action, int qty, string name)
        {
            try
            {
                if (lastLeadAccount == null || Instrument == null) return;
                
                // The flag is set before the order exists, so a fill arriving before Submit
                // returns cannot be followed by a second auto-sync order.
                OrderPending = true;
                OrderPendingSince = DateTime.Now;
                
                Print($"[ORDER] Submitting: {action} {qty} {Instrument.FullName} ({name}) [LOCKED]");
                
                Order order = lastLeadAccount.CreateOrder(Instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, qty, 0, 0, "", name, Core.Globals.MaxDate, null);
                
                // register order for exact fill attribution in ExecutionUpdate
                lock (Locker) { if (order != null) { MyOrders.Add(order); MyOrderIds.Add(order.OrderId); } }
                
                // Registration comes before Submit, so an execution raised as soon as the order
                // goes out already finds it in MyOrders or MyOrderIds.
                lastLeadAccount.Submit(new[] { order });
                
                Print("[ORDER] Submitted successfully [PENDING FILL]");
                // OrderPending will be reset by PositionUpdate or ExecutionUpdate
            }
            catch (Exception ex) 
            { 
                Print("✗ Order error: " + ex.Message);
                // Any failure releases the order lock right away, so auto-sync can try again on
                // the next tick.
                OrderPending = false;
            }
        }

        /// <summary>
        /// Layout for the whole tab. The top row holds account, instrument and quantity. Below come
        /// four energy slots, four timeframe rows with BUY and SELL buttons, the PnL lines, target
        /// and limit, Flatten, Match and the sync label. Element names are the keys LoadXAML and
        /// SetupButton look up, and the eight trade button names double as engine keys.
        /// </summary>
        private string FetchXAML()
        {
            return @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:t='clr-namespace:NinjaTrader.Gui.Tools;assembly=NinjaTrader.Gui'>
<ScrollViewer VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
<Grid Background='Transparent'>
<Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions>

<Grid Grid.Row='0' Margin='10'>
<Grid.ColumnDefinitions>
<ColumnDefinition Width='Auto'/><ColumnDefinition Width='10'/>
<ColumnDefinition Width='Auto'/><ColumnDefinition Width='10'/>
<ColumnDefinition Width='Auto'/>
</Grid.ColumnDefinitions>
<Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='5'/><RowDefinition Height='Auto'/><RowDefinition Height='5'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>

<TextBlock Text='Account' FontWeight='Bold' Grid.Row='0' Grid.Column='0'/>
<ComboBox Name='accountSelector' Grid.Row='2' Grid.Column='0' Width='120' DisplayMemberPath='Name' SelectedValuePath='Name'/>
<TextBlock Name='AsterixAccount' Text='*********' FontWeight='Bold' Grid.Row='2' Grid.Column='0' Visibility='Collapsed'/>
<CheckBox Name='HideAccount' Grid.Row='4' Grid.Column='0' HorizontalAlignment='Center'>Hide</CheckBox>

<TextBlock Text='Instrument' FontWeight='Bold' Grid.Row='0' Grid.Column='2'/>
<t:InstrumentSelector x:Name='instrumentSelector' Grid.Row='2' Grid.Column='2' Width='120'/>

<TextBlock Text='QTY' FontWeight='Bold' Grid.Row='0' Grid.Column='4'/>
<TextBox Name='TextBoxQty' Text='1' Grid.Row='2' Grid.Column='4' Width='50'/>
</Grid>

<Grid Grid.Row='1' Margin='10'>
<Grid.ColumnDefinitions><ColumnDefinition Width='65'/><ColumnDefinition Width='*'/><ColumnDefinition Width='10'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
<Grid.RowDefinitions>
<RowDefinition Height='Auto'/><RowDefinition Height='5'/>
<RowDefinition Height='Auto'/><RowDefinition Height='10'/>
<RowDefinition Height='Auto'/><RowDefinition Height='50'/><RowDefinition Height='5'/>
<RowDefinition Height='Auto'/><RowDefinition Height='50'/><RowDefinition Height='5'/>
<RowDefinition Height='Auto'/><RowDefinition Height='50'/><RowDefinition Height='5'/>
<RowDefinition Height='Auto'/><RowDefinition Height='50'/><RowDefinition Height='20'/>
<RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='20'/>
<RowDefinition Height='Auto'/><RowDefinition Height='35'/><RowDefinition Height='5'/>
<RowDefinition Height='35'/><RowDefinition Height='20'/>
<RowDefinition Height='40'/><RowDefinition Height='5'/>
<RowDefinition Height='40'/><RowDefinition Height='Auto'/>
</Grid.RowDefinitions>

<StackPanel Orientation='Horizontal' HorizontalAlignment='Center' Grid.Row='0' Grid.Column='0' Grid.ColumnSpan='4'>
<StackPanel Margin='3,0'><ComboBox Name='EnergyTF0' Width='65' Height='20' FontSize='10'/><TextBlock Name='Energy0' Text='  1M  ' FontSize='16' FontWeight='Bold' Foreground='White' Background='#464646' Padding='12,4' HorizontalAlignment='Center'/></StackPanel>
<StackPanel Margin='3,0'><ComboBox Name='EnergyTF1' Width='65' Height='20' FontSize='10'/><TextBlock Name='Energy1' Text='  3M  ' FontSize='16' FontWeight='Bold' Foreground='White' Background='#464646' Padding='12,4' HorizontalAlignment='Center'/></StackPanel>
<StackPanel Margin='3,0'><ComboBox Name='EnergyTF2' Width='65' Height='20' FontSize='10'/><TextBlock Name='Energy2' Text='  5M  ' FontSize='16' FontWeight='Bold' Foreground='White' Background='#464646' Padding='12,4' HorizontalAlignment='Center'/></StackPanel>
<StackPanel Margin='3,0'><ComboBox Name='EnergyTF3' Width='65' Height='20' FontSize='10'/><TextBlock Name='Energy3' Text='  10M  ' FontSize='16' FontWeight='Bold' Foreground='White' Background='#464646' Padding='12,4' HorizontalAlignment='Center'/></StackPanel>
</StackPanel>

<TextBlock Text='EVTAZO Dashboard ME v1.8' FontSize='20' FontWeight='Bold' Grid.Row='2' Grid.Column='0' Grid.ColumnSpan='4' TextAlignment='Center'/>

<TextBlock Text='TF #1' Grid.Row='4' Grid.Column='0' VerticalAlignment='Center' HorizontalAlignment='Center' FontWeight='Bold' FontSize='12'/>
<ComboBox Name='Timeframe1' Grid.Row='4' Grid.Column='1' Grid.ColumnSpan='3' VerticalAlignment='Center' Height='25'/>
<Button Name='Buy1' Grid.Row='5' Grid.Column='1' FontSize='16' FontWeight='Bold'>BUY</Button>
<Button Name='Sell1' Grid.Row='5' Grid.Column='3' FontSize='16' FontWeight='Bold'>SELL</Button>

<TextBlock Text='TF #2' Grid.Row='7' Grid.Column='0' VerticalAlignment='Center' HorizontalAlignment='Center' FontWeight='Bold' FontSize='12'/>
<ComboBox Name='Timeframe2' Grid.Row='7' Grid.Column='1' Grid.ColumnSpan='3' VerticalAlignment='Center' Height='25'/>
<Button Name='Buy2' Grid.Row='8' Grid.Column='1' FontSize='16' FontWeight='Bold'>BUY</Button>
<Button Name='Sell2' Grid.Row='8' Grid.Column='3' FontSize='16' FontWeight='Bold'>SELL</Button>

<TextBlock Text='TF #3' Grid.Row='10' Grid.Column='0' VerticalAlignment='Center' HorizontalAlignment='Center' FontWeight='Bold' FontSize='12'/>
<ComboBox Name='Timeframe3' Grid.Row='10' Grid.Column='1' Grid.ColumnSpan='3' VerticalAlignment='Center' Height='25'/>
<Button Name='Buy3' Grid.Row='11' Grid.Column='1' FontSize='16' FontWeight='Bold'>BUY</Button>
<Button Name='Sell3' Grid.Row='11' Grid.Column='3' FontSize='16' FontWeight='Bold'>SELL</Button>

<TextBlock Text='TF #4' Grid.Row='13' Grid.Column='0' VerticalAlignment='Center' HorizontalAlignment='Center' FontWeight='Bold' FontSize='12'/>
<ComboBox Name='Timeframe4' Grid.Row='13' Grid.Column='1' Grid.ColumnSpan='3' VerticalAlignment='Center' Height='25'/>
<Button Name='Buy4' Grid.Row='14' Grid.Column='1' FontSize='16' FontWeight='Bold'>BUY</Button>
<Button Name='Sell4' Grid.Row='14' Grid.Column='3' FontSize='16' FontWeight='Bold'>SELL</Button>

<TextBlock Name='TextBlockUnrealized' Text='Unrealized: $0' FontSize='18' Grid.Row='16' Grid.Column='0' Grid.ColumnSpan='4' TextAlignment='Center'/>
<TextBlock Name='TextBlockTotal' Text='Total: $0' FontSize='16' Grid.Row='17' Grid.Column='0' Grid.ColumnSpan='4' TextAlignment='Center'/>
<TextBlock Name='TextBlockAccPosition' Text='Position: FLAT' FontSize='16' Grid.Row='18' Grid.Column='0' Grid.ColumnSpan='4' TextAlignment='Center'/>

<TextBlock Text='Target ($)' FontSize='12' FontWeight='Bold' Grid.Row='20' Grid.Column='1' HorizontalAlignment='Center' Foreground='LightGreen'/>
<TextBox Name='TextBoxTarget' Text='0' FontSize='14' Grid.Row='21' Grid.Column='1' TextAlignment='Center' Background='#505050' Foreground='White' BorderThickness='1' BorderBrush='Gray'/>
<Button Name='SetTarget' Grid.Row='23' Grid.Column='1' Background='Green' Foreground='White' FontWeight='Bold'>SET TARGET</Button>

<TextBlock Text='Limit ($)' FontSize='12' FontWeight='Bold' Grid.Row='20' Grid.Column='3' HorizontalAlignment='Center' Foreground='#FF6B6B'/>
<TextBox Name='TextBoxLimit' Text='-0' FontSize='14' Grid.Row='21' Grid.Column='3' TextAlignment='Center' Background='#505050' Foreground='White' BorderThickness='1' BorderBrush='Gray'/>
<Button Name='SetLimit' Grid.Row='23' Grid.Column='3' Background='DarkRed' Foreground='White' FontWeight='Bold'>SET LIMIT</Button>

<Button Name='FlattenAll' Grid.Row='25' Grid.Column='0' Grid.ColumnSpan='4' Background='Red' Foreground='White' FontWeight='Bold'>FLATTEN ALL</Button>
<Button Name='MatchAccount' Grid.Row='27' Grid.Column='0' Grid.ColumnSpan='4' Background='Orange' FontWeight='Bold'>MATCH ACCOUNT</Button>
<TextBlock Name='TextBlockSyncState' Text='Sync: -' FontSize='14' FontWeight='Bold' Grid.Row='28' Grid.Column='0' Grid.ColumnSpan='4' TextAlignment='Center' Margin='0,3,0,3'/>
</Grid>
</Grid>
</ScrollViewer>
</Window>";
        }

        /// <summary>
        /// Parses the XAML into a Window but returns only its Content for the tab, and finds
        /// controls by name with LogicalTreeHelper. Any exception is printed and null is returned.
        /// </summary>
        private DependencyObject LoadXAML()
        {
            try
            {
                string xaml = FetchXAML();
                Window window = (Window)System.Windows.Markup.XamlReader.Load(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(xaml)));
                DependencyObject content = window?.Content as DependencyObject;

                accountSelector = LogicalTreeHelper.FindLogicalNode(content, "accountSelector") as ComboBox;
                activeAccountCollection = new ObservableCollection<StrategyAccount>();
                if (accountSelector != null)
                {
                    // The handler is attached before items are set, so SelectedIndex = 0 below
                    // already runs it, and it subscribes the account's events.
                    accountSelector.SelectionChanged += AccountSelector_SelectionChanged;
                    foreach (var account in Account.All.Where(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected))
                    {
                        if (!activeAccountCollection.Any(x => x.Name == account.Name))
                            activeAccountCollection.Add(new StrategyAccount { Name = account.Name });
                    }
                    if (activeAccountCollection.Count > 0)
                    {
                        accountSelector.ItemsSource = activeAccountCollection;
                        accountSelector.SelectedIndex = 0;
                        selectLeadAccount = Account.All.First(x => x.Name == activeAccountCollection[0].ToString());
                        lastLeadAccount = selectLeadAccount;
                    }
                }

                // Instrument is assigned only in OnInstrumentChanged, so nothing trades or syncs
                // until this selector reports an instrument.
                instrumentSelector = LogicalTreeHelper.FindLogicalNode(content, "instrumentSelector") as InstrumentSelector;
                if (instrumentSelector != null) instrumentSelector.InstrumentChanged += OnInstrumentChanged;
                textBoxQty = LogicalTreeHelper.FindLogicalNode(window, "TextBoxQty") as TextBox;
                textBoxTarget = LogicalTreeHelper.FindLogicalNode(window, "TextBoxTarget") as TextBox;
                textBoxLimit = LogicalTreeHelper.FindLogicalNode(window, "TextBoxLimit") as TextBox;
                if (textBoxTarget != null) textBoxTarget.TextChanged += OnTargetTextChanged;
                if (textBoxLimit != null) textBoxLimit.TextChanged += OnLimitTextChanged;
                textBlockUnrealized = LogicalTreeHelper.FindLogicalNode(window, "TextBlockUnrealized") as TextBlock;
                textBlockTotal = LogicalTreeHelper.FindLogicalNode(window, "TextBlockTotal") as TextBlock;
                textBlockAccPosition = LogicalTreeHelper.FindLogicalNode(window, "TextBlockAccPosition") as TextBlock;
                textBlockSyncState = LogicalTreeHelper.FindLogicalNode(window, "TextBlockSyncState") as TextBlock;

                // Energy 4 slots
                for (int i = 0; i < 4; i++)
                {
                    // Each energy combo gets the shared list, its slot index in Tag and the change
                    // handler before any selection is made. The SelectedIndex assignments below
                    // therefore run OnEnergyTFChanged and write each timeframe onto its label.
                    textBlockEnergy[i] = LogicalTreeHelper.FindLogicalNode(window, $"Energy{i}") as TextBlock;
                    comboEnergyTF[i] = LogicalTreeHelper.FindLogicalNode(window, $"EnergyTF{i}") as ComboBox;
                    if (comboEnergyTF[i] != null)
                    {
                        comboEnergyTF[i].ItemsSource = energyTimeframes;
                        comboEnergyTF[i].Tag = i;
                        comboEnergyTF[i].SelectionChanged += OnEnergyTFChanged;
                    }
                }
                if (comboEnergyTF[0] != null) comboEnergyTF[0].SelectedIndex = 0;
                if (comboEnergyTF[1] != null) comboEnergyTF[1].SelectedIndex = 1;
                if (comboEnergyTF[2] != null) comboEnergyTF[2].SelectedIndex = 2;
                if (comboEnergyTF[3] != null) comboEnergyTF[3].SelectedIndex = 3;

                textBlockAsterix = LogicalTreeHelper.FindLogicalNode(window, "AsterixAccount") as TextBlock;
                checkBoxHideAccount = LogicalTreeHelper.FindLogicalNode(window, "HideAccount") as CheckBox;
                if (checkBoxHideAccount != null) checkBoxHideAccount.Click += CheckBox_HideAccount;

                comboTimeframe1 = LogicalTreeHelper.FindLogicalNode(window, "Timeframe1") as ComboBox;
                comboTimeframe2 = LogicalTreeHelper.FindLogicalNode(window, "Timeframe2") as ComboBox;
                comboTimeframe3 = LogicalTreeHelper.FindLogicalNode(window, "Timeframe3") as ComboBox;
                comboTimeframe4 = LogicalTreeHelper.FindLogicalNode(window, "Timeframe4") as ComboBox;
                // Default selections for the four engine timeframes, which Restore may override
                // later.
                if (comboTimeframe1 != null) { comboTimeframe1.ItemsSource = availableTimeframes; comboTimeframe1.SelectedIndex = 3; }
                if (comboTimeframe2 != null) { comboTimeframe2.ItemsSource = availableTimeframes; comboTimeframe2.SelectedIndex = 5; }
                if (comboTimeframe3 != null) { comboTimeframe3.ItemsSource = availableTimeframes; comboTimeframe3.SelectedIndex = 7; }
                if (comboTimeframe4 != null) { comboTimeframe4.ItemsSource = availableTimeframes; comboTimeframe4.SelectedIndex = 10; }

                buttonBuy1 = SetupButton(window, "Buy1"); buttonBuy2 = SetupButton(window, "Buy2");
                buttonBuy3 = SetupButton(window, "Buy3"); buttonBuy4 = SetupButton(window, "Buy4");
                buttonSell1 = SetupButton(window, "Sell1"); buttonSell2 = SetupButton(window, "Sell2");
                buttonSell3 = SetupButton(window, "Sell3"); buttonSell4 = SetupButton(window, "Sell4");
                buttonFlattenAll = SetupButton(window, "FlattenAll");
                buttonMatchAccount = SetupButton(window, "MatchAccount");
                buttonSetTarget = SetupButton(window, "SetTarget"); buttonSetLimit = SetupButton(window, "SetLimit");
                return content;
            }
            catch (Exception ex) { Print("✗ XAML Load Error: " + ex.Message); return null; }
        }

        /// <summary>
        /// Returns null when no Button has that name. A null button then matches no sender in
        /// OnButton_Click.
        /// </summary>
        private Button SetupButton(Window page, string name)
        {
            Button b = LogicalTreeHelper.FindLogicalNode(page, name) as Button;
            if (b != null) b.Click += OnButton_Click;
            return b;
        }

        /// <summary>
        /// Swaps the account selector for the asterisk text in the same grid cell, and rebuilds the
        /// tab title without the account name.
        /// </summary>
        private void CheckBox_HideAccount(object sender, RoutedEventArgs e)
        {
            if (checkBoxHideAccount.IsChecked == true)
            {
                accountSelector.Visibility = Visibility.Collapsed;
                textBlockAsterix.Visibility = Visibility.Visible;
            }
            else
            {
                accountSelector.Visibility = Visibility.Visible;
                textBlockAsterix.Visibility = Visibility.Collapsed;
            }
            UpdateTabName();
        }

        /// <summary>
        /// Also runs when connection updates or Restore change the selection. Handler subscriptions
        /// move only when the account actually changes, so reselecting the same account does not
        /// subscribe twice.
        /// </summary>
        private void AccountSelector_SelectionChanged(object s, SelectionChangedEventArgs args)
        {
            if (accountSelector?.SelectedValue == null) return;
            
            string selectedValue = accountSelector.SelectedValue.ToString();
            selectLeadAccount = Account.All.FirstOrDefault(x => x.Name == selectedValue);
            UpdateTabName();
            
            if (lastLeadAccount != selectLeadAccount)
            {
                if (lastLeadAccount != null)
                {
                    lastLeadAccount.PositionUpdate -= OnPositionUpdate;
                    lastLeadAccount.ExecutionUpdate -= OnExecutionUpdate;
                }
                
                if (selectLeadAccount != null)
                {
                    selectLeadAccount.PositionUpdate += OnPositionUpdate;
                    selectLeadAccount.ExecutionUpdate += OnExecutionUpdate;
                }
                
                lastLeadAccount = selectLeadAccount;
            }
        }

        /// <summary>
        /// The energy monitor is stopped here; the next UI tick rebuilds it for the new instrument
        /// with the four energy slots.
        /// </summary>
        private void OnInstrumentChanged(object sender, EventArgs e)
        {
            // The market-data handler moves to the new instrument, so PnL refreshes follow its
            // ticks. A sender that is not an Instrument leaves Instrument null and attaches no
            // handler.
            if (Instrument != null) Instrument.MarketDataUpdate -= OnMarketData;
            Instrument = sender as Instrument;
            if (Instrument != null) Instrument.MarketDataUpdate += OnMarketData;
            UpdateTabName();
            
            if (energyMonitor != null)
            {
                energyMonitor.Stop();
                energyMonitor = null;
            }
        }

        /// <summary>
        /// With the account hidden or none selected, the title is just the instrument's full name,
        /// which may be empty.
        /// </summary>
        private void UpdateTabName()
        {
            string accountPart = (checkBoxHideAccount == null || checkBoxHideAccount.IsChecked == false) ? (selectLeadAccount?.Name ?? "") : "";
            string instrumentPart = Instrument?.FullName ?? "";
            TabName = string.IsNullOrEmpty(accountPart) ? instrumentPart : $"{accountPart} {instrumentPart}";
        }

        /// <summary>
        /// Each market-data event posts a PnL refresh to the UI thread, in addition to the
        /// half-second loop.
        /// </summary>
        private void OnMarketData(object sender, MarketDataEventArgs e) => Dispatcher.InvokeAsync(() => UpdatePnLDisplay());
        /// <summary>
        /// Any position update on the lead account clears OrderPending, including updates not
        /// caused by this dashboard's orders.
        /// </summary>
        private void OnPositionUpdate(object sender, PositionEventArgs e)
        {
            OrderPending = false;
            Dispatcher.InvokeAsync(() => UpdatePnLDisplay());
        }
        /// <summary>
        /// Any execution clears OrderPending. Ownership is checked by order object or OrderId, and
        /// only dashboard orders change DashboardOwnQty. UI work is posted with
        /// Dispatcher.InvokeAsync.
        /// </summary>
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            OrderPending = false;
            try
            {
                // exact fill attribution - only fills of orders submitted by this dashboard
                if (e.Execution != null && e.Execution.Order != null)
                {
                    bool isOurOrder;
                    lock (Locker) { isOurOrder = MyOrders.Contains(e.Execution.Order) || MyOrderIds.Contains(e.Execution.Order.OrderId); }
                    if (isOurOrder)
                    {
                        int fillQty = e.Execution.Quantity;
                        lock (Locker)
                        {
                            // A Long execution adds its quantity and a Short one subtracts it.
                            // Example: with DashboardOwnQty 1, a Short fill of 2 gives -1.
                            if (e.Execution.MarketPosition == MarketPosition.Long)       DashboardOwnQty += fillQty;
                            else if (e.Execution.MarketPosition == MarketPosition.Short) DashboardOwnQty -= fillQty;
                        }
                        Print($"[OWN-FILL] {e.Execution.MarketPosition} {fillQty} -> DashboardOwnQty={DashboardOwnQty}");
                    }
                }
            }
            catch (Exception ex) { Print("[EXEC] error: " + ex.Message); }
            Dispatcher.InvokeAsync(() => UpdatePnLDisplay());
        }
        
        /// <summary>
        /// Builds the connected-account list before touching the UI, then swaps it into the
        /// collection synchronously with Dispatcher.Invoke. The previous selection is restored by
        /// name while that account is still connected, otherwise the first account is chosen. When
        /// none remain, the collection stays empty until UpdateVisuals refills it.
        /// </summary>
        private void OnConnectionStatusUpdate(object sender, ConnectionStatusEventArgs e)
        {
            List<StrategyAccount> accounts = Account.All.Where(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected)
                                    .Select(a => new StrategyAccount { Name = a.Name }).ToList();
            Dispatcher.Invoke(() =>
            {
                string savedSelection = accountSelector?.SelectedValue?.ToString();
                activeAccountCollection.Clear();
                foreach (var acc in accounts)
                {
                    if (!activeAccountCollection.Any(x => x.Name == acc.Name)) activeAccountCollection.Add(acc);
                }
                if (activeAccountCollection.Count > 0)
                {
                    accountSelector.ItemsSource = activeAccountCollection;
                    if (!string.IsNullOrEmpty(savedSelection))
                    {
                        StrategyAccount restore = activeAccountCollection.FirstOrDefault(x => x.Name == savedSelection);
                        if (restore != null) accountSelector.SelectedItem = restore;
                        else accountSelector.SelectedIndex = 0;
                    }
                    else accountSelector.SelectedIndex = 0;
                }
            });
        }

        /// <summary>
        /// Every message goes to output tab 1 with a fixed prefix.
        /// </summary>
        private void Print(string txt) => NinjaTrader.Code.Output.Process("[EVTAZO-ME2] " + txt, PrintTo.OutputTab1);

        /// <summary>
        /// Stops the monitor loop, the engines and the energy monitor, and detaches the handlers on
        /// the connection, account, instrument and input controls. Stopping engines here sends no
        /// cancel or flatten for the instrument.
        /// </summary>
        public override void Cleanup()
        {
            StopProcess = true;
            lock (Locker)
            {
                foreach (var engine in Engines.Values) engine.Stop();
                Engines.Clear();
            }
            if (energyMonitor != null) { energyMonitor.Stop(); energyMonitor = null; }
            Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
            if (accountSelector != null) accountSelector.SelectionChanged -= AccountSelector_SelectionChanged;
            if (instrumentSelector != null) instrumentSelector.InstrumentChanged -= OnInstrumentChanged;
            if (Instrument != null) Instrument.MarketDataUpdate -= OnMarketData;
            if (lastLeadAccount != null) { lastLeadAccount.PositionUpdate -= OnPositionUpdate; lastLeadAccount.ExecutionUpdate -= OnExecutionUpdate; }
            if (checkBoxHideAccount != null) checkBoxHideAccount.Click -= CheckBox_HideAccount;
            if (textBoxTarget != null) textBoxTarget.TextChanged -= OnTargetTextChanged;
            if (textBoxLimit != null) textBoxLimit.TextChanged -= OnLimitTextChanged;
            for (int i = 0; i < 4; i++)
            {
                if (comboEnergyTF[i] != null) comboEnergyTF[i].SelectionChanged -= OnEnergyTFChanged;
            }
            base.Cleanup();
        }

        protected override string GetHeaderPart(string variable)
        {
            if (variable == "@INSTRUMENT") return Instrument?.MasterInstrument.Name ?? "New Tab";
            if (variable == "@INSTRUMENT_FULL") return Instrument?.FullName ?? "New Tab";
            return variable;
        }

        /// <summary>
        /// Applies saved entries in element order. Timeframe entries are combo indices read with
        /// int.Parse, and the hide flag is on only for the exact text "True".
        /// </summary>
        protected override void Restore(XElement element)
        {
            if (element == null) return;
            foreach (XElement node in element.Elements())
            {
                if (node.Name.LocalName == "Account" && accountSelector != null) accountSelector.SelectedValue = node.Value;
                else if (node.Name.LocalName == "Instrument" && !string.IsNullOrEmpty(node.Value)) instrumentSelector?.SetValue(node.Value);
                else if (node.Name.LocalName == "HideAccount" && checkBoxHideAccount != null) checkBoxHideAccount.IsChecked = node.Value == "True";
                else if (node.Name.LocalName == "TF1" && comboTimeframe1 != null) comboTimeframe1.SelectedIndex = int.Parse(node.Value);
                else if (node.Name.LocalName == "TF2" && comboTimeframe2 != null) comboTimeframe2.SelectedIndex = int.Parse(node.Value);
                else if (node.Name.LocalName == "TF3" && comboTimeframe3 != null) comboTimeframe3.SelectedIndex = int.Parse(node.Value);
                else if (node.Name.LocalName == "TF4" && comboTimeframe4 != null) comboTimeframe4.SelectedIndex = int.Parse(node.Value);
                else if (node.Name.LocalName.StartsWith("ETF") && node.Name.LocalName.Length == 4)
                {
                    // Energy entries must be named ETF plus one character. Slots outside 0 to 3
                    // are skipped.
                    int idx = int.Parse(node.Name.LocalName.Substring(3));
                    if (idx >= 0 && idx < 4 && comboEnergyTF[idx] != null)
                        comboEnergyTF[idx].SelectedIndex = int.Parse(node.Value);
                }
            }
        }

        /// <summary>
        /// Writes the counterparts Restore reads: the account name, the instrument's full name, the
        /// hide flag as boolean text, and the selected index of each of the eight timeframe combos.
        /// </summary>
        protected override void Save(XElement element)
        {
            if (element == null) return;
            if (selectLeadAccount != null) element.Add(new XElement("Account") { Value = selectLeadAccount.Name });
            if (Instrument != null) element.Add(new XElement("Instrument") { Value = Instrument.FullName });
            if (checkBoxHideAccount != null) element.Add(new XElement("HideAccount") { Value = checkBoxHideAccount.IsChecked.ToString() });
            if (comboTimeframe1 != null) element.Add(new XElement("TF1") { Value = comboTimeframe1.SelectedIndex.ToString() });
            if (comboTimeframe2 != null) element.Add(new XElement("TF2") { Value = comboTimeframe2.SelectedIndex.ToString() });
            if (comboTimeframe3 != null) element.Add(new XElement("TF3") { Value = comboTimeframe3.SelectedIndex.ToString() });
            if (comboTimeframe4 != null) element.Add(new XElement("TF4") { Value = comboTimeframe4.SelectedIndex.ToString() });
            for (int i = 0; i < 4; i++)
                if (comboEnergyTF[i] != null) element.Add(new XElement($"ETF{i}") { Value = comboEnergyTF[i].SelectedIndex.ToString() });
        }

        /// <summary>
        /// Selector item. The XAML binds DisplayMemberPath and SelectedValuePath to Name, and
        /// ToString also returns Name, which the name lookups against Account.All rely on.
        /// </summary>
        public class StrategyAccount : INotifyPropertyChanged
        {
            public string Name { get; set; }
            public override string ToString() { return Name; }
            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
