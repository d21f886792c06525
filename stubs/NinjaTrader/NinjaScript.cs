// Stand-in for NinjaTrader 8 (the host program, not rebuilt): the NinjaScript base types the add-on
// and the host's commands use.
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, Active, Realtime }

	/// <summary>NinjaTrader creates every subclass and calls OnStateChange as State moves on.</summary>
	public abstract class AddOnBase
	{
		public string Name { get; set; }
		public State State { get; private set; }

		protected virtual void OnStateChange() { }

		internal void MoveTo(State state)
		{
			State = state;
			OnStateChange();
		}
	}

	/// <summary>A running strategy, as the host's strategy command starts one.</summary>
	public class StrategyBase
	{
		public string Name { get; internal set; }
		public string DisplayName { get; internal set; }
		public State State { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public Position Position { get; internal set; }
		public readonly List<Order> Orders = new List<Order>();
	}
}

// The add-on's usings name these namespaces; it calls nothing in them.
namespace NinjaTrader.Gui
{
	public class NTWindow { }
}

namespace NinjaTrader.Gui.Chart
{
	public class ChartControl { }
}
