using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Compares a given token with the expected one without early exit, so its value cannot
	/// be read off the timing of a rejection.
	/// </summary>
	internal static class DalledorToken
	{
		/// <summary>True only when both strings are actually there and the same length and the same bytes.</summary>
		internal static bool Same(string given, string expected)
		{
			if (given == null || expected == null) return false;
			byte[] g = Encoding.UTF8.GetBytes(given);
			byte[] e = Encoding.UTF8.GetBytes(expected);
			// A length mismatch alone makes the result false, while the loop still runs the full
			// expected length.
			int difference = g.Length ^ e.Length;
			for (int i = 0; i < e.Length; i++)
				difference |= (i < g.Length ? g[i] : 0) ^ e[i];
			return difference == 0;
		}
	}
}
