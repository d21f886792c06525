using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Which of the orders the add-on submitted belong to the engine, and which strategy
	/// each of those orders came from.
	/// </summary>
	internal static class DalledorStrategyNames
	{
		// Name prefixes of the engine's own orders.
		private static readonly string[] DalledorPrefixes = new string[] { "E:", "S:", "T:", "X:" };

		/// <summary>Records the strategy each order id came from; an id already recorded keeps its first strategy.</summary>
		internal static void Add(IDictionary<string, string> table, string strategy, IEnumerable<string> orderIds)
		{
			// Blank ids are skipped. A null strategy is stored as empty, which Strategy then
			// reports as null.
			foreach (string id in orderIds)
				if (!string.IsNullOrEmpty(id) && !table.ContainsKey(id))
					table[id] = strategy ?? string.Empty;
		}

		/// <summary>The strategy an engine order belongs to, or null for a hand order, an unknown order, or a blank name.</summary>
		internal static string Strategy(string orderId, IDictionary<string, string> strategyByOrderId)
		{
			string name;
			return !string.IsNullOrEmpty(orderId) && strategyByOrderId != null && strategyByOrderId.TryGetValue(orderId, out name) && !string.IsNullOrEmpty(name) ? name : null;
		}

		internal static bool IsDalledors(string orderName, string orderId, IDictionary<string, string> strategyByOrderId)
		{
			// A name of two characters or fewer is at most a bare prefix, so it is never treated
			// as the engine's.
			if (orderName == null || orderName.Length <= 2) return false;
			// An id already in the table is reported as not matching here, even when its name
			// carries a prefix.
			if (!string.IsNullOrEmpty(orderId) && strategyByOrderId != null && strategyByOrderId.ContainsKey(orderId)) return false;
			foreach (string prefix in DalledorPrefixes)
				if (orderName.StartsWith(prefix, StringComparison.Ordinal)) return true;
			return false;
		}
	}
}
