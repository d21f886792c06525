using System;

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Decides whether a request to move a live trade's stop or target may happen, on this
	/// machine, right now. Keeping this a pure function is what lets the add-on refuse a move
	/// itself instead of sending a price an order would reject moments later.
	///
	/// A stop only moves toward profit, and neither price may sit at or beyond the market, because
	/// NinjaTrader will not place an order that would fill the instant it is submitted. The target
	/// is only checked for being past the market. A price off the instrument's grid is refused rather
	/// than rounded, and there is nothing to move when no tick size or current market is known.
	/// </summary>
	internal static class DalledorExitMove
	{
		/// <summary>Null when the move may proceed, otherwise the plain-English reason it may not.</summary>
		internal static string Refusal(bool isLong, double oldStop, double newStop, double oldTarget, double newTarget,
		                               double bid, double ask, double tick)
		{
			// NaN is how a caller says "leave this price alone", so NaN here is not an error.
			bool movingStop = !double.IsNaN(newStop);
			bool movingTarget = !double.IsNaN(newTarget);
			if (!movingStop && !movingTarget)                      return "refused: nothing to move";
			if (!Usable(tick))                                     return "refused: no tick size";
			if (!Usable(oldStop))                                  return "refused: the trade's stop price can't be read";
			// A bid above the ask is a crossed quote and counts as no usable market.
			if (!Usable(bid) || !Usable(ask) || bid > ask)         return "refused: no current bid and ask, so nothing is moved";

			// The tolerance absorbs floating-point error in price comparisons, e.g. a tick of 0.25
			// gives 0.00000025.
			double eps = tick * 1e-6;

			if (movingStop)
			{
				if (!Usable(newStop) || !OnGrid(newStop, tick))    return "refused: the new stop isn't a price on the tick grid";
				// A new stop equal to the old one passes; only a move away from profit is refused.
				if (isLong ? newStop < oldStop - eps : newStop > oldStop + eps)
				                                                   return "refused: a stop may only move toward profit, never widen";
				// At least one tick away from the market.
				if (isLong ? newStop > bid - tick + eps : newStop < ask + tick - eps)
				                                                   return "refused: the new stop would be at or past the market";
			}

			if (movingTarget)
			{
				// NaN is how a trade without a target is passed in. Any other old target is not
				// checked.
				if (double.IsNaN(oldTarget))                       return "refused: the trade has no target to move";
				if (!Usable(newTarget) || !OnGrid(newTarget, tick)) return "refused: the new target isn't a price on the tick grid";
				// A limit at or past the market fills the moment it is placed.
				if (isLong ? newTarget < ask + tick - eps : newTarget > bid - tick + eps)
				                                                   return "refused: the new target would be at or past the market";
			}
			return null;
		}

		private static bool Usable(double price)
		{
			// Zero and negative values count as unusable, so a zero tick is caught before any
			// division by it.
			return !double.IsNaN(price) && !double.IsInfinity(price) && price > 0;
		}

		private static bool OnGrid(double price, double tick)
		{
			// The price is measured in ticks, e.g. 100.25 / 0.25 = 401 steps is on the grid, while
			// 100.30 gives 401.2 and is refused.
			double steps = price / tick;
			return Math.Abs(steps - Math.Round(steps)) < 1e-6;
		}
	}
}
