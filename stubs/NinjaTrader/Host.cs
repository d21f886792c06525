// Stand-in for NinjaTrader 8 (the host program, not rebuilt): its start, its main thread, and the
// console commands that play the market, the connection, other accounts, strategies and a
// NinjaScript compile.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Core
{
	public static class Host
	{
		private const string Usage = "commands: price <instrument> <last> | status <ConnectionStatus> [<ErrorCode> [native text]] | account <name> <provider>"
			+ " | strategy <name> <instrument> <buy|sell> <qty> | recompile | quit";
		private static string addOnPath;
		private static bool quit;

		public static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: mono NinjaTrader.exe <add-on dll> [user data folder]");
				Environment.Exit(2);
			}
			Start(args[0], args.Length > 1 ? args[1] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Documents", "NinjaTrader 8"));
			Console.WriteLine("ready; user data in " + Globals.UserDataDir + "; " + Usage);
			Run(Console.In);
			Environment.Exit(0);
		}

		/// <summary>
		/// NinjaTrader's start: the user data folder, the connected "Simulation" connection with its
		/// account, then every AddOn of the add-on taken through SetDefaults, Configure and Active.
		/// </summary>
		public static void Start(string addOnDll, string userDataDir)
		{
			Directory.CreateDirectory(Path.Combine(userDataDir, "log"));
			Directory.CreateDirectory(Path.Combine(userDataDir, "db", "minute"));
			Globals.UserDataDir = userDataDir;
			Account.Open(Account.SimulationAccountName, Provider.Simulator, Connection.Open("Simulation", true));
			addOnPath = Path.GetFullPath(addOnDll);
			StartAddOns(Assembly.LoadFrom(addOnPath));
		}

		private static void StartAddOns(Assembly addOn)
		{
			foreach (Type type in addOn.GetTypes().Where(t => t.IsSubclassOf(typeof(AddOnBase)) && !t.IsAbstract))
			{
				AddOnBase created = (AddOnBase) Activator.CreateInstance(type);
				foreach (State state in new[] { State.SetDefaults, State.Configure, State.Active }) created.MoveTo(state);
			}
		}

		/// <summary>Pumps the main thread, running the input's commands on it one a line, until quit. End of input leaves it running.</summary>
		public static void Run(TextReader input)
		{
			new Thread(() =>
			{
				string line;
				while ((line = input.ReadLine()) != null)
				{
					string command = line;
					Globals.MainThreadDispatcher.InvokeAsync(() => Console.WriteLine(Answer(command)));
				}
			}) { IsBackground = true }.Start();
			Globals.MainThreadDispatcher.Pump(() => quit);
		}

		/// <summary>Runs one command on the main thread and returns its answer.</summary>
		public static string Command(string line)
		{
			string answer = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim(false))
			{
				Globals.MainThreadDispatcher.InvokeAsync(() => { answer = Answer(line); done.Set(); });
				done.Wait();
			}
			return answer;
		}

		private static string Answer(string line)
		{
			try { return Execute(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
			catch (Exception ex) { return "error: " + ex.Message + "; " + Usage; }
		}

		private static string Execute(string[] word)
		{
			switch (word.Length > 0 ? word[0] : string.Empty)
			{
				case "price":
				{
					Instrument instrument = Known(word, 1, word.Length - 2);
					instrument.Tick(double.Parse(word[word.Length - 1], CultureInfo.InvariantCulture));
					return instrument.FullName + ": bid " + instrument.MarketData.Bid.Price + ", ask " + instrument.MarketData.Ask.Price + ", last " + instrument.MarketData.Last.Price;
				}
				case "status":
				{
					Connection simulation = Connection.Connections.First(c => c.Options.Name == "Simulation");
					simulation.Report(Parse<ConnectionStatus>(word[1]), word.Length > 2 ? Parse<ErrorCode>(word[2]) : ErrorCode.NoError, string.Join(" ", word.Skip(3)));
					return "Simulation: " + simulation.Status;
				}
				case "account":
				{
					Provider provider = Parse<Provider>(word[2]);
					Account.Open(word[1], provider, Connection.Open(word[1], provider == Provider.Simulator));
					return "account " + word[1] + " (" + provider + ") connected";
				}
				case "strategy":
				{
					Instrument instrument = Known(word, 2, word.Length - 4);
					string side = word[word.Length - 2];
					if (side != "buy" && side != "sell") throw new ArgumentException("the side is buy or sell, not " + side);
					int quantity = int.Parse(word[word.Length - 1], CultureInfo.InvariantCulture);
					Account sim = Account.All.First(a => a.Name == Account.SimulationAccountName);
					StrategyBase strategy = new StrategyBase { Name = word[1], DisplayName = word[1], State = State.Realtime, Instrument = instrument, Position = new Position { Instrument = instrument } };
					Order entry = sim.CreateOrder(instrument, side == "buy" ? OrderAction.Buy : OrderAction.SellShort, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, quantity, 0, 0, string.Empty, "Entry", Globals.MaxDate, null);
					strategy.Orders.Add(entry);
					lock (sim.Strategies) sim.Strategies.Add(strategy);
					sim.Submit(new List<Order> { entry });
					if (entry.OrderState == OrderState.Filled) strategy.Position.Apply(side == "buy" ? quantity : -quantity, entry.AverageFillPrice);
					return "strategy " + strategy.Name + " on " + sim.Name + ": Entry " + entry.OrderState + " at " + entry.AverageFillPrice;
				}
				case "recompile":
					// A NinjaScript compile loads a new assembly each time, so its statics start afresh.
					StartAddOns(Assembly.Load(File.ReadAllBytes(addOnPath)));
					return "recompiled " + addOnPath;
				case "quit":
					quit = true;
					return "bye";
				default:
					return Usage;
			}
		}

		private static Instrument Known(string[] word, int first, int count)
		{
			string name = string.Join(" ", word, first, Math.Max(0, count));
			return Instrument.GetInstrument(name, false) ?? throw new ArgumentException("NinjaTrader doesn't know the instrument \"" + name + "\"");
		}

		private static T Parse<T>(string text)
		{
			return (T) Enum.Parse(typeof(T), text, true);
		}
	}
}
