// Stand-in for NinjaTrader 8 (the host program, not rebuilt): market data and minute bars requests.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType { Minute }

	public enum MarketDataType { Last }

	public enum MergePolicy { DoNotMerge }

	public enum LookupPolicies { LastTradingDay }

	public sealed class TradingHours { }

	public sealed class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
		public MarketDataType MarketDataType { get; set; }
	}

	public sealed class MarketDataEventArgs : EventArgs
	{
		public double Price { get; internal set; }
		public DateTime Time { get; internal set; }
	}

	public sealed class MarketData
	{
		public MarketDataEventArgs Bid { get; internal set; }
		public MarketDataEventArgs Ask { get; internal set; }
		public MarketDataEventArgs Last { get; internal set; }
	}

	internal sealed class Bar
	{
		public DateTime Time;
		public double Open, High, Low, Close;
		public long Volume;
	}

	public sealed class Bars
	{
		private readonly List<Bar> list;

		internal Bars(List<Bar> list)
		{
			this.list = list;
		}

		public int Count { get { return list.Count; } }
		public DateTime GetTime(int index) { return list[index].Time; }
		public double GetOpen(int index) { return list[index].Open; }
		public double GetHigh(int index) { return list[index].High; }
		public double GetLow(int index) { return list[index].Low; }
		public double GetClose(int index) { return list[index].Close; }
		public long GetVolume(int index) { return list[index].Volume; }

		/// <summary>The index of the bar a tick changed, added when it is not the last one held.</summary>
		internal int Take(Bar bar)
		{
			if (list.Count == 0 || list[list.Count - 1] != bar) list.Add(bar);
			return list.Count - 1;
		}
	}

	public sealed class BarsUpdateEventArgs : EventArgs
	{
		public Bars BarsSeries { get; internal set; }
		public int MinIndex { get; internal set; }
		public int MaxIndex { get; internal set; }
	}

	public sealed class BarsRequest : IDisposable
	{
		private readonly Instrument instrument;
		private readonly DateTime from;
		private readonly DateTime to;
		private bool disposed;

		public BarsRequest(Instrument instrument, DateTime from, DateTime to)
		{
			this.instrument = instrument;
			this.from = from;
			this.to = to;
		}

		/// <summary>
		/// BarsPeriod, TradingHours, MergePolicy and LookupPolicy are never read in this stub,
		/// which always answers with the instrument's stored minute bars, whereas NinjaTrader
		/// builds bars to the requested period and trading hours.
		/// </summary>
		public BarsPeriod BarsPeriod { get; set; }
		public TradingHours TradingHours { get; set; }
		public MergePolicy MergePolicy { get; set; }
		public LookupPolicies LookupPolicy { get; set; }
		public Bars Bars { get; private set; }
		public event EventHandler<BarsUpdateEventArgs> Update;

		/// <summary>Answers on another thread with the minute bars that end in the range, then keeps them updated until Dispose.</summary>
		public void Request(Action<BarsRequest, ErrorCode, string> callback)
		{
			Globals.RandomDispatcher.InvokeAsync(() =>
			{
				lock (instrument.Bars)
				{
					Bars = new Bars(instrument.Bars.Where(bar => bar.Time >= from && bar.Time <= to).ToList());
					if (!disposed) instrument.Live.Add(this);
				}
				callback(this, ErrorCode.NoError, string.Empty);
			});
		}

		internal void Updated(int index)
		{
			EventHandler<BarsUpdateEventArgs> handler = Update;
			if (handler != null) handler(this, new BarsUpdateEventArgs { BarsSeries = Bars, MinIndex = index, MaxIndex = index });
		}

		public void Dispose()
		{
			lock (instrument.Bars)
			{
				disposed = true;
				instrument.Live.Remove(this);
			}
		}
	}
}
