/*
 * Sends requests over the socket and checks that health reports the add-on's state, and that a bad
 * token or an account that isn't allowed gets an error instead of an answer.
 */
using Xunit;

namespace TelviTor.Tests
{
	/// <summary>Jobs 1, 19 and 20 through the socket: health, the token gate and the account gate's refusals.</summary>
	[Collection("world")]
	public class GateTests
	{
		[Fact]
		public void Health_answers_with_the_version_the_connection_and_Sim101()
		{
			var health = World.Ok("health");
			Assert.Equal(7, health["version"]);
			Assert.Contains(health.Rows("accounts"), a => (string) a["name"] == "Sim101" && (bool) a["is_simulation"]);
			Assert.Contains(health.Rows("connections"), c => (string) c["name"] == "Simulation");
			// This reads none because no accounts file exists; HostTests deletes the file it
			// writes, so this still holds after that test.
			Assert.Equal("none", health["accounts_file"]);
		}

		[Fact]
		public void A_wrong_or_missing_token_is_unauthorized()
		{
			// Dropping the first character gives a token that differs from the real one.
			Assert.Equal("unauthorized", World.Raw("{\"token\":\"" + World.Token.Substring(1) + "\",\"cmd\":\"health\"}")["error"]);
			Assert.Equal("unauthorized", World.Raw("{\"cmd\":\"health\"}")["error"]);
		}

		[Fact]
		public void An_account_outside_the_allow_list_or_an_empty_one_is_refused()
		{
			var unlisted = World.Send("positions", "account", "Sim999");
			Assert.False((bool) unlisted["ok"]);
			Assert.Contains("allow list", (string) unlisted["error"]);
			Assert.Contains("name an account", (string) World.Send("positions", "account", "")["error"]);
		}
	}
}
