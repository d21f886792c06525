using System.Collections;
using System.Collections.Generic;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace TelviTor.Tests
{
	/// <summary>The add-on's pure rules: exit moves, strategy names, the token and the accounts file.</summary>
	public class RuleTests
	{
		// A long with its stop at 98 and target at 103, or a short with 102 and 97; the market is
		// 100 / 100.25 on a 0.25 grid unless a case says otherwise.
		[Theory]
		[InlineData(true, 98, double.NaN, 103, double.NaN, 100, 0.25, "nothing to move")]
		[InlineData(true, 98, 99, 103, double.NaN, 100, 0, "no tick size")]
		[InlineData(true, double.NaN, 99, 103, double.NaN, 100, 0.25, "stop price can't be read")]
		[InlineData(true, 98, 99, 103, double.NaN, 100.5, 0.25, "no current bid and ask")]
		[InlineData(true, 98, 99.1, 103, double.NaN, 100, 0.25, "new stop isn't a price on the tick grid")]
		[InlineData(true, 98, 97.75, 103, double.NaN, 100, 0.25, "never widen")]
		[InlineData(false, 102, 102.25, 97, double.NaN, 100, 0.25, "never widen")]
		[InlineData(true, 98, 100, 103, double.NaN, 100, 0.25, "new stop would be at or past the market")]
		[InlineData(false, 102, 100.25, 97, double.NaN, 100, 0.25, "new stop would be at or past the market")]
		[InlineData(true, 98, double.NaN, double.NaN, 104, 100, 0.25, "no target to move")]
		[InlineData(true, 98, double.NaN, 103, 104.1, 100, 0.25, "new target isn't a price on the tick grid")]
		[InlineData(true, 98, double.NaN, 103, 100.25, 100, 0.25, "new target would be at or past the market")]
		[InlineData(false, 102, double.NaN, 97, 100, 100, 0.25, "new target would be at or past the market")]
		[InlineData(true, 98, 99.75, 103, 100.5, 100, 0.25, null)]
		[InlineData(false, 102, 100.5, 97, 99.75, 100, 0.25, null)]
		public void An_exit_move_is_refused_for_each_reason_and_passes_otherwise(bool isLong, double oldStop, double newStop, double oldTarget, double newTarget, double bid, double tick, string reason)
		{
			string refusal = DalledorExitMove.Refusal(isLong, oldStop, newStop, oldTarget, newTarget, bid, 100.25, tick);
			if (reason == null) Assert.Null(refusal);
			else Assert.Contains(reason, refusal);
		}

		[Fact]
		public void Strategy_names_keep_the_first_owner_of_an_id_and_skip_blanks()
		{
			Dictionary<string, string> table = new Dictionary<string, string>();
			DalledorStrategyNames.Add(table, "Trend", new[] { "1", "", null, "2" });
			DalledorStrategyNames.Add(table, "Other", new[] { "2", "3" });
			DalledorStrategyNames.Add(table, null, new[] { "4" });
			Assert.Equal("Trend", DalledorStrategyNames.Strategy("2", table));
			Assert.Equal("Other", DalledorStrategyNames.Strategy("3", table));
			Assert.Null(DalledorStrategyNames.Strategy("4", table));
			Assert.Null(DalledorStrategyNames.Strategy("9", table));
			Assert.Null(DalledorStrategyNames.Strategy("1", null));
			Assert.Equal(4, table.Count);
		}

		[Fact]
		public void Only_prefixed_names_that_no_strategy_holds_are_Dalledors()
		{
			Dictionary<string, string> table = new Dictionary<string, string> { { "1", "Trend" } };
			Assert.True(DalledorStrategyNames.IsDalledors("E:abc", "7", table));
			Assert.True(DalledorStrategyNames.IsDalledors("X:abc", "7", null));
			Assert.False(DalledorStrategyNames.IsDalledors("E:", "7", table));
			Assert.False(DalledorStrategyNames.IsDalledors("S:abc", "1", table));
			Assert.False(DalledorStrategyNames.IsDalledors("Entry", "8", table));
			Assert.False(DalledorStrategyNames.IsDalledors(null, "8", table));
		}

		[Fact]
		public void The_token_matches_only_the_same_bytes()
		{
			Assert.True(DalledorToken.Same("abc123", "abc123"));
			Assert.False(DalledorToken.Same("abc124", "abc123"));
			Assert.False(DalledorToken.Same("abc12", "abc123"));
			Assert.False(DalledorToken.Same("abc1234", "abc123"));
			Assert.False(DalledorToken.Same(null, "abc123"));
			Assert.False(DalledorToken.Same("abc123", null));
		}

		[Fact]
		public void The_accounts_file_keeps_named_string_entries_and_anything_else_allows_nothing()
		{
			IDictionary<string, string> turnedOn = DalledorAccounts.FromParsed(new Dictionary<string, object> { { "Apex1", "live" }, { " ", "sim" }, { "Apex2", 5 }, { "Sim101", "sim" } });
			Assert.Equal(new Dictionary<string, string> { { "Apex1", "live" }, { "Sim101", "sim" } }, turnedOn);
			Assert.Empty(DalledorAccounts.FromParsed(new ArrayList { "Apex1" }));
			Assert.Empty(DalledorAccounts.FromParsed("Apex1"));
			Assert.Empty(DalledorAccounts.FromParsed(null));
		}

		[Fact]
		public void An_account_is_listed_by_the_allow_list_without_a_file_and_by_the_file_with_one()
		{
			HashSet<string> allowed = new HashSet<string> { "Sim101", "DEMO1234567" };
			Dictionary<string, string> file = new Dictionary<string, string> { { "Apex1", "live" } };
			Assert.True(DalledorAccounts.Listed("Sim101", null, allowed));
			Assert.False(DalledorAccounts.Listed("Apex1", null, allowed));
			Assert.True(DalledorAccounts.Listed("Apex1", file, allowed));
			Assert.False(DalledorAccounts.Listed("Sim101", file, allowed));
			Assert.False(DalledorAccounts.Listed(" ", null, allowed));
		}

		[Fact]
		public void An_account_is_refused_unless_listed_and_live_or_marked_simulation()
		{
			HashSet<string> allowed = new HashSet<string> { "Sim101", "DEMO1234567" };
			Dictionary<string, string> file = new Dictionary<string, string> { { "Apex1", "live" }, { "Apex2", "sim" } };
			Assert.Contains("name an account", DalledorAccounts.Refusal("", true, null, allowed));
			Assert.Contains("allow list (Sim101, DEMO1234567)", DalledorAccounts.Refusal("Apex1", false, null, allowed));
			Assert.Contains("accounts file", DalledorAccounts.Refusal("Sim101", true, file, allowed));
			Assert.Contains("simulation only", DalledorAccounts.Refusal("Apex2", false, file, allowed));
			Assert.Null(DalledorAccounts.Refusal("Apex2", true, file, allowed));
			Assert.Null(DalledorAccounts.Refusal("Apex1", false, file, allowed));
			Assert.Null(DalledorAccounts.Refusal("Sim101", true, null, allowed));
		}
	}
}
