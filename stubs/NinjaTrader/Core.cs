// Stand-in for NinjaTrader 8 (the host program, not rebuilt): the globals and the two dispatchers
// the add-on uses. No WPF: a dispatcher is a plain queue.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		public static string UserDataDir { get; set; }
		public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);
		public static readonly GeneralOptions GeneralOptions = new GeneralOptions();
		// The main thread's queue, pumped by the host; the random dispatcher runs on the thread pool.
		public static readonly Dispatcher MainThreadDispatcher = new Dispatcher(false);
		public static readonly Dispatcher RandomDispatcher = new Dispatcher(true);

		/// <summary>Now in the general options' time zone, the zone every NinjaTrader time is in.</summary>
		public static DateTime Now
		{
			get { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GeneralOptions.TimeZoneInfo); }
		}
	}

	public sealed class GeneralOptions
	{
		public TimeZoneInfo TimeZoneInfo { get { return TimeZoneInfo.Local; } }
	}

	public sealed class Dispatcher
	{
		private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		private readonly bool pooled;

		internal Dispatcher(bool pooled)
		{
			this.pooled = pooled;
		}

		public void InvokeAsync(Action action)
		{
			if (pooled) ThreadPool.QueueUserWorkItem(_ => Run(action));
			else queue.Add(action);
		}

		/// <summary>Runs the queued actions on the calling thread until stop says so.</summary>
		internal void Pump(Func<bool> stop)
		{
			while (!stop()) Run(queue.Take());
		}

		// A failing action is reported and the dispatcher goes on, as NinjaTrader's does.
		private static void Run(Action action)
		{
			try { action(); }
			catch (Exception ex) { Console.Error.WriteLine("dispatcher: " + ex); }
		}
	}
}
