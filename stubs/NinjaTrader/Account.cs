// Stand-in for NinjaTrader 8 (the host program, not rebuilt): accounts with a plain simulated broker
// that fills orders against the instruments' market.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Cbi
{
	public enum Provider { Simulator, Broker }

	public enum AccountItem { CashValue, NetLiquidation, RealizedProfitLoss, GrossRealizedProfitLoss, UnrealizedProfitLoss, InitialMargin, MaintenanceMargin, SodCashValue, SodLiquidatingValue, Commission }

	public enum Currency { UsDollar }

	public enum PerformanceUnit { Currency }

	public enum MarketPosition { Flat, Long, Short }

	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

	public enum OrderType { Market, Limit, StopMarket }

	public enum OrderEntry { Manual }

	public enum TimeInForce { Day, Gtc }

	public enum OrderState { Initialized, Submitted, Accepted, TriggerPending, Working, ChangeSubmitted, PartFilled, Filled, Cancelled, Rejected, Unknown }

	public sealed class Order
	{
		public string OrderId { get; internal set; }
		public string Name { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public OrderAction OrderAction { get; internal set; }
		public OrderType OrderType { get; internal set; }
		public OrderState OrderState { get; internal set; }
		public int Quantity { get; internal set; }
		public int Filled { get; internal set; }
		public double AverageFillPrice { get; internal set; }
		public double LimitPrice { get; internal set; }
		public double StopPrice { get; internal set; }
		public string Oco { get; internal set; }
		public DateTime Time { get; internal set; }
		// The prices Change applies; zero leaves a price as it is.
		public double LimitPriceChanged { get; set; }
		public double StopPriceChanged { get; set; }

		internal bool IsBuy { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }
	}

	public sealed class OrderEventArgs : EventArgs
	{
		public Order Order { get; internal set; }
		public OrderState OrderState { get; internal set; }
		public ErrorCode Error { get; internal set; }
		public string Comment { get; internal set; }
	}

	public sealed class Execution
	{
		public string ExecutionId { get; internal set; }
		public string OrderId { get; internal set; }
		public string Name { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public MarketPosition MarketPosition { get; internal set; }
		public int Quantity { get; internal set; }
		public double Price { get; internal set; }
		public DateTime Time { get; internal set; }
		public double Commission { get; internal set; }
	}

	public sealed class Position
	{
		public Instrument Instrument { get; internal set; }
		public MarketPosition MarketPosition { get; private set; }
		public int Quantity { get; private set; }
		public double AveragePrice { get; private set; }

		private int Signed { get { return MarketPosition == MarketPosition.Short ? -Quantity : Quantity; } }

		public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
		{
			return (price - AveragePrice) * Signed * Instrument.MasterInstrument.PointValue;
		}

		/// <summary>Adds a fill of a signed quantity and returns the profit it realized, in currency.</summary>
		internal double Apply(int quantity, double price)
		{
			int held = Signed;
			int after = held + quantity;
			double realized = held * quantity < 0 ? (price - AveragePrice) * Math.Min(Math.Abs(held), Math.Abs(quantity)) * Math.Sign(held) * Instrument.MasterInstrument.PointValue : 0;
			// Opening or turning takes the fill's price, adding averages, and reducing keeps the average.
			if (after == 0) AveragePrice = 0;
			else if (held * after <= 0) AveragePrice = price;
			else if (held * quantity > 0) AveragePrice = (AveragePrice * held + price * quantity) / after;
			Quantity = Math.Abs(after);
			MarketPosition = after > 0 ? MarketPosition.Long : after < 0 ? MarketPosition.Short : MarketPosition.Flat;
			return realized;
		}
	}

	public sealed class Account
	{
		public const string SimulationAccountName = "Sim101";
		private const double StartCash = 100000;
		public static readonly List<Account> All = new List<Account>();
		// One lock for the whole broker, since a tick crosses the orders of every account.
		private static readonly object Broker = new object();
		private static int lastId;

		public string Name { get; private set; }
		public Provider Provider { get; private set; }
		public Connection Connection { get; private set; }
		public readonly List<Order> Orders = new List<Order>();
		public readonly List<Position> Positions = new List<Position>();
		public readonly List<Execution> Executions = new List<Execution>();
		public readonly List<StrategyBase> Strategies = new List<StrategyBase>();
		public event EventHandler<OrderEventArgs> OrderUpdate;
		private double realized;

		internal static Account Open(string name, Provider provider, Connection connection)
		{
			Account account = new Account { Name = name, Provider = provider, Connection = connection };
			lock (All) All.Add(account);
			return account;
		}

		private static List<T> Snapshot<T>(List<T> items)
		{
			lock (items) return items.ToList();
		}

		private static string NextId()
		{
			return (++lastId).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// entry, timeInForce, gtd and customOrder are ignored in this stub, while NinjaTrader
		/// carries the time in force and the good-till date onto the order.
		/// </summary>
		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType type, OrderEntry entry, TimeInForce timeInForce, int quantity,
			double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
		{
			return new Order { Instrument = instrument, OrderAction = action, OrderType = type, Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco ?? string.Empty, Name = name, OrderState = OrderState.Initialized, Time = Globals.Now };
		}

		public void Submit(IEnumerable<Order> orders)
		{
			lock (Broker)
				foreach (Order order in orders.ToList())
				{
					order.OrderId = NextId();
					order.Time = Globals.Now;
					lock (Orders) Orders.Add(order);
					Raise(order, OrderState.Submitted, ErrorCode.NoError, string.Empty);
					Work(order);
				}
		}

		public void Cancel(IEnumerable<Order> orders)
		{
			lock (Broker)
				foreach (Order order in orders.ToList())
					if (order.OrderState == OrderState.Working) Raise(order, OrderState.Cancelled, ErrorCode.NoError, string.Empty);
		}

		public void Change(IEnumerable<Order> orders)
		{
			lock (Broker)
				foreach (Order order in orders.ToList())
				{
					if (order.OrderState != OrderState.Working) continue;
					if (order.StopPriceChanged > 0) order.StopPrice = order.StopPriceChanged;
					if (order.LimitPriceChanged > 0) order.LimitPrice = order.LimitPriceChanged;
					Raise(order, OrderState.ChangeSubmitted, ErrorCode.NoError, string.Empty);
					Work(order);
				}
		}

		/// <summary>Cancels the working orders of the instruments and closes their positions at market.</summary>
		public void Flatten(IEnumerable<Instrument> instruments)
		{
			List<Instrument> which = instruments.ToList();
			lock (Broker)
			{
				Cancel(Snapshot(Orders).Where(o => which.Contains(o.Instrument)));
				foreach (Position position in Snapshot(Positions).Where(p => which.Contains(p.Instrument) && p.Quantity != 0))
					Submit(new List<Order> { CreateOrder(position.Instrument, position.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover,
						OrderType.Market, OrderEntry.Manual, TimeInForce.Day, position.Quantity, 0, 0, string.Empty, "Close", Globals.MaxDate, null) });
			}
		}

		/// <summary>In US dollars; margins are not kept.</summary>
		public double Get(AccountItem item, Currency currency)
		{
			double unrealized = Snapshot(Positions).Sum(p => p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, p.Instrument.MarketData.Last.Price));
			switch (item)
			{
				case AccountItem.CashValue: return StartCash + realized;
				case AccountItem.NetLiquidation: return StartCash + realized + unrealized;
				case AccountItem.RealizedProfitLoss:
				case AccountItem.GrossRealizedProfitLoss: return realized;
				case AccountItem.UnrealizedProfitLoss: return unrealized;
				case AccountItem.SodCashValue:
				case AccountItem.SodLiquidatingValue: return StartCash;
				case AccountItem.Commission: return 0;
				default: return double.NaN;
			}
		}

		/// <summary>Fills the working orders of every account that the instrument's new market reaches.</summary>
		internal static void Cross(Instrument instrument)
		{
			lock (Broker)
				foreach (Account account in Snapshot(All))
					foreach (Order order in Snapshot(account.Orders))
						if (order.Instrument == instrument && order.OrderState == OrderState.Working) account.Match(order);
		}

		// After a submit or a change: rejected where the market forbids the price, else working, and
		// filled at once where the market already reaches it.
		private void Work(Order order)
		{
			MarketData market = order.Instrument.MarketData;
			string refusal = order.OrderType == OrderType.Market && !(market.Last.Price > 0) ? "there is no market price to fill at"
				: order.OrderType != OrderType.StopMarket ? null
				: !order.IsBuy && order.StopPrice >= market.Bid.Price ? "a sell stop can't be at or above the bid"
				: order.IsBuy && order.StopPrice <= market.Ask.Price ? "a buy stop can't be at or below the ask"
				: null;
			if (refusal != null)
			{
				Raise(order, OrderState.Rejected, ErrorCode.OrderRejected, refusal);
				return;
			}
			if (order.OrderState == OrderState.Submitted) Raise(order, OrderState.Accepted, ErrorCode.NoError, string.Empty);
			Raise(order, OrderState.Working, ErrorCode.NoError, string.Empty);
			Match(order);
		}

		// A market order fills at once (buys at the ask, sells at the bid), a limit at its price once
		// the market reaches it, and a stop at the market once the market reaches it.
		private void Match(Order order)
		{
			double bid = order.Instrument.MarketData.Bid.Price;
			double ask = order.Instrument.MarketData.Ask.Price;
			double market = order.IsBuy ? ask : bid;
			if (order.OrderType == OrderType.Market
				|| (order.OrderType == OrderType.StopMarket && (order.IsBuy ? ask >= order.StopPrice : bid <= order.StopPrice)))
				Fill(order, market);
			else if (order.OrderType == OrderType.Limit && (order.IsBuy ? ask <= order.LimitPrice : bid >= order.LimitPrice))
				Fill(order, order.LimitPrice);
		}

		// A fill makes an execution, moves the position and ends the other orders of its OCO id.
		private void Fill(Order order, double price)
		{
			order.Filled = order.Quantity;
			order.AverageFillPrice = price;
			lock (Positions)
			{
				Position position = Positions.FirstOrDefault(p => p.Instrument == order.Instrument);
				if (position == null) Positions.Add(position = new Position { Instrument = order.Instrument });
				realized += position.Apply(order.IsBuy ? order.Quantity : -order.Quantity, price);
			}
			lock (Executions)
				Executions.Add(new Execution { ExecutionId = NextId(), OrderId = order.OrderId, Name = order.Name, Instrument = order.Instrument, MarketPosition = order.IsBuy ? MarketPosition.Long : MarketPosition.Short, Quantity = order.Quantity, Price = price, Time = Globals.Now });
			Raise(order, OrderState.Filled, ErrorCode.NoError, string.Empty);
			if (order.Oco.Length > 0) Cancel(Snapshot(Orders).Where(o => o != order && o.Oco == order.Oco));
		}

		private void Raise(Order order, OrderState state, ErrorCode error, string comment)
		{
			order.OrderState = state;
			EventHandler<OrderEventArgs> handler = OrderUpdate;
			if (handler != null) handler(this, new OrderEventArgs { Order = order, OrderState = state, Error = error, Comment = comment });
		}
	}
}
