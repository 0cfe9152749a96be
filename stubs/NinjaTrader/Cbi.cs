// Stand-in for the NinjaTrader 8 platform, written from this project's calls: accounts, instruments,
// orders and positions. The host keeps or returns what it is given; no broker fills an order here.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum ErrorCode { NoError }
    public enum MarketPosition { Flat, Long, Short }
    public enum OrderAction { Buy, BuyToCover, SellShort }
    public enum OrderType { Market }
    public enum OrderEntry { Manual }
    public enum OrderState { Initialized, Submitted, Cancelled, Filled }
    public enum TimeInForce { Day }
    public enum ConnectionStatus { Disconnected, Connected }
    public enum PerformanceUnit { Currency }
    public enum AccountItem { RealizedProfitLoss }
    public enum Currency { UsDollar }

    public class MasterInstrument
    {
        public string Name { get; set; }
        public double TickSize { get; set; }
        public double PointValue { get; set; }
        public TradingHours TradingHours { get; set; } = new TradingHours();
    }

    public class Instrument
    {
        private static int nextId;
        internal static readonly Dictionary<string, Instrument> Known = new Dictionary<string, Instrument>();
        internal readonly Bars Bars = new Bars();
        internal event Action BarAdded;

        public Instrument(string fullName, double tickSize, double pointValue)
        {
            FullName = fullName;
            Id = ++nextId;
            MasterInstrument = new MasterInstrument { Name = fullName.Split(' ')[0], TickSize = tickSize, PointValue = pointValue };
            Known[fullName] = this;
        }

        public int Id { get; }
        public string FullName { get; }
        public MasterInstrument MasterInstrument { get; }
        public event EventHandler<MarketDataEventArgs> MarketDataUpdate;

        // The host's side of the feed: one closed bar, handed to every live request of this instrument.
        public void AddBar(DateTime time, double open, double high, double low, double close)
        {
            Bars.Add(time, open, high, low, close);
            BarAdded?.Invoke();
            MarketDataUpdate?.Invoke(this, new MarketDataEventArgs());
        }
    }

    public class Connection
    {
        private ConnectionStatus status;
        public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

        public ConnectionStatus Status
        {
            get { return status; }
            set { status = value; ConnectionStatusUpdate?.Invoke(this, new ConnectionStatusEventArgs()); }
        }
    }

    public class ConnectionStatusEventArgs : EventArgs { }

    public class Order
    {
        public string OrderId { get; } = Guid.NewGuid().ToString("N");
        public Instrument Instrument { get; set; }
        public OrderAction OrderAction { get; set; }
        public int Quantity { get; set; }
        public string Name { get; set; }
        public OrderState OrderState { get; set; }
    }

    public class Execution
    {
        public Order Order { get; set; }
        public Instrument Instrument { get; set; }
        public DateTime Time { get; set; }
        public double Price { get; set; }
        public int Quantity { get; set; }
        public MarketPosition MarketPosition { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
    }

    public class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }

        // double.MinValue asks for the last price of the instrument's feed.
        public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
        {
            Bars bars = Instrument.Bars;
            if (price == double.MinValue) price = bars.Count > 0 ? bars.GetClose(bars.Count - 1) : AveragePrice;
            int sign = MarketPosition == MarketPosition.Long ? 1 : MarketPosition == MarketPosition.Short ? -1 : 0;
            return sign * (price - AveragePrice) * Quantity * Instrument.MasterInstrument.PointValue;
        }
    }

    public class PositionEventArgs : EventArgs { }

    public class Account
    {
        public static readonly List<Account> All = new List<Account>();
        private readonly List<Order> orders = new List<Order>();

        public Account(string name)
        {
            Name = name;
            All.Add(this);
        }

        public string Name { get; }
        public Connection Connection { get; set; }
        public List<Position> Positions { get; } = new List<Position>();
        public List<Execution> Executions { get; } = new List<Execution>();
        public event EventHandler<PositionEventArgs> PositionUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

        public Position GetPosition(int instrumentId) => Positions.FirstOrDefault(p => p.Instrument.Id == instrumentId);

        /// <summary>
        /// Always 0 in this stub, whatever the item, while NinjaTrader returns the account's
        /// current value for that item.
        /// </summary>
        public double Get(AccountItem item, Currency currency) => 0.0;

        /// <summary>
        /// The order type, limit and stop prices, OCO, time in force and good-till date are dropped
        /// here, while NinjaTrader keeps them on the order it creates.
        /// </summary>
        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry, TimeInForce timeInForce,
            int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
        {
            return new Order { Instrument = instrument, OrderAction = action, Quantity = quantity, Name = name };
        }

        public void Submit(IEnumerable<Order> submitted)
        {
            foreach (Order order in submitted)
            {
                order.OrderState = OrderState.Submitted;
                orders.Add(order);
            }
        }

        public void CancelAllOrders(Instrument instrument)
        {
            foreach (Order order in orders.Where(o => o.Instrument == instrument && o.OrderState == OrderState.Submitted))
                order.OrderState = OrderState.Cancelled;
        }

        /// <summary>
        /// Here the matching positions are only removed and one PositionUpdate is raised, with no
        /// orders or executions, while NinjaTrader flattens by cancelling working orders and
        /// submitting orders that close the positions.
        /// </summary>
        public void Flatten(ICollection<Instrument> instruments)
        {
            if (Positions.RemoveAll(p => instruments.Contains(p.Instrument)) > 0)
                PositionUpdate?.Invoke(this, new PositionEventArgs());
        }
    }
}
