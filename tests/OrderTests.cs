/*
 * Places, changes, cancels and closes trades on Sim101 through the socket and checks the resulting
 * order states, positions and account values, which come from the host's simulated fills. Each
 * test uses its own contract, which keeps its positions and orders apart from those of the other
 * tests.
 */
using System.Linq;
using Xunit;

namespace TelviTor.Tests
{
	/// <summary>Jobs 6-18 through the socket, on Sim101 and the stand-in's broker. Each test trades a contract of its own.</summary>
	[Collection("world")]
	public class OrderTests
	{
		/// <summary>
		/// qty, stop and target are typed as object so that tests can send non-integer and negative
		/// values.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string, object> Place(string clientId, string side, object qty, string instrument, object stop, object target)
		{
			return World.Send("place", "account", "Sim101", "client_id", clientId, "side", side, "qty", qty, "instrument", instrument, "stop", stop, "target", target);
		}

		private static System.Collections.Generic.Dictionary<string, object> PlaceLimit(string clientId, string side, object limit, object stop, object target, double cancelAt, string instrument)
		{
			return World.Send("place_limit", "account", "Sim101", "client_id", clientId, "side", side, "qty", 1, "instrument", instrument, "limit", limit, "stop", stop, "target", target, "cancel_at", cancelAt);
		}

		/// <summary>
		/// Picks out, by name, the one order among a client_id's orders and returns its state; the
		/// prefixes E:, S:, T: and X: mark the entry, stop, target and close orders.
		/// </summary>
		private static string State(string clientId, string name)
		{
			return (string) World.Ok("find", "account", "Sim101", "client_id", clientId).Rows("orders").Single(o => (string) o["name"] == name)["state"];
		}

		[Fact]
		public void Place_fills_the_entry_with_working_exits_and_a_repeated_client_id_sends_nothing()
		{
			var placed = Place("p1", "long", 2, "ES 03-28", 4990, 5010);
			Assert.Equal("placed", placed["status"]);
			Assert.Equal(5000.25, placed.Part("entry").Number("avg_fill"));
			Assert.Equal("Working", placed.Part("stop")["state"]);
			Assert.Equal("S:p1", placed.Part("stop")["name"]);
			Assert.Equal("Working", placed.Part("target")["state"]);
			// The repeat with the same client_id is answered as a duplicate, and the count below
			// shows it added no orders: there are still just the entry, the stop and the target.
			Assert.Equal("duplicate", Place("p1", "long", 2, "ES 03-28", 4990, 5010)["status"]);
			Assert.Equal(3, World.Ok("find", "account", "Sim101", "client_id", "p1").Rows("orders").Count);
		}

		[Fact]
		public void A_stop_on_the_wrong_side_of_the_market_fails_the_exits_and_leaves_the_account_flat()
		{
			// The host's broker rejects a sell stop whenever it is at or above the bid, and the
			// reason asserted below is that refusal's text.
			var placed = Place("p2", "long", 1, "ES 06-28", 5001, 5010);
			Assert.Equal("exits_failed", placed["status"]);
			Assert.True((bool) placed["flat"]);
			Assert.Contains("sell stop", (string) placed["reason"]);
			Assert.DoesNotContain(World.Ok("positions", "account", "Sim101").Rows("positions"), p => (string) p["instrument"] == "ES 06-28");
		}

		[Fact]
		public void A_bad_side_quantity_or_price_is_refused_before_anything_is_sent()
		{
			Assert.Contains("side", (string) Place("p3", "up", 1, "ES 03-28", 4990, 5010)["error"]);
			Assert.Contains("whole number", (string) Place("p3", "long", 2.5, "ES 03-28", 4990, 5010)["error"]);
			// A quantity of 21 gets the same error as 2.5, so quantities have a ceiling below 21.
			Assert.Contains("whole number", (string) Place("p3", "long", 21, "ES 03-28", 4990, 5010)["error"]);
			Assert.Contains("positive prices", (string) Place("p3", "long", 1, "ES 03-28", -1, 5010)["error"]);
			// A stop at 18000 lies above the limit at 17900, which breaks the order a long
			// requires.
			Assert.Contains("stop < limit < target", (string) PlaceLimit("p3", "long", 17900, 18000, 18100, World.Now() + 60, "NQ 09-27")["error"]);
			Assert.Contains("cancel_at", (string) PlaceLimit("p3", "long", 17900, 17800, 18100, World.Now() + 2, "NQ 09-27")["error"]);
			// None of the refused requests left an order behind.
			Assert.Empty(World.Ok("find", "account", "Sim101", "client_id", "p3").Rows("orders"));
		}

		[Fact]
		public void A_limit_the_market_reaches_fills_and_gets_its_exits_and_a_resting_one_is_cancelled_at_cancel_at()
		{
			// The host's broker fills a buy limit at the limit price once the ask is at or below
			// it.
			Assert.Equal("filled", PlaceLimit("l1", "long", 18001, 17950, 18050, World.Now() + 60, "NQ 09-27")["status"]);
			World.WaitUntil(() => World.Ok("find", "account", "Sim101", "client_id", "l1").Rows("orders").Count == 3, 10);
			Assert.Equal("Working", State("l1", "S:l1"));
			Assert.Equal("Working", State("l1", "T:l1"));

			// This limit at 17900 answers working, so it rests until cancel_at, five seconds
			// later, cancels it.
			Assert.Equal("working", PlaceLimit("l2", "long", 17900, 17800, 18100, World.Now() + 5, "NQ 09-27")["status"]);
			Assert.Equal("Working", State("l2", "E:l2"));
			World.WaitUntil(() => State("l2", "E:l2") == "Cancelled", 15);
			Assert.Equal("Cancelled", State("l2", "E:l2"));
		}

