/*
 * Asks the add-on for front contracts, quotes, file history and live bars, sets prices with the
 * host's price command, and checks the numbers returned.
 */
using System;
using System.Linq;
using Xunit;

namespace TelviTor.Tests
{
	/// <summary>Jobs 2-5 through the socket: front, quote, history and bars.</summary>
	[Collection("world")]
	public class MarketTests
	{
		[Fact]
		public void Front_gives_the_contract_of_the_next_expiry_and_an_unknown_root_fails()
		{
			var front = World.Ok("front", "root", "ES");
			DateTime expiry = DateTime.ParseExact((string) front["expiry"], "yyyy-MM-dd", null);
			Assert.Equal("ES " + expiry.ToString("MM-yy"), front["full_name"]);
			// Only the third Friday of March, June, September or December can fall on a Friday
			// between the 15th and the 21st of a quarter month.
			Assert.True(expiry.DayOfWeek == DayOfWeek.Friday && expiry.Day > 14 && expiry.Day <= 21 && expiry.Month % 3 == 0);
			Assert.InRange(expiry, DateTime.Today, DateTime.Today.AddMonths(3));
			Assert.Equal(0.25, front.Number("tick_size"));
			Assert.Equal(50, front.Number("point_value"));
			Assert.False((bool) World.Send("front", "root", "ZZ")["ok"]);
		}

		[Fact]
		public void Quote_gives_the_last_price_a_tick_set()
		{
			World.Command("price NQ 06-27 18123.5");
			var quote = World.Ok("quote", "instrument", "NQ 06-27");
			Assert.Equal(18123.5, quote.Number("last"));
			Assert.False((bool) World.Send("quote", "instrument", "NQ 05-27")["ok"]);
		}

		[Fact]
		public void History_returns_the_file_bars_in_the_window_and_refuses_bad_windows()
		{
			double first = (World.FileBarsUtc[0] - World.EpochStart).TotalSeconds;
			double last = (World.FileBarsUtc[2] - World.EpochStart).TotalSeconds;
			// Starting one minute past the first file bar and ending on the third leaves out the
			// first bar, so two bars remain.
			var bars = World.Ok("history", "instrument", "ES 06-27", "from_utc", first + 60, "to_utc", last).Bars();
			Assert.Equal(2, bars.Count);
			// Each bar reads time, open, high, low, close, volume; this row is the third file bar.
			Assert.Equal(new double[] { last, 5002, 5004, 5001, 5003, 12 }, bars[1]);
			// A span of 41 days is one day over the 40-day limit.
			Assert.Contains("40 days", (string) World.Send("history", "instrument", "ES 06-27", "from_utc", last - 41 * 86400, "to_utc", last)["error"]);
			Assert.Contains("must come first", (string) World.Send("history", "instrument", "ES 06-27", "from_utc", last, "to_utc", last)["error"]);
		}

		[Fact]
		public void Bars_returns_the_from_to_window_with_a_bar_a_later_tick_made()
		{
			World.Ok("bars", "instrument", "ES 09-27", "from_utc", World.Now() - 600, "to_utc", World.Now());
			World.Command("price ES 09-27 5100.25");
			// The tick made the only bar in this window, and index 4 holds its close.
			double[] made = World.Ok("bars", "instrument", "ES 09-27", "from_utc", World.Now() - 600, "to_utc", World.Now() + 600).Bars().Single();
			Assert.Equal(5100.25, made[4]);
			// A bar's time counts as inside a window that ends there, but not inside one that
			// starts there.
			Assert.Single(World.Ok("bars", "instrument", "ES 09-27", "from_utc", made[0] - 60, "to_utc", made[0]).Bars());
			Assert.Empty(World.Ok("bars", "instrument", "ES 09-27", "from_utc", made[0], "to_utc", made[0] + 60).Bars());
		}
	}
}
