namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// The add-on NinjaTrader creates at start and after every compile. Once active it starts the
	/// server, which stops any earlier copy itself.
	/// </summary>
	public class TelviTor : AddOnBase
	{
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults) Name = "TelviTor";
			else if (State == State.Active) TelviTorServer.StartOnce();
		}
	}
}
