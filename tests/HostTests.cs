using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TelviTor.Tests
{
	/// <summary>Jobs 10, 20, 21 and 22 through the socket, driven by the stand-in's console commands.</summary>
	[Collection("world")]
	public class HostTests
	{
		private static System.Collections.Generic.Dictionary<string, object> Keeper()
		{
			return World.Ok("health").Part("auto_reconnect");
		}

		[Fact]
		public void The_keeper_reads_a_lost_connection_and_plans_a_try_after_a_drop_with_an_error()
		{
			try
			{
				World.Command("status ConnectionLost");
				Assert.Equal("lost", Keeper()["phase"]);
				// The host parses this as status Disconnected, error Panic, and the native text
				// "the server went away".
				World.Command("status Disconnected Panic the server went away");
				var keeper = Keeper();
				Assert.Equal("waiting", keeper["phase"]);
				Assert.InRange(keeper.Number("next_try_in"), 1, 30);
			}
			finally
			{
				// This runs even when an assertion fails, so the shared world's Simulation
				// connection is up again for the other tests.
				World.Command("status Connected");
			}
			Assert.Equal("up", Keeper()["phase"]);
		}

		[Fact]
		public void The_accounts_file_lets_a_live_account_trade_refuses_a_sim_one_and_allows_nothing_when_unreadable()
		{
			string file = Path.Combine(World.UserData, "dalledor_accounts.json");
			World.Command("account Apex1 Broker");
			World.Command("account Apex2 Broker");
			try
			{
				File.WriteAllText(file, "{\"Apex1\":\"live\",\"Apex2\":\"sim\"}");
				World.Ok("positions", "account", "Apex1");
				Assert.Contains("simulation only", (string) World.Send("positions", "account", "Apex2")["error"]);
				// Truncated JSON makes the file unreadable, so even the live account is refused.
				File.WriteAllText(file, "{\"Apex1\":");
				Assert.False((bool) World.Send("positions", "account", "Apex1")["ok"]);
				Assert.Equal("allows nothing", World.Ok("health")["accounts_file"]);
			}
			finally
			{
				// Deleting the file lets later health checks see no accounts file again.
				File.Delete(file);
			}
		}

		[Fact]
		public void Strategies_list_a_running_strategy_and_its_orders_are_tagged_with_its_name()
		{
			// The host's strategy command fills a market Entry of 2 on Sim101 and applies that
			// fill to the strategy's own position, giving Long 2.
			World.Command("strategy Trend CL 03-27 buy 2");
			World.Send("place", "account", "Sim101", "client_id", "s1", "side", "long", "qty", 1, "instrument", "CL 03-27", "stop", 74, "target", 76);
			var strategy = World.Ok("strategies", "account", "Sim101").Rows("strategies").Single(s => (string) s["name"] == "Trend");
			Assert.Equal("Long", strategy["position"]);
			Assert.Equal(2, strategy["qty"]);
			var orders = World.Ok("orders", "account", "Sim101").Rows("orders");
			var entry = orders.Single(o => (string) o["name"] == "Entry" && (string) o["instrument"] == "CL 03-27");
			Assert.Equal("Trend", entry["strategy"]);
			Assert.False((bool) entry["dalledor"]);
			Assert.True((bool) orders.Single(o => (string) o["name"] == "E:s1")["dalledor"]);
			var fill = World.Ok("executions", "account", "Sim101").Rows("executions").Single(e => (string) e["order_id"] == (string) entry["order_id"]);
			Assert.Equal("Trend", fill["strategy"]);
		}

		[Fact]
		public void After_a_recompile_the_new_copy_answers_and_the_old_one_says_it_stopped()
		{
			World.Ok("health");
			// The count is taken before the recompile, so the check below needs exactly one new
			// stop line, whatever earlier tests logged.
			int stops = Regex.Matches(World.Log(), " stopped").Count;
			World.Command("recompile");
			World.Ok("health");
			string log = World.Log();
			Assert.Equal(stops + 1, Regex.Matches(log, " stopped").Count);
			// The new copy's last listening line must come after the old copy's stop line.
			Assert.True(log.LastIndexOf("listening on") > log.LastIndexOf(" stopped"));
		}
	}
}
