using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Which accounts the user turned on for Dalledor in the accounts file, and whether one of them
	/// may trade. Without the file only the allow list counts.
	/// </summary>
	internal static class DalledorAccounts
	{
		/// <summary>The turned-on map from the parsed accounts file: account name -> "sim" or "live".</summary>
		internal static IDictionary<string, string> FromParsed(object parsed)
		{
			// Anything but a JSON object gives an empty map, which allows nothing. A blank name or a
			// value that is not a string is left out.
			Dictionary<string, string> turnedOn = new Dictionary<string, string>(StringComparer.Ordinal);
			IDictionary<string, object> file = parsed as IDictionary<string, object>;
			if (file == null) return turnedOn;
			foreach (KeyValuePair<string, object> entry in file)
				if (!string.IsNullOrWhiteSpace(entry.Key) && entry.Value is string)
					turnedOn[entry.Key] = (string) entry.Value;
			return turnedOn;
		}

		/// <summary>A blank name never; with no file (null) only the allow list, with a file only its names.</summary>
		internal static bool Listed(string name, IDictionary<string, string> turnedOn, ICollection<string> allowed)
		{
			if (string.IsNullOrWhiteSpace(name)) return false;
			return turnedOn == null ? allowed.Contains(name) : turnedOn.ContainsKey(name);
		}

		/// <summary>Null when the account may trade, otherwise the plain-English reason it may not.</summary>
		internal static string Refusal(string name, bool isSimulation, IDictionary<string, string> turnedOn, ICollection<string> allowed)
		{
			if (string.IsNullOrWhiteSpace(name)) return "refused: name an account";
			if (!Listed(name, turnedOn, allowed))
				return turnedOn == null
					? "refused: " + name + " isn't on the allow list (" + string.Join(", ", allowed) + ")"
					: "refused: " + name + " isn't turned on in the Dalledor accounts file";
			// "live" is the user's own word that this account may trade; any other value keeps it to
			// the accounts NinjaTrader marks as simulation.
			if (turnedOn != null && turnedOn[name] != "live" && !isSimulation)
				return "refused: " + name + " is turned on for simulation only, and NinjaTrader doesn't mark it as a simulation account";
			return null;
		}
	}
}
