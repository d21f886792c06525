// Stand-in for NinjaTrader 8 (the host program, not rebuilt): instruments from instruments.csv and
// their market, which the host's price command moves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NinjaTrader.Core;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
	public sealed class MasterInstrument
	{
		public double TickSize { get; internal set; }
		public double PointValue { get; internal set; }
		public TradingHours TradingHours { get; internal set; }
		internal int[] Months;
		internal double StartPrice;

		/// <summary>The expiry, on the third Friday, of the first contract month on or after the date.</summary>
		public DateTime GetNextExpiry(DateTime date)
		{
			for (DateTime month = new DateTime(date.Year, date.Month, 1); ; month = month.AddMonths(1))
			{
				if (!Months.Contains(month.Month)) continue;
				DateTime expiry = month.AddDays(((int) DayOfWeek.Friday - (int) month.DayOfWeek + 7) % 7 + 14);
				if (expiry >= date.Date) return expiry;
			}
		}
	}

	public sealed class Instrument
	{
		private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
		private static readonly Dictionary<string, Instrument> byName = new Dictionary<string, Instrument>(StringComparer.Ordinal);
		private static Dictionary<string, MasterInstrument> roots;

		public string FullName { get; private set; }
		public MasterInstrument MasterInstrument { get; private set; }
		public MarketData MarketData { get; private set; }
		// The minute bars by end time, from the bars file and the ticks since start. Also the lock of
		// this instrument's market.
		internal readonly List<Bar> Bars = new List<Bar>();
		internal readonly List<BarsRequest> Live = new List<BarsRequest>();

		/// <summary>"ES 03-27" gives that contract of a known root, always the same object; "ES ##-##" the root's generic instrument; anything else null.</summary>
		public static Instrument GetInstrument(string name, bool createIfMissing)
		{
			lock (byName)
			{
				Instrument known;
				if (byName.TryGetValue(name, out known)) return known;
				Match parts = Regex.Match(name, @"^(\S+) (##-##|(\d\d)-\d\d)$");
				MasterInstrument master;
				if (!parts.Success || !Roots().TryGetValue(parts.Groups[1].Value, out master)) return null;
				if (parts.Groups[3].Success && !master.Months.Contains(int.Parse(parts.Groups[3].Value, Invariant))) return null;
				return byName[name] = new Instrument(name, master);
			}
		}

		private static Dictionary<string, MasterInstrument> Roots()
		{
			if (roots != null) return roots;
			Dictionary<string, MasterInstrument> read = new Dictionary<string, MasterInstrument>(StringComparer.Ordinal);
			// root, tick size, point value, contract months, start price; beside the exe, "#" lines are comments
			foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "instruments.csv")).Where(line => !line.StartsWith("#")))
			{
				string[] field = line.Split(',');
				if (field.Length < 5) continue;
				read[field[0]] = new MasterInstrument
				{
					TickSize = double.Parse(field[1], Invariant),
					PointValue = double.Parse(field[2], Invariant),
					Months = field[3].Split(' ').Select(month => int.Parse(month, Invariant)).ToArray(),
					StartPrice = double.Parse(field[4], Invariant),
					TradingHours = new TradingHours()
				};
			}
			return roots = read;
		}

		// The market starts at the last close of the bars file, else at the root's start price.
		private Instrument(string name, MasterInstrument master)
		{
			FullName = name;
			MasterInstrument = master;
			MarketData = new MarketData();
			string file = Path.Combine(Globals.UserDataDir, "db", "minute", name + ".csv");
			if (File.Exists(file))
				foreach (string line in File.ReadAllLines(file))
				{
					// yyyy-MM-dd HH:mm:ss,open,high,low,close,volume with the bar's end time
					string[] field = line.Split(',');
					DateTime time;
					if (field.Length < 6 || !DateTime.TryParseExact(field[0], "yyyy-MM-dd HH:mm:ss", Invariant, DateTimeStyles.None, out time)) continue;
					Bars.Add(new Bar { Time = time, Open = double.Parse(field[1], Invariant), High = double.Parse(field[2], Invariant), Low = double.Parse(field[3], Invariant), Close = double.Parse(field[4], Invariant), Volume = long.Parse(field[5], Invariant) });
				}
			Bar last = Bars.LastOrDefault();
			Quote(last != null ? last.Close : master.StartPrice, last != null ? last.Time : Globals.Now);
		}

		private void Quote(double price, DateTime time)
		{
			MarketData.Last = new MarketDataEventArgs { Price = price, Time = time };
			MarketData.Bid = new MarketDataEventArgs { Price = price, Time = time };
			// Rounded, so the ask lands on the grid (74.29 + 0.01 would be 74.30000000000001) and a limit at it fills.
			MarketData.Ask = new MarketDataEventArgs { Price = Math.Round(price + MasterInstrument.TickSize, 10), Time = time };
		}

		/// <summary>A trade at this price now: moves the market, builds the minute bar, updates every live bars request and fills the working orders it crosses.</summary>
		internal void Tick(double price)
		{
			DateTime now = Globals.Now;
			long intoMinute = now.Ticks % TimeSpan.TicksPerMinute;
			DateTime end = intoMinute == 0 ? now : now.AddTicks(TimeSpan.TicksPerMinute - intoMinute);
			List<KeyValuePair<BarsRequest, int>> updates = new List<KeyValuePair<BarsRequest, int>>();
			lock (Bars)
			{
				Quote(price, now);
				Bar bar = Bars.Count > 0 && Bars[Bars.Count - 1].Time == end ? Bars[Bars.Count - 1] : null;
				if (bar == null) Bars.Add(bar = new Bar { Time = end, Open = price, High = price, Low = price });
				bar.High = Math.Max(bar.High, price);
				bar.Low = Math.Min(bar.Low, price);
				bar.Close = price;
				bar.Volume++;
				foreach (BarsRequest request in Live) updates.Add(new KeyValuePair<BarsRequest, int>(request, request.Bars.Take(bar)));
			}
			foreach (KeyValuePair<BarsRequest, int> update in updates) update.Key.Updated(update.Value);
			Account.Cross(this);
		}
	}
}