		[Fact]
		public void Cancel_ends_one_working_order_and_cancel_all_the_rest()
		{
			string first = (string) PlaceLimit("c1", "short", 18300, 18400, 18200, World.Now() + 3600, "NQ 12-27").Part("entry")["order_id"];
			string second = (string) PlaceLimit("c2", "short", 18300, 18400, 18200, World.Now() + 3600, "NQ 12-27").Part("entry")["order_id"];
			Assert.True((bool) World.Ok("cancel", "account", "Sim101", "order_id", first)["cancelled"]);
			// An unknown order_id gives an error rather than cancelled false.
			Assert.Equal("no such order", World.Send("cancel", "account", "Sim101", "order_id", "nope")["error"]);
			var all = World.Ok("cancel_all", "account", "Sim101");
			Assert.Contains(second, ((System.Collections.ArrayList) all["cancelled"]).Cast<string>());
			Assert.Empty(all["still_working"] as System.Collections.ArrayList);
		}

		[Fact]
		public void Move_exits_moves_the_stop_in_place_and_refuses_a_widening()
		{
			string stopId = (string) Place("m1", "long", 1, "ES 09-28", 4990, 5010).Part("stop")["order_id"];
			var moved = World.Ok("move_exits", "account", "Sim101", "client_id", "m1", "stop", 4995);
			Assert.Equal("moved", moved["status"]);
			Assert.Equal(4995, moved.Part("stop").Number("stop"));
			// The order_id is unchanged because the host's Change updates a working order's stop
			// price without giving it a new id.
			Assert.Equal(stopId, moved.Part("stop")["order_id"]);
			// Moving the stop back to 4990, further from the entry, is refused.
			Assert.Contains("never widen", (string) World.Send("move_exits", "account", "Sim101", "client_id", "m1", "stop", 4990)["error"]);
		}

		[Fact]
		public void Close_trade_cancels_the_exits_and_closes_the_rest_at_market()
		{
			Place("x1", "short", 2, "ES 12-28", 5010, 4990);
			var closed = World.Ok("close_trade", "account", "Sim101", "client_id", "x1");
			Assert.Equal("closed", closed["status"]);
			// One market order closes both contracts of the short.
			Assert.Equal(2, closed["qty"]);
			Assert.Equal("Cancelled", State("x1", "S:x1"));
			Assert.Equal("Filled", State("x1", "X:x1"));
			Assert.DoesNotContain(World.Ok("positions", "account", "Sim101").Rows("positions"), p => (string) p["instrument"] == "ES 12-28");
			Assert.Equal("no trade with that client_id", World.Send("close_trade", "account", "Sim101", "client_id", "x9")["error"]);
		}

		[Fact]
		public void Flatten_leaves_no_position_and_no_working_order()
		{
			Place("f1", "long", 1, "GC 02-27", 1990, 2010);
			var flat = World.Ok("flatten", "account", "Sim101");
			Assert.True((bool) flat["flat"]);
			Assert.Empty(World.Ok("positions", "account", "Sim101").Rows("positions"));
			Assert.DoesNotContain(World.Ok("orders", "account", "Sim101").Rows("orders"), o => !(bool) o["terminal"]);
		}

		[Fact]
		public void Account_positions_orders_and_executions_follow_the_prices()
		{
			double realized = World.Ok("account", "account", "Sim101").Number("realized");
			Place("a1", "long", 1, "YM 03-27", 39990, 40020);
			World.Command("price YM 03-27 40010");
			var position = World.Ok("positions", "account", "Sim101").Rows("positions").Single(p => (string) p["instrument"] == "YM 03-27");
			// Unrealized profit uses the last price: (40010 - 40001) x 1 x a point value of 5
			// gives 45.
			Assert.Equal(40001, position.Number("avg_price"));
			Assert.Equal(45, position.Number("unrealized"));

			World.Command("price YM 03-27 40020");
			var account = World.Ok("account", "account", "Sim101");
			// The target fills at its limit of 40020, realizing (40020 - 40001) x 5 = 95. The
			// stub's Fill then cancels other orders that share the filled order's OCO id, which is
			// how the stop ends up Cancelled below.
			Assert.Equal(95, account.Number("realized") - realized, 6);
			// Cash is the stub's starting cash of 100000 plus realized profit.
			Assert.Equal(100000, account.Number("cash") - account.Number("realized"), 6);
			var orders = World.Ok("orders", "account", "Sim101").Rows("orders");
			Assert.Equal("Filled", orders.Single(o => (string) o["name"] == "T:a1")["state"]);
			Assert.Equal("Cancelled", orders.Single(o => (string) o["name"] == "S:a1")["state"]);
			var exit = World.Ok("executions", "account", "Sim101").Rows("executions").Single(e => (string) e["name"] == "T:a1");
			Assert.Equal("sell", exit["side"]);
			Assert.Equal(40020, exit.Number("price"));
		}
	}
}
