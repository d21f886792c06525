/*
 * Runs a loopback TCP server inside NinjaTrader that reads one JSON request per connection and
 * writes back one JSON reply, and every request must carry the token kept in the user data folder.
 * StartOnce stops any earlier copy through an action stored in the AppDomain, builds the single
 * instance, and starts the accept thread and the connection keeper. Handle sends market data
 * commands (health, front, history, bars, quote) straight to their methods, while account and
 * order commands first pass AllowedAccount. Bar series are cached per instrument and dropped when
 * the connection comes back. Limit entries wait in pendingLimits until a 250 ms timer attaches
 * their exits, and a one-second keeper timer plus the connection status event drive a
 * ReconnectPolicy.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using System.Web.Script.Serialization;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	// One copy serves this machine's Dalledor app over a loopback socket on port 36985. A recompiled copy
	// stops the previous one through the handover action stored in the AppDomain.
	internal sealed class TelviTorServer
	{
		/// <summary>
		/// Bound on the loopback address only; AcceptLoop retries once a second until the port can
		/// be taken.
		/// </summary>
		private const int Port = 36985;
		// Days of minute bars a new series is seeded with.
		private const int BarsDays = 15;
		// History answers are bounded separately.
		private const int HistoryMaxDays = 40;
		/// <summary>
		/// History blocks its request's worker thread up to this long (150 seconds) before replying
		/// with a failure.
		/// </summary>
		private const int HistoryWaitMilliseconds = 150000;
		// A series silent for this long is reopened on the next request.
		private const double StaleSeconds = 150;
		/// <summary>
		/// Place and PlaceLimit accept only whole-number quantities from 1 to this value.
		/// </summary>
		private const int MaxQuantity = 20;
		/// <summary>
		/// Checked by Place, PlaceLimit, CloseTrade and MoveExits; Find and Cancel take their ids
		/// without a length check.
		/// </summary>
		private const int MaxClientIdLength = 40;
		/// <summary>
		/// AppDomain data slot that holds the running copy's Stop action, so the next copy loaded
		/// into the same AppDomain can stop it.
		/// </summary>
		private const string HandoverKey = "TelviTor.Stop";

		/// <summary>
		/// The single running instance; StartOnce returns early once it is set.
		/// </summary>
		private static TelviTorServer current;
		/// <summary>
		/// Created by the first PlaceLimit under limitGate and ticking every 250 ms from then on;
		/// only Stop disposes it.
		/// </summary>
		private System.Threading.Timer limitTimer;
		/// <summary>
		/// Read or created once in the constructor; Handle compares it with every request's token.
		/// </summary>
		private readonly string token;
		private readonly string logPath;
		/// <summary>
		/// Stays null until AcceptLoop binds; Stop stopping it makes a blocked AcceptTcpClient
		/// throw, which ends the loop because running is already false.
		/// </summary>
		private TcpListener listener;

		// The connection keeper reconnects the one watched connection when it drops, unless the kill
		// switch file exists in the user data folder.
		private const string WatchedConnection = "Simulation";
		/// <summary>
		/// Checked on every keeper tick, so creating or deleting the file takes effect within about
		/// a second without a restart.
		/// </summary>
		private const string KillSwitchFile = "dalledor_no_auto_reconnect";
		/// <summary>
		/// First tick 2 seconds after start, then one a second.
		/// </summary>
		private System.Threading.Timer keeperTimer;
		/// <summary>
		/// Kept so Stop can unsubscribe the same delegate instance that StartKeeper subscribed.
		/// </summary>
		private EventHandler<ConnectionStatusEventArgs> statusHandler;
		/// <summary>
		/// Last settings seen for the watched connection, written by both the status event and the
		/// keeper tick under keeperGate; KeeperConnect reconnects with them.
		/// </summary>
		private ConnectOptions savedOptions;
		private Connection savedConnection;
		/// <summary>
		/// 0 or 1, swapped with Interlocked.Exchange so a timer tick that arrives while the
		/// previous one is still running returns at once.
		/// </summary>
		private int keeping = 0;
		/// <summary>
		/// Same one-at-a-time flag for WatchLimits.
		/// </summary>
		private int watchingLimits;

		/// <summary>
		/// Locking Gate makes concurrent callers create only one instance. The earlier copy is
		/// stopped before this copy is constructed, so its port and timers are being released;
		/// AcceptLoop still retries because that release can lag.
		/// </summary>
		internal static void StartOnce()
		{
			lock (Gate)
			{
				if (current != null) return;

				// A plain Action is stored in the AppDomain, so a copy compiled into a different
				// assembly can still invoke it.
				Action earlier = AppDomain.CurrentDomain.GetData(HandoverKey) as Action;
				if (earlier != null)
				{
					// A failure inside the old copy's Stop is swallowed so this copy still starts.
					try { earlier(); }
					catch (Exception) { }
				}

				current = new TelviTorServer();
				// The handover is stored before the accept thread starts, so the copy loaded next
				// can stop this one even while it is still waiting for the port.
				AppDomain.CurrentDomain.SetData(HandoverKey, (Action) current.Stop);
				// A background thread, so it does not keep the process alive on exit.
				new Thread(current.AcceptLoop) { IsBackground = true, Name = "TelviTor" }.Start();
				current.StartKeeper();
			}
		}

		/// <summary>
		/// The length limit is raised so large bar lists serialize; this one serializer is used by
		/// every request thread.
		/// </summary>
		private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
		/// <summary>
		/// Keyed by Instrument.FullName and locked on itself; Health and SeriesFor take a series'
		/// Sync lock only while already holding this one.
		/// </summary>
		private readonly Dictionary<string, Series> seriesByName = new Dictionary<string, Series>(StringComparer.Ordinal);
		/// <summary>
		/// Serializes Place, PlaceLimit, CloseTrade and MoveExits across all accounts, so the
		/// duplicate check and the submits for a client id can't interleave with another request.
		/// </summary>
		private readonly object placeGate = new object();
		/// <summary>
		/// Guards pendingLimits and the lazy creation of limitTimer.
		/// </summary>
		private readonly object limitGate = new object();
		/// <summary>
		/// Keyed by client id; WatchLimits removes each entry once the entry order reaches a final
		/// state.
		/// </summary>
		private readonly Dictionary<string, PendingLimit> pendingLimits = new Dictionary<string, PendingLimit>(StringComparer.Ordinal);
		/// <summary>
		/// Volatile so the accept, keeper and timer threads see the false written by Stop.
		/// </summary>
		private volatile bool running = true;
		/// <summary>
		/// Every call into the policy is made while holding keeperGate.
		/// </summary>
		private readonly ReconnectPolicy keeper = new ReconnectPolicy();
		private readonly object keeperGate = new object();
		/// <summary>
		/// Together with the time below, lets KeeperProblem drop a repeat of the same message.
		/// </summary>
		private string lastKeeperProblem = string.Empty;
		private DateTime lastKeeperProblemUtc = DateTime.MinValue;

		/// <summary>
		/// Both paths sit in NinjaTrader's user data folder; LoadToken may write a new token file,
		/// and its file errors escape the constructor and therefore StartOnce.
		/// </summary>
		private TelviTorServer()
		{
			logPath = Path.Combine(Globals.UserDataDir, "log", "telvitor.log");
			token = LoadToken(Path.Combine(Globals.UserDataDir, "telvitor.token"));
		}

		/// <summary>
		/// A stored token of at least 32 characters after trimming is kept. Otherwise a new one is
		/// written: two GUIDs in "N" format of 32 hex digits each, so 64 characters.
		/// </summary>
		private static string LoadToken(string path)
		{
			if (File.Exists(path))
			{
				string existing = File.ReadAllText(path).Trim();
				if (existing.Length >= 32) return existing;
			}
			string fresh = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
			File.WriteAllText(path, fresh);
			return fresh;
		}

		/// <summary>
		/// Sets running to false first so AcceptLoop breaks out instead of retrying after the
		/// listener stops. Each later step has its own try so one failure does not skip the rest.
		/// </summary>
		private void Stop()
		{
			running = false;
			try { if (listener != null) listener.Stop(); }
			catch (Exception) { }
			// The limit watch stops with the listener and its pending limits are dropped.
			try { if (limitTimer != null) limitTimer.Dispose(); }
			catch (Exception) { }
			// A replaced server must not keep watching this machine's connections.
			try { if (statusHandler != null) Connection.ConnectionStatusUpdate -= statusHandler; }
			catch (Exception) { }
			try { if (keeperTimer != null) keeperTimer.Dispose(); }
			catch (Exception) { }
			// Pending entries are only forgotten here; their working orders stay at the broker.
			lock (limitGate)
			{
				if (pendingLimits.Count > 0) Note("stopping with " + pendingLimits.Count + " limit entries still watched; the app's checks take over");
				pendingLimits.Clear();
			}
			// Disposing each series' BarsRequest ends its live updates before the cache is
			// emptied.
			lock (seriesByName)
			{
				foreach (Series series in seriesByName.Values) Dispose(series);
				seriesByName.Clear();
			}
			Note("stopped");
		}

		/// <summary>
		/// Appends one line with a local-time stamp; any write error is swallowed and that line is
		/// lost, so logging never fails a request.
		/// </summary>
		private void Note(string text)
		{
			try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Invariant) + " " + text + Environment.NewLine); }
			catch (Exception) { }
		}

		/// <summary>
		/// Runs on the background thread until Stop; first binds the port, then hands each accepted
		/// client to the thread pool.
		/// </summary>
		private void AcceptLoop()
		{
			int attempts = 0;
			// Waits until the port is free, e.g. while a replaced copy is still letting go of it.
			while (running && listener == null)
			{
				try
				{
					TcpListener candidate = new TcpListener(IPAddress.Loopback, Port);
					candidate.Start();
					listener = candidate;
				}
				catch (SocketException ex)
				{
					// Only the first failed bind is logged, not one line per second of waiting.
					if (attempts == 0) Note("waiting for port " + Port + ": " + ex.Message);
					Thread.Sleep(1000);
				}
				attempts++;
			}
			Note("listening on 127.0.0.1:" + Port);

			while (running)
			{
				TcpClient client;
				// Blocks until a client connects. After Stop the exception ends the loop; any
				// other accept error pauses 200 ms and tries again.
				try { client = listener.AcceptTcpClient(); }
				catch (Exception) { if (!running) break; Thread.Sleep(200); continue; }
				// The client variable is declared inside the loop, so each work item closes over
				// its own connection.
				ThreadPool.QueueUserWorkItem(_ => Serve(client));
			}
		}

		/// <summary>
		/// One UTF-8 line in, one line out, then the using block closes the connection. Errors
		/// while handling become an ok false reply; errors on the socket itself are only logged.
		/// </summary>
		private void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					// Socket reads and writes give up after 20 seconds; the time spent inside
					// Handle is not bounded by these.
					client.ReceiveTimeout = 20000;
					client.SendTimeout = 20000;
					NetworkStream stream = client.GetStream();
					// UTF8Encoding(false) writes no byte order mark, and the writer ends its line
					// with a bare "\n".
					StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
					StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };

					string line = reader.ReadLine();
					// A client that closes before sending a line gets no reply.
					if (line == null) return;
					Dictionary<string, object> answer;
					// A JSON null deserializes to a null dictionary, which Handle answers as
					// unauthorized.
					try { answer = Handle(json.Deserialize<Dictionary<string, object>>(line)); }
					catch (Exception ex) { Note("request failed: " + ex.GetType().Name + ": " + ex.Message); answer = Fail(ex.GetType().Name + ": " + ex.Message); }
					writer.WriteLine(json.Serialize(answer));
					writer.Flush();
				}
				catch (Exception ex)
				{
					Note("connection failed: " + ex.GetType().Name);
				}
			}
		}

		// ───── Auto-reconnect (the connection keeper) ─────

		private void StartKeeper()
		{
			// A failure here is logged and leaves the server running without a keeper.
			try
			{
				// The delegate is stored before subscribing so Stop can remove exactly this
				// handler.
				statusHandler = OnConnectionStatus;
				Connection.ConnectionStatusUpdate += statusHandler;
				keeperTimer = new System.Threading.Timer(_ => KeeperTick(), null, 2000, 1000);
				Note("auto-reconnect: watching the \"" + WatchedConnection + "\" connection"
					+ (KeeperEnabled() ? string.Empty : " (switched off by the kill switch file)"));
			}
			catch (Exception ex)
			{
				Note("auto-reconnect could not start: " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Null options are never watched, and the name must match exactly, including case.
		/// </summary>
		private static bool IsWatched(ConnectOptions options)
		{
			return options != null && string.Equals(options.Name, WatchedConnection, StringComparison.Ordinal);
		}

		/// <summary>
		/// A file check on each call, so the kill switch needs no restart.
		/// </summary>
		private static bool KeeperEnabled()
		{
			return !File.Exists(Path.Combine(Globals.UserDataDir, KillSwitchFile));
		}

		/// <summary>
		/// Maps platform statuses to the policy's states; anything outside the four named cases,
		/// such as Disconnected, becomes Disconnected.
		/// </summary>
		private static LinkState LinkStateOf(ConnectionStatus status)
		{
			switch (status)
			{
				case ConnectionStatus.Connected: return LinkState.Connected;
				case ConnectionStatus.Connecting: return LinkState.Connecting;
				case ConnectionStatus.ConnectionLost: return LinkState.Lost;
				case ConnectionStatus.Disconnecting: return LinkState.Disconnecting;
				default: return LinkState.Disconnected;
			}
		}

		/// <summary>
		/// Logon failures and expired logins are split by their native error text: text the policy
		/// reads as a network failure becomes Network, anything else Login. Codes not listed become
		/// Other.
		/// </summary>
		private static LinkError LinkErrorOf(ErrorCode code, string nativeError)
		{
			switch (code)
			{
				case ErrorCode.NoError:
					return LinkError.None;
				case ErrorCode.Panic:
					return LinkError.Panic;
				case ErrorCode.LogOnFailed:
				case ErrorCode.LoginExpired:
					return ReconnectPolicy.LooksLikeNetworkFailure(nativeError) ? LinkError.Network : LinkError.Login;
				case ErrorCode.UserAbort:
					return LinkError.Abort;
				default:
					return LinkError.Other;
			}
		}

		/// <summary>
		/// Events for other connections are ignored. Under keeperGate the event's connection and
		/// options are saved and fed to the policy, and the Changes counter read before and after
		/// tells whether the policy moved to a new phase, which is added to the log line.
		/// </summary>
		private void OnConnectionStatus(object sender, ConnectionStatusEventArgs change)
		{
			try
			{
				Connection connection = change.Connection;
				ConnectOptions options = connection != null ? connection.Options : null;
				bool restored = false;
				if (IsWatched(options))
				{
					string transition;
					lock (keeperGate)
					{
						savedConnection = connection;
						savedOptions = options;
						int before = keeper.Changes;
						KeeperPhase phaseBefore = keeper.Phase;
						keeper.Observe(DateTime.UtcNow, LinkStateOf(change.Status), LinkErrorOf(change.Error, change.NativeError));
						// Only the step into Up from a phase other than Up, Connecting or Lost counts as
						// the connection having been restored.
						restored = keeper.Phase == KeeperPhase.Up
							&& phaseBefore != KeeperPhase.Up && phaseBefore != KeeperPhase.Connecting && phaseBefore != KeeperPhase.Lost;
						transition = keeper.Changes != before ? " -> " + keeper.Phase + ": " + keeper.LastResult : string.Empty;
					}
					// Called after keeperGate is released, so the keeper lock is never held while
					// seriesByName is taken.
					if (restored) ForgetSeries("the connection was restored");
					// Every status change and every error is logged, also when the keeper's phase stays.
					if (change.Status != change.PreviousStatus || change.Error != ErrorCode.NoError)
					{
						Note("connection " + WatchedConnection + ": " + change.PreviousStatus + " -> " + change.Status
							+ ", price feed " + change.PriceStatus
							+ (change.Error != ErrorCode.NoError ? ", error " + change.Error + " (" + change.NativeError + ")" : string.Empty)
							+ transition);
					}
					else if (transition.Length > 0)
					{
						// A phase change with no status change and no error gets this shorter
						// line.
						Note("auto-reconnect" + transition);
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are caught here so none leaves the event handler.
				Note("connection event failed: " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		// Bar series opened before a reconnect are dropped and rebuilt fresh the next time each
		// instrument is asked for.
		private void ForgetSeries(string why)
		{
			// The next SeriesFor for each instrument then opens a new series through Open.
			lock (seriesByName)
			{
				if (seriesByName.Count == 0) return;
				Note("dropping " + seriesByName.Count + " bar series: " + why);
				foreach (Series series in seriesByName.Values) Dispose(series);
				seriesByName.Clear();
			}
		}

		// Reads the current connection and asks the policy whether anything is due.
		private void KeeperTick()
		{
			// A tick already queued when Stop disposes the timer can still run, so it checks
			// running first.
			if (!running) return;
			if (Interlocked.Exchange(ref keeping, 1) == 1) return;   // never two ticks at once
			try
			{
				DateTime now = DateTime.UtcNow;
				// The first connection in a snapshot of the list whose options carry the watched
				// name; no such connection is read as Disconnected below.
				Connection connection = Copy(Connection.Connections).FirstOrDefault(c => c != null && IsWatched(c.Options));
				ConnectOptions options = connection != null ? connection.Options : null;
				LinkState link = connection != null ? LinkStateOf(connection.Status) : LinkState.Disconnected;
				// The kill switch file is checked before keeperGate is taken, so file access never
				// holds the lock.
				bool enabled = KeeperEnabled();
				KeeperAction action;
				string transition;
				lock (keeperGate)
				{
					// Saved settings are only overwritten by a found connection, so they survive
					// the connection leaving the list.
					if (connection != null) { savedConnection = connection; savedOptions = options; }
					int before = keeper.Changes;
					// Poll records the state read from the connection, then Next returns what is
					// due now, given whether the kill switch allows acting.
					keeper.Poll(now, link);
					action = keeper.Next(now, enabled);
					transition = keeper.Changes != before ? " -> " + keeper.Phase + ": " + keeper.LastResult : string.Empty;
				}
				if (transition.Length > 0) Note("auto-reconnect" + transition);
				// The chosen action runs after keeperGate is released; both actions only queue
				// work on the main thread.
				if (action == KeeperAction.Connect) KeeperConnect(now);
				else if (action == KeeperAction.Disconnect) KeeperLetGo(now, connection);
			}
			catch (Exception ex)
			{
				// Goes through KeeperProblem so a failure that repeats every second is not logged
				// every second.
				KeeperProblem("auto-reconnect check failed: " + ex.GetType().Name + ": " + ex.Message);
			}
			finally
			{
				// Cleared in finally so an exception can't leave later ticks skipping forever.
				Interlocked.Exchange(ref keeping, 0);
			}
		}

		// The keeper ticks once a second, so a repeat of the same message is written at most once a minute.
		private void KeeperProblem(string text)
		{
			// Example: a message logged at 0 s is skipped at 30 s and logged again at 61 s; a
			// different message is logged at once and restarts the clock.
			DateTime now = DateTime.UtcNow;
			if (text == lastKeeperProblem && (now - lastKeeperProblemUtc).TotalSeconds < 60) return;
			lastKeeperProblem = text;
			lastKeeperProblemUtc = now;
			Note(text);
		}

		/// <summary>
		/// Uses the saved settings first, and otherwise the connection of the first allowed account
		/// whose connection is the watched one. With neither, the policy is told to give up with
		/// the reason logged.
		/// </summary>
		private void KeeperConnect(DateTime now)
		{
			ConnectOptions options;
			lock (keeperGate) { options = savedOptions; }
			if (options == null)
			{
				// No settings seen yet, so the watched connection is looked up through an allowed account.
				foreach (Account account in Copy(Account.All))
				{
					// Only accounts named in AllowedAccounts are looked at here.
					Connection owner = AllowedAccounts.Contains(account.Name) ? account.Connection : null;
					if (owner != null && IsWatched(owner.Options)) { options = owner.Options; break; }
				}
			}
			if (!IsWatched(options))
			{
				string why = "no saved settings for the " + WatchedConnection + " connection; connect it by hand once";
				lock (keeperGate) { keeper.GiveUp(now, why); }
				Note("auto-reconnect: " + why);
				return;
			}
			int tries;
			// The attempt is recorded and the try count read under the same lock, so the logged
			// number matches the policy.
			lock (keeperGate) { keeper.Did(KeeperAction.Connect, now); tries = keeper.Tries; }
			Note("auto-reconnect: connecting \"" + WatchedConnection + "\" (try " + tries + ")");
			// Connect() runs on NinjaTrader's main thread.
			try
			{
				// InvokeAsync returns at once; the outcome of Connect arrives later through
				// OnConnectionStatus, and only an exception is reported back to the policy as a
				// failure.
				Globals.MainThreadDispatcher.InvokeAsync(() =>
				{
					try
					{
						Connection made = Connection.Connect(options);
						Note("auto-reconnect: Connect returned " + (made != null ? "a connection" : "nothing"));
					}
					catch (Exception ex)
					{
						Note("auto-reconnect: Connect threw " + ex.GetType().Name + ": " + ex.Message);
						lock (keeperGate) { keeper.Failed(DateTime.UtcNow, LinkError.Other); }
					}
				});
			}
			catch (Exception ex)
			{
				Note("auto-reconnect: could not reach NinjaTrader's main thread: " + ex.GetType().Name + ": " + ex.Message);
				// A main thread that can't be reached counts as a failed attempt as well.
				lock (keeperGate) { keeper.Failed(DateTime.UtcNow, LinkError.Other); }
			}
		}

		/// <summary>
		/// The disconnect is recorded before acting, so the policy counts it even if it never
		/// arrives.
		/// </summary>
		private void KeeperLetGo(DateTime now, Connection live)
		{
			lock (keeperGate) { keeper.Did(KeeperAction.Disconnect, now); }
			if (live == null)
			{
				// Nothing to close - count the wait from now instead of asking again next second.
				lock (keeperGate) { keeper.Observe(now, LinkState.Disconnected, LinkError.None); }
				// The Observe call above reports the connection as down from this moment, so the
				// policy's wait runs from now.
				Note("auto-reconnect: nothing to disconnect; counting it as down");
				return;
			}
			Note("auto-reconnect: disconnecting the \"" + WatchedConnection + "\" connection that has not recovered");
			try
			{
				// Disconnect runs later on the main thread; its result comes back through the
				// status event.
				Globals.MainThreadDispatcher.InvokeAsync(() =>
				{
					try { live.Disconnect(); }
					catch (Exception ex) { Note("auto-reconnect: Disconnect threw " + ex.GetType().Name + ": " + ex.Message); }
				});
			}
			catch (Exception ex)
			{
				Note("auto-reconnect: could not reach NinjaTrader's main thread: " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		// Served with the rest of health. Read-only.
		private Dictionary<string, object> AutoReconnectInfo()
		{
			// The kill switch is read before keeperGate is taken; the policy's own description is
			// then extended with four fields.
			bool enabled = KeeperEnabled();
			lock (keeperGate)
			{
				Dictionary<string, object> info = keeper.Describe(DateTime.UtcNow);
				info["enabled"] = enabled;
				info["watching"] = WatchedConnection;
				// Reflects only settings the keeper has already saved, not the account lookup
				// KeeperConnect can fall back to.
				info["has_connection_settings"] = savedOptions != null;
				info["kill_switch_file"] = KillSwitchFile;
				return info;
			}
		}

		// ───── Commands ─────

		private static Dictionary<string, object> Fail(string error)
		{
			// Every failure reply has ok set to false and an error text.
			return new Dictionary<string, object> { { "ok", false }, { "error", error } };
		}

		private static Dictionary<string, object> Ok(Dictionary<string, object> values)
		{
			// Marks and returns the same dictionary it was given, so callers such as Place's
			// duplicate path can still add keys to it.
			values["ok"] = true;
			return values;
		}

		private static string Text(Dictionary<string, object> request, string key)
		{
			object value;
			// A missing key or JSON null reads as an empty string; other values go through the
			// invariant culture, so 12.5 becomes "12.5".
			if (!request.TryGetValue(key, out value) || value == null) return string.Empty;
			return Convert.ToString(value, Invariant);
		}

		private static double Number(Dictionary<string, object> request, string key)
		{
			object value;
			// A missing, null or unconvertible value reads as NaN, which every caller tests for; a
			// string such as "3" converts to 3.
			if (!request.TryGetValue(key, out value) || value == null) return double.NaN;
			try { return Convert.ToDouble(value, Invariant); }
			catch (Exception) { return double.NaN; }
		}

		private static bool Usable(double price)
		{
			// Rejects NaN, either infinity, zero and negative numbers.
			return !double.IsNaN(price) && !double.IsInfinity(price) && price > 0;
		}

		private static double Epoch(DateTime moment)
		{
			// Platform times are taken as wall-clock times in NinjaTrader's general time zone
			// setting. The kind is reset to Unspecified because ConvertTimeToUtc refuses a Local
			// or Utc time paired with a different zone. Example: in a zone at UTC-5, 09:30:00
			// becomes 14:30:00 UTC, and Floor drops any fraction of a second.
			return Math.Floor(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(moment, DateTimeKind.Unspecified), Globals.GeneralOptions.TimeZoneInfo).Subtract(EpochStart).TotalSeconds);
		}

		private static double NowEpoch()
		{
			// Whole seconds since the Unix epoch, the unit all replies use.
			return Math.Floor(DateTime.UtcNow.Subtract(EpochStart).TotalSeconds);
		}

		private static List<T> Copy<T>(ICollection<T> items)
		{
			// Takes a snapshot while locked on the collection object itself; callers then iterate
			// the list without holding that lock.
			lock (items) { return items.ToList(); }
		}

		private static bool IsTerminal(OrderState state)
		{
			// Unknown counts as final, so waits end on it and Working leaves such orders out.
			return state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected || state == OrderState.Unknown;
		}

		// States in which the order has been acknowledged and is working or done.
		private static bool IsAcknowledged(OrderState state)
		{
			// Filled is included, so an exit that fills immediately still passes the
			// acknowledgment checks in Place and AttachExits.
			return state == OrderState.Accepted || state == OrderState.TriggerPending || state == OrderState.Working || state == OrderState.ChangeSubmitted
				|| state == OrderState.PartFilled || state == OrderState.Filled;
		}

		/// <summary>
		/// Three outcomes: null when the accounts file is absent, the parsed map, or an empty map
		/// when reading or parsing throws. Health reports these as "none", "read" and "allows
		/// nothing".
		/// </summary>
		private IDictionary<string, string> TurnedOn()
		{
			string file = Path.Combine(Globals.UserDataDir, "dalledor_accounts.json");
			if (!File.Exists(file)) return null;
			try { return DalledorAccounts.FromParsed(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file))); }
			catch (Exception ex)
			{
				Note("the Dalledor accounts file can't be read, so no account is allowed: " + ex.GetType().Name);
				return new Dictionary<string, string>(StringComparer.Ordinal);
			}
		}

		/// <summary>
		/// Checks in order: the name is allowed, NinjaTrader has the account, its connection is
		/// Connected, then the simulation rules. Each refusal sets problem and returns null.
		/// </summary>
		private Account AllowedAccount(Dictionary<string, object> request, out string problem)
		{
			// Requests without an account key check an empty name.
			string name = Text(request, "account");
			problem = null;
			// A missing accounts file allows only the simulation accounts; an unreadable one allows nothing.
			IDictionary<string, string> turnedOn = TurnedOn();
			if (!DalledorAccounts.Listed(name, turnedOn, AllowedAccounts))
			{
				problem = DalledorAccounts.Refusal(name, false, turnedOn, AllowedAccounts);
				Note("refused an account outside the allow list");
				return null;
			}
			// Exact, case-sensitive name match against a snapshot of all accounts.
			Account account = Copy(Account.All).FirstOrDefault(a => a.Name == name);
			if (account == null) { problem = "NinjaTrader has no account " + name; return null; }
			Connection connection = account.Connection;
			// An account whose connection is missing or not fully connected is refused before any
			// order can be sent.
			if (connection == null || connection.Status != ConnectionStatus.Connected)
			{
				problem = name + " isn't connected";
				return null;
			}
			if (turnedOn == null)
			{
				// No file: only an account NinjaTrader marks as simulation is allowed.
				if (!IsSimulationAccount(account))
				{
					problem = "refused: NinjaTrader doesn't mark that account as a simulation account";
					Note("refused an account NinjaTrader doesn't mark as simulation");
					return null;
				}
				return account;
			}
			// Refusal gets the account's simulation flag; a null result means the account may be
			// used.
			string refusal = DalledorAccounts.Refusal(name, IsSimulationAccount(account), turnedOn, AllowedAccounts);
			if (refusal != null)
			{
				problem = refusal;
				Note("refused an account: " + refusal);
				return null;
			}
			return account;
		}

		// The simulation account by name, the simulator provider, or the known demo account id.
		private static bool IsSimulationAccount(Account account)
		{
			// Any one of the three tests is enough.
			return string.Equals(account.Name, Account.SimulationAccountName, StringComparison.Ordinal)
				|| account.Provider == Provider.Simulator
				|| string.Equals(account.Name, "DEMO1234567", StringComparison.Ordinal);
		}

		/// <summary>
		/// The token is checked before anything else on every request. Data commands need only the
		/// token; all others also need an allowed account, so an unknown command sent without a
		/// valid account gets the account refusal rather than "unknown command".
		/// </summary>
		private Dictionary<string, object> Handle(Dictionary<string, object> request)
		{
			if (request == null || !DalledorToken.Same(Text(request, "token"), token)) return Fail("unauthorized");

			string cmd = Text(request, "cmd");
			if (cmd == "health") return Health();
			if (cmd == "front") return Front(Text(request, "root"));
			if (cmd == "history") return History(request);
			if (cmd == "bars") return Bars(request);
			if (cmd == "quote") return Quote(request);

			string problem;
			Account account = AllowedAccount(request, out problem);
			if (account == null) return Fail(problem);

			switch (cmd)
			{
				case "account": return AccountState(account);
				case "positions": return Positions(account);
				case "orders": return Orders(account);
				case "executions": return Executions(account);
				case "strategies": return Strategies(account);
				case "find": return Find(account, Text(request, "client_id"));
				case "place": return Place(account, request);
				case "place_limit": return PlaceLimit(account, request);
				case "cancel": return Cancel(account, Text(request, "order_id"));
				case "cancel_all": return CancelAll(account);
				case "flatten": return Flatten(account, Number(request, "wait_seconds"));
				case "close_trade": return CloseTrade(account, request);
				case "move_exits": return MoveExits(account, request);
				default: return Fail("unknown command");
			}
		}

		private Dictionary<string, object> Health()
		{
			List<object> connections = new List<object>();
			// One entry per connection in a snapshot; connections without options report empty
			// strings and is_demo false.
			foreach (Connection connection in Copy(Connection.Connections))
			{
				connections.Add(new Dictionary<string, object>
				{
					{ "name", connection.Options != null ? connection.Options.Name : string.Empty },
					{ "mode", connection.Options != null ? connection.Options.Mode.ToString() : string.Empty },
					{ "options_type", connection.Options != null ? connection.Options.GetType().Name : string.Empty },
					{ "is_demo", connection.Options != null && connection.Options.IsDemo },
					{ "status", connection.Status.ToString() },
					{ "price_status", connection.PriceStatus.ToString() }
				});
			}

			List<object> data = new List<object>();
			double now = NowEpoch();
			// Lock order is seriesByName, then each series' Sync, the same order SeriesFor uses.
			lock (seriesByName)
			{
				foreach (KeyValuePair<string, Series> item in seriesByName)
				{
					lock (item.Value.Sync)
					{
						// Rows can hold null placeholders, so the newest real bar is the last
						// non-null row; ages are in seconds, and newest_bar_end_age is null when a
						// series has no rows yet.
						double[] last = item.Value.Rows.LastOrDefault(r => r != null);
						data.Add(new Dictionary<string, object>
						{
							{ "instrument", item.Key },
							{ "rows", item.Value.Rows.Count },
							{ "last_update_age", Math.Round((DateTime.UtcNow - item.Value.LastUpdateUtc).TotalSeconds, 1) },
							{ "newest_bar_end_age", last != null ? now - last[0] : (object) null },
							{ "error", item.Value.Error }
						});
					}
				}
			}
			// Read again per health request, so changes to the accounts file show up without a
			// restart.
			IDictionary<string, string> turnedOn = TurnedOn();
			// "accounts" lists only names in AllowedAccounts, while "all_accounts" lists every
			// account with whether its connection is Connected.
			return Ok(new Dictionary<string, object>
			{
				// The build this copy reports to the app.
				{ "version", 7 },
				{ "limit_exits_wait", true },
				{ "quote_command", true },
				{ "close_trade", true },
				{ "move_exits", true },
				{ "strategy_names", true },
				{ "auto_reconnect", AutoReconnectInfo() },
				{ "now", now },
				{ "connections", connections },
				{ "data", data },
				{ "simulation_account_name", Account.SimulationAccountName },
				{ "accounts", Copy(Account.All).Where(a => AllowedAccounts.Contains(a.Name)).Select(a => new Dictionary<string, object>
					{
						{ "name", a.Name },
						{ "provider", a.Provider.ToString() },
						{ "is_simulation", IsSimulationAccount(a) }
					}).ToList() },
				{ "all_accounts", Copy(Account.All).Select(a => new Dictionary<string, object>
					{
						{ "name", a.Name },
						{ "provider", a.Provider.ToString() },
						{ "is_simulation", IsSimulationAccount(a) },
						{ "connected", a.Connection != null && a.Connection.Status == ConnectionStatus.Connected }
					}).ToList() },
				// Only the state of the accounts file is reported, never its contents.
				{ "accounts_file", turnedOn == null ? "none" : turnedOn.Count == 0 ? "allows nothing" : "read" }
			});
		}

		// The active contract for a root: the root's next expiry, returned with the exact NinjaTrader
		// name so the app never guesses the month itself.
		private Dictionary<string, object> Front(string root)
		{
			// The " ##-##" name looks up the root's generic instrument, whose master instrument
			// supplies the next expiry.
			Instrument resolved = Instrument.GetInstrument(root + " ##-##", false);
			if (resolved == null) return Fail("NinjaTrader doesn't know " + root);
			// The next expiry is taken from NinjaTrader's own clock.
			DateTime expiry = resolved.MasterInstrument.GetNextExpiry(Globals.Now);
			// The contract name is the root, a space, and the expiry as two-digit month and
			// two-digit year joined by a hyphen, then looked up as an exact instrument.
			string name = root + " " + expiry.ToString("MM-yy", Invariant);
			Instrument instrument = Instrument.GetInstrument(name, false);
			if (instrument == null) return Fail("NinjaTrader has no contract " + name);
			return Ok(new Dictionary<string, object>
			{
				{ "root", root },
				{ "full_name", instrument.FullName },
				{ "tick_size", instrument.MasterInstrument.TickSize },
				{ "point_value", instrument.MasterInstrument.PointValue },
				{ "expiry", expiry.ToString("yyyy-MM-dd", Invariant) }
			});
		}

		/// <summary>
		/// Only the BarsRequest is disposed; errors during disposal are swallowed.
		/// </summary>
		private static void Dispose(Series series)
		{
			try { if (series.Request != null) series.Request.Dispose(); }
			catch (Exception) { }
		}

		/// <summary>
		/// Returns an empty series at once; its Done event is set when the first answer arrives or
		/// building the request throws. Rows are indexed by bar index and hold time in epoch
		/// seconds, open, high, low, close and volume.
		/// </summary>
		private Series Open(Instrument instrument)
		{
			// Creation and last-update times both start now, which SeriesFor's stale test relies
			// on.
			Series series = new Series();
			// The bars request is built and started on NinjaTrader's dispatcher.
			Globals.RandomDispatcher.InvokeAsync(() =>
			{
				try
				{
					// Built on NinjaTrader's dispatcher thread rather than the request thread.
					DateTime now = Globals.Now;
					// Seeds the series with the last BarsDays days up to now.
					BarsRequest request = new BarsRequest(instrument, now.AddDays(-BarsDays), now);
					// One-minute bars built from Last prices, using the instrument's own trading
					// hours.
					request.BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1, MarketDataType = MarketDataType.Last };
					request.TradingHours = instrument.MasterInstrument.TradingHours;
					request.MergePolicy = MergePolicy.DoNotMerge;
					request.LookupPolicy = LookupPolicies.LastTradingDay;

					// Attached before the request is issued; each update rewrites bars MinIndex to
					// MaxIndex and moves LastUpdateUtc.
					request.Update += delegate(object sender, BarsUpdateEventArgs change)
					{
						lock (series.Sync)
						{
							// Nulls pad the list so an index beyond its end can be assigned.
							for (int index = change.MinIndex; index <= change.MaxIndex; index++)
							{
								while (series.Rows.Count <= index) series.Rows.Add(null);
								series.Rows[index] = new double[] { Epoch(change.BarsSeries.GetTime(index)), change.BarsSeries.GetOpen(index), change.BarsSeries.GetHigh(index), change.BarsSeries.GetLow(index), change.BarsSeries.GetClose(index), change.BarsSeries.GetVolume(index) };
							}
							series.LastUpdateUtc = DateTime.UtcNow;
						}
					};

					// Stored before Request so Dispose can reach it even if the answer never
					// comes.
					series.Request = request;
					request.Request(delegate(BarsRequest answer, ErrorCode code, string message)
					{
						lock (series.Sync)
						{
							// The error stays on the cached series, so the next SeriesFor sees it
							// as failed and reopens it.
							if (code != ErrorCode.NoError) { series.Error = code + ": " + message; }
							else
							{
								// The first answer fills rows from index 0 up to the bar count.
								for (int index = 0; index < answer.Bars.Count; index++)
								{
									while (series.Rows.Count <= index) series.Rows.Add(null);
									series.Rows[index] = new double[] { Epoch(answer.Bars.GetTime(index)), answer.Bars.GetOpen(index), answer.Bars.GetHigh(index), answer.Bars.GetLow(index), answer.Bars.GetClose(index), answer.Bars.GetVolume(index) };
								}
								series.LastUpdateUtc = DateTime.UtcNow;
							}
						}
						// Set after the lock is released, on success and on error alike, so
						// waiting Bars calls wake either way.
						series.Done.Set();
					});
				}
				catch (Exception ex)
				{
					// A failure while building the request is recorded the same way as an answer
					// error, and Done is still set.
					lock (series.Sync) { series.Error = ex.GetType().Name + ": " + ex.Message; }
					series.Done.Set();
				}
			});
			return series;
		}

		/// <summary>
		/// A cached series is reused unless it has an error or is stale. Stale needs both the last
		/// update and the creation to be older than StaleSeconds. Example: created 200 s ago and
		/// last updated 160 s ago is reopened; created 100 s ago and never updated is kept.
		/// </summary>
		private Series SeriesFor(Instrument instrument)
		{
			lock (seriesByName)
			{
				Series existing;
				if (seriesByName.TryGetValue(instrument.FullName, out existing))
				{
					bool failed;
					bool stale;
					lock (existing.Sync)
					{
						failed = existing.Error != null;
						stale = DateTime.UtcNow.Subtract(existing.LastUpdateUtc).TotalSeconds > StaleSeconds
							&& DateTime.UtcNow.Subtract(existing.CreatedUtc).TotalSeconds > StaleSeconds;
					}
					// A healthy cached series is returned as it is, with no new request.
					if (!failed && !stale) return existing;
					Dispose(existing);
					Note("reopening bars for " + instrument.FullName + (failed ? " after an error" : " after " + StaleSeconds + " seconds of silence"));
				}

				// Opened while seriesByName is held; Open only queues work, so the lock is held
				// briefly.
				Series fresh = Open(instrument);
				seriesByName[instrument.FullName] = fresh;
				return fresh;
			}
		}

		/// <summary>
		/// A one-off request that is not cached, limited to HistoryMaxDays. Example: from 0 to
		/// 3,456,001 exceeds 40 × 86,400 = 3,456,000 seconds and is refused.
		/// </summary>
		private Dictionary<string, object> History(Dictionary<string, object> request)
		{
			Instrument instrument = Instrument.GetInstrument(Text(request, "instrument"), false);
			if (instrument == null) return Fail("NinjaTrader has no instrument " + Text(request, "instrument"));
			double from = Number(request, "from_utc");
			double to = Number(request, "to_utc");
			if (double.IsNaN(from) || double.IsNaN(to) || to <= from) return Fail("from_utc and to_utc are required, and from_utc must come first");
			if (to - from > HistoryMaxDays * 86400.0) return Fail("ask for at most " + HistoryMaxDays + " days at a time");
			// UTC epoch seconds to NinjaTrader's general display time zone, the zone the bar times are read in.
			TimeZoneInfo displayZone = Globals.GeneralOptions.TimeZoneInfo;
			// BarsRequest takes times in NinjaTrader's general time zone setting, and Epoch
			// converts each bar back to UTC.
			DateTime start = TimeZoneInfo.ConvertTimeFromUtc(EpochStart.AddSeconds(from), displayZone);
			DateTime end = TimeZoneInfo.ConvertTimeFromUtc(EpochStart.AddSeconds(to), displayZone);

			// Filled by the request's callback and read only after the wait below.
			List<double[]> rows = new List<double[]>();
			string error = null;
			BarsRequest history = null;
			// The callback can arrive after this block has disposed the event, so both Set calls
			// catch ObjectDisposedException.
			using (ManualResetEventSlim done = new ManualResetEventSlim(false))
			{
				Globals.RandomDispatcher.InvokeAsync(() =>
				{
					try
					{
						history = new BarsRequest(instrument, start, end);
						history.BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1, MarketDataType = MarketDataType.Last };
						history.TradingHours = instrument.MasterInstrument.TradingHours;
						history.MergePolicy = MergePolicy.DoNotMerge;
						history.LookupPolicy = LookupPolicies.LastTradingDay;
						history.Request(delegate(BarsRequest answer, ErrorCode code, string message)
						{
							try
							{
								// An error sets the message and still reaches the finally, which
								// releases the waiting thread.
								if (code != ErrorCode.NoError) { error = code + ": " + message; return; }
								for (int index = 0; index < answer.Bars.Count; index++) rows.Add(new double[] { Epoch(answer.Bars.GetTime(index)), answer.Bars.GetOpen(index), answer.Bars.GetHigh(index), answer.Bars.GetLow(index), answer.Bars.GetClose(index), answer.Bars.GetVolume(index) });
							}
							finally { try { done.Set(); } catch (ObjectDisposedException) { } }
						});
					}
					catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; try { done.Set(); } catch (ObjectDisposedException) { } }
				});
				// Blocks this request's worker thread up to HistoryWaitMilliseconds.
				bool waited = done.Wait(HistoryWaitMilliseconds);
				// The request is disposed whether or not it answered in time.
				try { if (history != null) history.Dispose(); }
				catch (Exception) { }
				// A timeout is reported as a failure; no rows are returned.
				if (!waited) return Fail("NinjaTrader took too long to answer for " + instrument.FullName + " history");
			}
			if (error != null) return Fail(error);
			return Ok(new Dictionary<string, object> { { "instrument", instrument.FullName }, { "bars", rows }, { "now", NowEpoch() } });
		}

		/// <summary>
		/// Served from the cached live series rather than a new request, so repeated polls share
		/// one subscription.
		/// </summary>
		private Dictionary<string, object> Bars(Dictionary<string, object> request)
		{
			Instrument instrument = Instrument.GetInstrument(Text(request, "instrument"), false);
			if (instrument == null) return Fail("NinjaTrader has no instrument " + Text(request, "instrument"));
			double from = Number(request, "from_utc");
			double to = Number(request, "to_utc");
			// Unlike History, the window is not checked for order or length.
			if (double.IsNaN(from) || double.IsNaN(to)) return Fail("from_utc and to_utc are required");

			Series series = SeriesFor(instrument);
			// Only the first answer of a new or reopened series can take time; a series that
			// already answered returns at once.
			if (!series.Done.Wait(60000)) return Fail("NinjaTrader took too long to answer for " + instrument.FullName + " bars");
			lock (series.Sync)
			{
				if (series.Error != null) return Fail(series.Error);
				// The window excludes from and includes to. Example: from=100 and to=160 drop a
				// bar at 100 and keep one at 160.
				List<double[]> rows = series.Rows.Where(r => r != null && r[0] > from && r[0] <= to).ToList();
				// The newest bar held, even when it lies outside the requested window.
				double[] newest = series.Rows.LastOrDefault(r => r != null);
				return Ok(new Dictionary<string, object>
				{
					{ "instrument", instrument.FullName },
					{ "bars", rows },
					{ "now", NowEpoch() },
					{ "newest_bar_end", newest != null ? (object) newest[0] : null },
					{ "last_update_age", Math.Round((DateTime.UtcNow - series.LastUpdateUtc).TotalSeconds, 1) }
				});
			}
		}

		// The instrument's last traded price from its live subscription. No market data makes the
		// answer "no last".
		private Dictionary<string, object> Quote(Dictionary<string, object> request)
		{
			// Returns the instrument's last trade as held by NinjaTrader's market data, with its
			// time and age in seconds.
			Instrument instrument = Instrument.GetInstrument(Text(request, "instrument"), false);
			if (instrument == null) return Fail("NinjaTrader has no instrument " + Text(request, "instrument"));

			// SeriesFor keeps the instrument subscribed even while no chart of it is open.
			SeriesFor(instrument);
			MarketData data = instrument.MarketData;
			MarketDataEventArgs last = data != null ? data.Last : null;
			// A missing or unusable price is sent as null, while its time and age are still sent
			// whenever a last trade exists.
			object price = last != null && Usable(last.Price) ? (object) last.Price : null;
			object at = last != null ? (object) Epoch(last.Time) : null;
			// Age measured on this side's clock at the moment of the answer.
			object age = last != null ? (object) Math.Round(NowEpoch() - Epoch(last.Time), 1) : null;
			return Ok(new Dictionary<string, object>
			{
				{ "instrument", instrument.FullName },
				{ "last", price },
				{ "last_time", at },
				{ "last_age", age },
				{ "now", NowEpoch() }
			});
		}

		// NaN and infinity are read as "unknown" - null rather than a wild number.
		private static object Finite(double value)
		{
			// Used for every price and money value, so replies carry null rather than NaN or
			// infinity.
			return !double.IsNaN(value) && !double.IsInfinity(value) ? (object) value : null;
		}

		/// <summary>
		/// Each item is read in US dollars; a non-finite value becomes null.
		/// </summary>
		private static Dictionary<string, object> AccountState(Account account)
		{
			Func<AccountItem, object> read = item => Finite(account.Get(item, Currency.UsDollar));
			return Ok(new Dictionary<string, object>
			{
				{ "cash", read(AccountItem.CashValue) },
				{ "net_liquidation", read(AccountItem.NetLiquidation) },
				{ "realized", read(AccountItem.RealizedProfitLoss) },
				{ "gross_realized", read(AccountItem.GrossRealizedProfitLoss) },
				{ "unrealized", read(AccountItem.UnrealizedProfitLoss) },
				{ "initial_margin", read(AccountItem.InitialMargin) },
				{ "maintenance_margin", read(AccountItem.MaintenanceMargin) },
				{ "sod_cash", read(AccountItem.SodCashValue) },
				{ "sod_liquidating", read(AccountItem.SodLiquidatingValue) },
				{ "commission", read(AccountItem.Commission) }
			});
		}

		private static Dictionary<string, object> Positions(Account account)
		{
			List<object> rows = new List<object>();
			foreach (Position position in Copy(account.Positions))
			{
				// Flat and zero-quantity positions are left out.
				if (position.MarketPosition == MarketPosition.Flat || position.Quantity == 0) continue;
				object unrealized = null;
				MarketDataEventArgs last = position.Instrument.MarketData != null ? position.Instrument.MarketData.Last : null;
				// Unrealized P&L is worked out only from a usable last price, and is null
				// otherwise.
				if (last != null && Usable(last.Price))
				{
					unrealized = Finite(position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, last.Price));
				}
				rows.Add(new Dictionary<string, object>
				{
					{ "instrument", position.Instrument.FullName },
					{ "side", position.MarketPosition.ToString() },
					{ "qty", position.Quantity },
					{ "avg_price", Finite(position.AveragePrice) },
					{ "unrealized", unrealized }
				});
			}
			return Ok(new Dictionary<string, object> { { "positions", rows } });
		}

		/// <summary>
		/// No strategy map is passed, so the strategy fields are computed without one.
		/// </summary>
		private static Dictionary<string, object> Row(Order order)
		{
			return Row(order, null);
		}

		/// <summary>
		/// One order as a reply row; the strategy fields come from the map built by
		/// StrategyByOrderId when one is given.
		/// </summary>
		private static Dictionary<string, object> Row(Order order, IDictionary<string, string> strategies)
		{
			return new Dictionary<string, object>
			{
				{ "order_id", order.OrderId },
				{ "name", order.Name },
				{ "instrument", order.Instrument.FullName },
				{ "action", order.OrderAction.ToString() },
				{ "type", order.OrderType.ToString() },
				{ "state", order.OrderState.ToString() },
				{ "terminal", IsTerminal(order.OrderState) },
				{ "qty", order.Quantity },
				{ "filled", order.Filled },
				{ "avg_fill", Finite(order.AverageFillPrice) },
				{ "limit", Finite(order.LimitPrice) },
				{ "stop", Finite(order.StopPrice) },
				{ "oco", order.Oco },
				// Epoch seconds, so the add-on and the app agree on the instant.
				{ "time", Epoch(order.Time) },
				// The strategy behind an order, and whether the order is ours.
				{ "strategy", DalledorStrategyNames.Strategy(order.OrderId, strategies) },
				{ "dalledor", DalledorStrategyNames.IsDalledors(order.Name, order.OrderId, strategies) }
			};
		}

		// Order id -> the name of the strategy that holds the order, for every strategy on the account.
		private static Dictionary<string, string> StrategyByOrderId(Account account)
		{
			// Built fresh for each call from snapshots of the account's strategies and of each
			// strategy's orders.
			Dictionary<string, string> byOrderId = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (StrategyBase strategy in Copy(account.Strategies))
			{
				// Strategies that are null or have no order list add nothing.
				if (strategy == null || strategy.Orders == null) continue;
				DalledorStrategyNames.Add(byOrderId, strategy.Name, Copy(strategy.Orders)
					.Where(o => o != null).Select(o => o.OrderId));
			}
			return byOrderId;
		}

		// Every order on the account, each tagged with the strategy that holds it.
		private static Dictionary<string, object> Orders(Account account)
		{
			// One map built for the whole list, so each order is not looked up separately.
			Dictionary<string, string> strategies = StrategyByOrderId(account);
			return Ok(new Dictionary<string, object> { { "orders", Copy(account.Orders).Select(o => Row(o, strategies)).ToList() } });
		}

		// Read from the account's own execution list, each fill tagged with the strategy that holds its order.
		private static Dictionary<string, object> Executions(Account account)
		{
			// Same map as Orders, so a fill and its order report the same strategy.
			Dictionary<string, string> strategies = StrategyByOrderId(account);
			List<object> rows = new List<object>();
			foreach (Execution execution in Copy(account.Executions))
			{
				rows.Add(new Dictionary<string, object>
				{
					{ "execution_id", execution.ExecutionId },
					{ "order_id", execution.OrderId },
					{ "name", execution.Name },
					{ "instrument", execution.Instrument.FullName },
					{ "side", execution.MarketPosition == MarketPosition.Long ? "buy" : "sell" },
					{ "qty", execution.Quantity },
					{ "price", Finite(execution.Price) },
					{ "time", Epoch(execution.Time) },
					{ "commission", Finite(execution.Commission) },
					// Which strategy filled, and whether the fill is ours.
					{ "strategy", DalledorStrategyNames.Strategy(execution.OrderId, strategies) },
					{ "dalledor", DalledorStrategyNames.IsDalledors(execution.Name, execution.OrderId, strategies) }
				});
			}
			return Ok(new Dictionary<string, object> { { "executions", rows } });
		}

		private static Dictionary<string, object> Strategies(Account account)
		{
			List<object> rows = new List<object>();
			foreach (StrategyBase strategy in Copy(account.Strategies))
			{
				if (strategy == null) continue;
				Position position = strategy.Position;
				// A position counts as held only if it is not Flat and its quantity is non-zero;
				// otherwise the row says Flat and 0.
				bool held = position != null && position.MarketPosition != MarketPosition.Flat && position.Quantity != 0;
				rows.Add(new Dictionary<string, object>
				{
					{ "name", strategy.Name },
					{ "display_name", strategy.DisplayName },
					{ "state", strategy.State.ToString() },
					{ "instrument", strategy.Instrument != null ? strategy.Instrument.FullName : null },
					{ "position", held ? position.MarketPosition.ToString() : "Flat" },
					{ "qty", held ? position.Quantity : 0 }
				});
			}
			return Ok(new Dictionary<string, object> { { "strategies", rows } });
		}

		// Our orders are named by kind and client id (E:/S:/T:/X: + clientId), and every follow-up finds
		// them again by that same name.
		private static List<Order> Ours(Account account, string clientId)
		{
			// Exact name matches only. Example: client id "abc" matches "E:abc", "S:abc", "T:abc"
			// and "X:abc" but not "E:abcd".
			string[] names = new string[] { "E:" + clientId, "S:" + clientId, "T:" + clientId, "X:" + clientId };
			return Copy(account.Orders).Where(o => names.Contains(o.Name)).ToList();
		}

		private static Dictionary<string, object> Find(Account account, string clientId)
		{
			// Replies with whatever orders match, possibly none.
			if (string.IsNullOrEmpty(clientId)) return Fail("client_id is required");
			return Ok(new Dictionary<string, object> { { "orders", Ours(account, clientId).Select(o => Row(o)).ToList() } });
		}

		// Polls the condition until it holds or the time is up.
		private static void WaitFor(Func<bool> done, double seconds)
		{
			// The condition is tested before each 20 ms sleep, so a condition that already holds
			// returns at once. Nothing is returned, so callers read the order states again
			// afterwards.
			DateTime until = DateTime.UtcNow.AddSeconds(seconds);
			while (!done() && DateTime.UtcNow < until) Thread.Sleep(20);
		}

		private static bool IsFlat(Account account, Instrument instrument)
		{
			// Instruments are compared with ==; any non-flat, non-zero position on it means not
			// flat.
			return !Copy(account.Positions).Any(p => p.Instrument == instrument && p.MarketPosition != MarketPosition.Flat && p.Quantity != 0);
		}

		/// <summary>
		/// Validates the request, then under placeGate sends a market entry and waits for it to
		/// end. Only a filled entry gets a stop and a target sized to the filled quantity. Possible
		/// statuses are duplicate, rejected, not_filled, exits_failed and placed.
		/// </summary>
		private Dictionary<string, object> Place(Account account, Dictionary<string, object> request)
		{
			string clientId = Text(request, "client_id");
			string side = Text(request, "side");
			double quantity = Number(request, "qty");
			double stop = Number(request, "stop");
			double target = Number(request, "target");

			// From 1 to MaxClientIdLength (40) characters.
			if (string.IsNullOrEmpty(clientId) || clientId.Length > MaxClientIdLength) return Fail("client_id must be 1 to 40 characters");
			if (side != "long" && side != "short") return Fail("side must be long or short");
			// Example: 2.5 fails the whole-number test, 0 the minimum and 21 the maximum.
			if (double.IsNaN(quantity) || quantity != Math.Floor(quantity) || quantity < 1 || quantity > MaxQuantity) return Fail("quantity must be a whole number from 1 to " + MaxQuantity);
			// Only positive prices are checked here, not where they lie against each other.
			if (!Usable(stop) || !Usable(target)) return Fail("the stop and target must be positive prices");

			Instrument instrument = Instrument.GetInstrument(Text(request, "instrument"), false);
			if (instrument == null) return Fail("NinjaTrader has no instrument " + Text(request, "instrument"));
			// No order is placed while the account's price feed is down.
			if (account.Connection.PriceStatus != ConnectionStatus.Connected) return Fail("NinjaTrader's price feed isn't connected");

			// Entry first, alone, and only a filled entry earns its two exits.
			bool isLong = side == "long";

			// The duplicate check and the submits happen under one lock, so two requests with the
			// same client id can't both place.
			lock (placeGate)
			{
				// A repeated client id places nothing and returns the existing orders marked
				// duplicate.
				if (Ours(account, clientId).Count > 0)
				{
					Dictionary<string, object> report = Find(account, clientId);
					report["status"] = "duplicate";
					return report;
				}

				// Written from NinjaTrader's order event thread and read after the waits below.
				string rejection = null;
				EventHandler<OrderEventArgs> watch = (sender, change) =>
				{
					// One of the engine's names for exactly this client id, not another trade's id that ends
					// with it.
					if (change.OrderState == OrderState.Rejected && change.Order != null && DalledorStrategyNames.IsDalledors(change.Order.Name, null, null) && change.Order.Name.Substring(2) == clientId)
						rejection = change.Error + ": " + change.Comment;
				};
				// Subscribed before submitting so a rejection during submit is captured; the
				// finally removes it on every path.
				account.OrderUpdate += watch;
				try
				{
					// A Day market order named "E:" plus the client id, with no OCO.
					Order entry = account.CreateOrder(instrument, isLong ? OrderAction.Buy : OrderAction.SellShort,
						OrderType.Market, OrderEntry.Manual, TimeInForce.Day, (int) quantity, 0, 0, string.Empty,
						"E:" + clientId, Globals.MaxDate, null);
					account.Submit(new List<Order> { entry });
					// Waits up to 6 seconds for the entry to reach a final state.
					WaitFor(() => IsTerminal(entry.OrderState), 6);

					// A market order normally settles in milliseconds; one still open is cancelled rather than
					// left to fill behind the app's back.
					if (entry.OrderState != OrderState.Filled && !IsTerminal(entry.OrderState))
					{
						// The cancel gets up to 3 seconds; an entry that fills during it is still
						// Filled and gets its exits.
						account.Cancel(new List<Order> { entry });
						WaitFor(() => IsTerminal(entry.OrderState), 3);
					}

					if (entry.OrderState != OrderState.Filled)
					{
						Note(clientId + ": entry ended " + entry.OrderState);
						// The captured rejection text is preferred over the bare final state.
						return Ok(new Dictionary<string, object> { { "status", entry.OrderState == OrderState.Rejected ? "rejected" : "not_filled" }, { "reason", rejection ?? "the entry ended " + entry.OrderState }, { "entry", Row(entry) } });
					}

					// Sell closes a long, and BuyToCover closes a short.
					OrderAction exitAction = isLong ? OrderAction.Sell : OrderAction.BuyToCover;
					// The same id form is used by AttachExits, so both entry paths produce
					// matching OCO pairs.
					string oco = "dalledor-" + clientId;

					// Both exits are GTC and share one OCO id, so whichever fills first cancels the other.
					Order stopOrder = account.CreateOrder(instrument, exitAction, OrderType.StopMarket,
						OrderEntry.Manual, TimeInForce.Gtc, entry.Filled, 0, stop, oco, "S:" + clientId,
						Globals.MaxDate, null);
					Order targetOrder = account.CreateOrder(instrument, exitAction, OrderType.Limit, OrderEntry.Manual,
						TimeInForce.Gtc, entry.Filled, target, 0, oco, "T:" + clientId, Globals.MaxDate, null);
					// Both exits go in one submit call.
					account.Submit(new List<Order> { stopOrder, targetOrder });
					// Ends when both are acknowledged, when either is rejected or filled, or after
					// 5 seconds.
					WaitFor(() => (IsAcknowledged(stopOrder.OrderState) && IsAcknowledged(targetOrder.OrderState))
						|| stopOrder.OrderState == OrderState.Rejected || targetOrder.OrderState == OrderState.Rejected
						|| stopOrder.OrderState == OrderState.Filled || targetOrder.OrderState == OrderState.Filled, 5);

					// A protective order that did not take leaves the position exposed, so the safe move is
					// to go flat rather than leave an unprotected fill behind - and then say so plainly.
					bool exitFilledFast = stopOrder.OrderState == OrderState.Filled || targetOrder.OrderState == OrderState.Filled;
					// Example: stop Accepted and target Rejected goes flat; a stop that filled at
					// once skips this branch and reports placed.
					if (!exitFilledFast && (!IsAcknowledged(stopOrder.OrderState) || !IsAcknowledged(targetOrder.OrderState)))
					{
						// Flatten acts on the whole instrument for this account, not only on this
						// client id's orders.
						account.Flatten(new List<Instrument> { instrument });
						WaitFor(() => IsFlat(account, instrument), 6);
						// The state is read once more after the wait so the reply reports the real
						// outcome.
						bool flat = IsFlat(account, instrument);
						Note(clientId + ": exits failed (stop " + stopOrder.OrderState + ", target " + targetOrder.OrderState + "), flat afterwards: " + flat);
						return Ok(new Dictionary<string, object> { { "status", "exits_failed" }, { "reason", rejection ?? "the exits weren't confirmed" }, { "flat", flat }, { "entry", Row(entry) }, { "stop", Row(stopOrder) }, { "target", Row(targetOrder) } });
					}

					Note(clientId + ": placed, filled " + entry.Filled);
					// Placed means the entry filled and both exits were acknowledged, or one of
					// them already filled.
					return Ok(new Dictionary<string, object> { { "status", "placed" }, { "entry", Row(entry) }, { "stop", Row(stopOrder) }, { "target", Row(targetOrder) } });
				}
				finally
				{
					account.OrderUpdate -= watch;
				}
			}
		}

		// A limit entry with the same guards as Place(). Nothing here waits for a fill: the entry waits
		// at its limit, and the limit watch (WatchLimits) attaches the same two exits once it fills, or
		// cancels it at cancel_at.
		private Dictionary<string, object> PlaceLimit(Account account, Dictionary<string, object> request)
		{
			// Needs the same fields as Place plus a limit price and cancel_at in epoch seconds.
			string clientId = Text(request, "client_id");
			string side = Text(request, "side");
			double quantity = Number(request, "qty");
			double limit = Number(request, "limit");
			double stop = Number(request, "stop");
			double target = Number(request, "target");
			double cancelAt = Number(request, "cancel_at");

			if (string.IsNullOrEmpty(clientId) || clientId.Length > MaxClientIdLength) return Fail("client_id must be 1 to 40 characters");
			if (side != "long" && side != "short") return Fail("side must be long or short");
			if (double.IsNaN(quantity) || quantity != Math.Floor(quantity) || quantity < 1 || quantity > MaxQuantity) return Fail("quantity must be a whole number from 1 to " + MaxQuantity);
			// All three prices must be positive before their order is checked below.
			if (!Usable(limit) || !Usable(stop) || !Usable(target)) return Fail("the limit, stop and target must be positive prices");

			bool isLong = side == "long";
			// Example: a long with stop 99, limit 100, target 102 passes; a short needs target 98,
			// limit 100, stop 101 or the same order.
			if (isLong ? !(stop < limit && limit < target) : !(target < limit && limit < stop)) return Fail("a long needs stop < limit < target, and a short the reverse");

			double now = NowEpoch();
			// Example: with now at 1000, cancel_at must be from 1005 to 22600.
			if (double.IsNaN(cancelAt) || cancelAt < now + 5 || cancelAt > now + 21600) return Fail("cancel_at must be from 5 seconds to 6 hours from now");

			Instrument instrument = Instrument.GetInstrument(Text(request, "instrument"), false);
			if (instrument == null) return Fail("NinjaTrader has no instrument " + Text(request, "instrument"));
			if (account.Connection.PriceStatus != ConnectionStatus.Connected) return Fail("NinjaTrader's price feed isn't connected");

			lock (placeGate)
			{
				if (Ours(account, clientId).Count > 0)
				{
					Dictionary<string, object> report = Find(account, clientId);
					report["status"] = "duplicate";
					return report;
				}

				string rejection = null;
				EventHandler<OrderEventArgs> watch = (sender, change) =>
				{
					if (change.OrderState == OrderState.Rejected && change.Order != null && DalledorStrategyNames.IsDalledors(change.Order.Name, null, null) && change.Order.Name.Substring(2) == clientId)
						rejection = change.Error + ": " + change.Comment;
				};
				account.OrderUpdate += watch;
				try
				{
					// A Day limit order at the limit price, named like a market entry.
					Order entry = account.CreateOrder(instrument, isLong ? OrderAction.Buy : OrderAction.SellShort,
						OrderType.Limit, OrderEntry.Manual, TimeInForce.Day, (int) quantity, limit, 0, string.Empty,
						"E:" + clientId, Globals.MaxDate, null);

					// Carries everything AttachExits needs later; the cancel time is converted
					// from epoch seconds to UTC.
					PendingLimit pending = new PendingLimit { Account = account, Instrument = instrument, Entry = entry, ClientId = clientId, IsLong = isLong, StopPrice = stop, TargetPrice = target, CancelAtUtc = EpochStart.AddSeconds(cancelAt) };
					lock (limitGate)
					{
						// Registered, and the watch timer started, BEFORE Submit so the first watch tick can
						// already see the order.
						pendingLimits[clientId] = pending;
						// Created once and then kept ticking, even when no entries are pending.
						if (limitTimer == null) limitTimer = new System.Threading.Timer(_ => WatchLimits(), null, 250, 250);
					}

					// This bounded wait only establishes that the broker has acknowledged the order.
					account.Submit(new List<Order> { entry });
					// Waits up to 5 seconds for acknowledgment or a final state; Filled satisfies
					// both.
					WaitFor(() => IsAcknowledged(entry.OrderState) || IsTerminal(entry.OrderState), 5);

					// These three states mean the order never worked, so it is removed before the
					// watch can attach exits.
					if (entry.OrderState == OrderState.Rejected || entry.OrderState == OrderState.Cancelled || entry.OrderState == OrderState.Unknown)
					{
						// Removed under limitGate, so a watch tick running at the same moment sees
						// either the entry or nothing.
						lock (limitGate) { pendingLimits.Remove(clientId); }
						Note(clientId + ": limit entry ended " + entry.OrderState);
						return Ok(new Dictionary<string, object> { { "status", entry.OrderState == OrderState.Rejected ? "rejected" : "not_working" }, { "reason", rejection ?? "the entry ended " + entry.OrderState }, { "entry", Row(entry) } });
					}

					// Still neither acknowledged nor final after the wait; the entry stays
					// registered, so WatchLimits drops it when it ends or attaches exits if it
					// filled anyway.
					if (!IsAcknowledged(entry.OrderState))
					{
						// Not acknowledged within the wait - the order is cancelled.
						account.Cancel(new List<Order> { entry });
						Note(clientId + ": limit entry not confirmed (" + entry.OrderState + "), cancel sent");
						return Ok(new Dictionary<string, object> { { "status", "not_working" }, { "reason", "the entry wasn't confirmed in time" }, { "entry", Row(entry) } });
					}

					Note(clientId + ": limit entry " + entry.OrderState + ", cancel at " + EpochStart.AddSeconds(cancelAt).ToString("HH:mm:ss", Invariant) + " UTC");
					// Filled here means the watch is attaching or will attach the exits, not that
					// they are in place yet.
					return Ok(new Dictionary<string, object> { { "status", entry.OrderState == OrderState.Filled ? "filled" : "working" }, { "entry", Row(entry) }, { "cancel_at", cancelAt } });
				}
				finally
				{
					account.OrderUpdate -= watch;
				}
			}
		}

		// Watches the pending limit entries: a fill gets its exits, an entry that ended unfilled is
		// dropped, and a part-filled or expired one is cancelled.
		private void WatchLimits()
		{
			// Decides under limitGate, then sends cancels and attaches exits after the lock is
			// released, because AttachExits can wait for several seconds.
			if (Interlocked.Exchange(ref watchingLimits, 1) == 1) return;   // never two at once
			try
			{
				List<PendingLimit> toAttach = new List<PendingLimit>();
				List<PendingLimit> toCancel = new List<PendingLimit>();
				// The loop runs over a copy of the values because entries are removed from the
				// dictionary inside it.
				lock (limitGate)
				{
					foreach (PendingLimit pending in pendingLimits.Values.ToList())
					{
						OrderState state = pending.Entry.OrderState;
						// A part fill that was cancelled counts here too. Example: 3 ordered, 1
						// filled and then cancelled gives exits for 1.
						if (state == OrderState.Filled || (IsTerminal(state) && pending.Entry.Filled > 0))
						{
							pendingLimits.Remove(pending.ClientId);
							toAttach.Add(pending);
						}
						else if (IsTerminal(state))
						{
							pendingLimits.Remove(pending.ClientId);
							Note(pending.ClientId + ": limit entry ended " + state + " without a fill");
						}
						else if (!pending.CancelSent && (state == OrderState.PartFilled || DateTime.UtcNow >= pending.CancelAtUtc))
						{
							// Set under the lock so each entry is sent at most one cancel; the
							// entry stays watched until its state is final.
							pending.CancelSent = true;
							toCancel.Add(pending);
						}
					}
				}
				// A part-filled entry is cancelled so the rest can't fill later, and the next tick
				// sees Cancelled with a fill and attaches exits.
				foreach (PendingLimit pending in toCancel)
				{
					try { pending.Account.Cancel(new List<Order> { pending.Entry }); Note(pending.ClientId + ": limit entry cancel sent (" + pending.Entry.OrderState + ")"); }
					catch (Exception ex) { Note(pending.ClientId + ": cancel failed: " + ex.Message); }
				}
				// Run one after another on this timer thread; later ticks return early until all
				// are done.
				foreach (PendingLimit pending in toAttach) AttachExits(pending);
			}
			catch (Exception ex) { Note("limit watch failed: " + ex.Message); }
			finally { Interlocked.Exchange(ref watchingLimits, 0); }
		}

		// Exits sized to what THIS client_id filled, with the same OCO id the market path uses.
		private void AttachExits(PendingLimit pending)
		{
			// Waits up to 3 seconds for the position to appear, since it can lag the fill. Exits
			// are sized to the entry's filled quantity, and the same failure rule as Place
			// applies.
			Account account = pending.Account;
			Instrument instrument = pending.Instrument;
			try
			{
				// If the position is still flat afterwards, no exits are placed.
				WaitFor(() => !IsFlat(account, instrument), 3);
				if (IsFlat(account, instrument))
				{
					Note(pending.ClientId + ": limit filled but the position is already flat; no exits placed");
					return;
				}

				OrderAction exitAction = pending.IsLong ? OrderAction.Sell : OrderAction.BuyToCover;
				string oco = "dalledor-" + pending.ClientId;
				// Only the filled part is protected, so a part fill gets smaller exits.
				int qty = pending.Entry.Filled;
				Order stop = account.CreateOrder(instrument, exitAction, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc, qty, 0, pending.StopPrice, oco, "S:" + pending.ClientId, Globals.MaxDate, null);
				Order target = account.CreateOrder(instrument, exitAction, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc, qty, pending.TargetPrice, 0, oco, "T:" + pending.ClientId, Globals.MaxDate, null);
				account.Submit(new List<Order> { stop, target });
				WaitFor(() => (IsAcknowledged(stop.OrderState) && IsAcknowledged(target.OrderState)) || stop.OrderState == OrderState.Rejected || target.OrderState == OrderState.Rejected || stop.OrderState == OrderState.Filled || target.OrderState == OrderState.Filled, 5);

				bool exitFilledFast = stop.OrderState == OrderState.Filled || target.OrderState == OrderState.Filled;
				// Example: a rejected target with a working stop goes flat; an exit that filled at
				// once is logged as already filled.
				if (!exitFilledFast && (!IsAcknowledged(stop.OrderState) || !IsAcknowledged(target.OrderState)))
				{
					// A protective order that did not take leaves the position exposed, so the safe move
					// is to go flat rather than leave an unprotected fill behind.
					account.Flatten(new List<Instrument> { instrument });
					WaitFor(() => IsFlat(account, instrument), 6);
					Note(pending.ClientId + ": limit exits failed (stop " + stop.OrderState + ", target " + target.OrderState + "), flat afterwards: " + IsFlat(account, instrument));
					return;
				}
				Note(pending.ClientId + ": limit filled " + qty + ", exits " + (exitFilledFast ? "already filled" : "working"));
			}
			catch (Exception ex)
			{
				// Any exception while attaching ends in a flatten of the instrument, since the
				// fill may be left without exits.
				Note(pending.ClientId + ": attaching exits failed: " + ex.Message + "; closing the position");
				// A flatten failure here is swallowed; the log line above already records the
				// problem.
				try { account.Flatten(new List<Instrument> { instrument }); } catch (Exception) { }
			}
		}

		// Drops every watched limit entry, so no exits are attached after this point.
		private void ForgetLimits(string why)
		{
			// Only stops exits from being attached; the entry orders themselves are left for
			// Flatten to cancel.
			lock (limitGate)
			{
				if (pendingLimits.Count > 0) Note("forgetting " + pendingLimits.Count + " watched limit entries: " + why);
				pendingLimits.Clear();
			}
		}

		/// <summary>
		/// Orders on the account that have not reached a final state.
		/// </summary>
		private static List<Order> Working(Account account)
		{
			return Copy(account.Orders).Where(o => !IsTerminal(o.OrderState)).ToList();
		}

		/// <summary>
		/// Looked up by OrderId in a snapshot; an order that is already final is reported without
		/// sending a cancel.
		/// </summary>
		private Dictionary<string, object> Cancel(Account account, string orderId)
		{
			Order order = Copy(account.Orders).FirstOrDefault(o => o.OrderId == orderId);
			if (order == null) return Fail("no such order");
			if (IsTerminal(order.OrderState)) return Ok(new Dictionary<string, object> { { "cancelled", order.OrderState == OrderState.Cancelled }, { "state", order.OrderState.ToString() } });
			account.Cancel(new List<Order> { order });
			// Waits up to 8 seconds; cancelled is true only for Cancelled, so an order that filled
			// during the wait reports false with state Filled.
			WaitFor(() => IsTerminal(order.OrderState), 8);
			return Ok(new Dictionary<string, object> { { "cancelled", order.OrderState == OrderState.Cancelled }, { "state", order.OrderState.ToString() } });
		}

		private Dictionary<string, object> CancelAll(Account account)
		{
			// A snapshot, so orders created after this call are neither cancelled nor reported.
			List<Order> working = Working(account);
			if (working.Count > 0)
			{
				account.Cancel(working);
				WaitFor(() => working.All(o => IsTerminal(o.OrderState)), 8);
			}
			// Both lists are read from the same snapshot after the wait.
			return Ok(new Dictionary<string, object> { { "cancelled", working.Where(o => o.OrderState == OrderState.Cancelled).Select(o => o.OrderId).ToList() }, { "still_working", working.Where(o => !IsTerminal(o.OrderState)).Select(o => o.OrderId).ToList() } });
		}

		// Closes one trade: cancel its stop and target, then market-exit what is still open behind them,
		// never a flatten of the whole instrument.
		private Dictionary<string, object> CloseTrade(Account account, Dictionary<string, object> request)
		{
			// Uses the trade's stop as the source of size and side, since the exit copies its
			// quantity and action.
			string clientId = Text(request, "client_id");
			if (string.IsNullOrEmpty(clientId) || clientId.Length > MaxClientIdLength) return Fail("client_id must be 1 to 40 characters");
			double wait = Number(request, "wait_seconds");
			// Example: no value gives 10 seconds, 0 gives 1, 45 gives 30 and 12 stays 12.
			double seconds = double.IsNaN(wait) ? 10 : Math.Max(1, Math.Min(30, wait));

			lock (placeGate)
			{
				// Found under placeGate, so a Place or MoveExits for the same id can't run at the
				// same time.
				List<Order> ours = Ours(account, clientId);
				Order stop = ours.FirstOrDefault(o => o.Name == "S:" + clientId);
				Order target = ours.FirstOrDefault(o => o.Name == "T:" + clientId);
				// A trade without a stop order can't be closed here, even if its target exists.
				if (stop == null) return Fail(ours.Count == 0 ? "no trade with that client_id" : "the trade has no stop to read its size from");

				// Only exits that are still working are cancelled.
				List<Order> exits = new List<Order> { stop, target }.Where(o => o != null && !IsTerminal(o.OrderState)).ToList();
				if (exits.Count > 0)
				{
					account.Cancel(exits);
					WaitFor(() => exits.All(o => IsTerminal(o.OrderState)), seconds);
				}
				// Nothing is submitted while either exit could still fill.
				if (exits.Any(o => !IsTerminal(o.OrderState))) return Fail("the trade's stop or target could not be cancelled");

				// What is still open: the stop's size less what the stop and target already filled.
				int strayQty = stop.Quantity - stop.Filled - (target != null ? target.Filled : 0);
				// Example: stop quantity 3 with 0 filled and a target that filled 2 leaves 1 to
				// close; 3 filled by the target leaves 0, reported as already_closed.
				if (strayQty <= 0) return Ok(new Dictionary<string, object> { { "status", "already_closed" }, { "orders", Ours(account, clientId).Select(o => Row(o)).ToList() } });
				// A Day market order named "X:" plus the client id, so Ours and Find see it.
				Order exit = account.CreateOrder(stop.Instrument, stop.OrderAction, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, strayQty, 0, 0, string.Empty, "X:" + clientId, Globals.MaxDate, null);
				account.Submit(new List<Order> { exit });
				WaitFor(() => IsTerminal(exit.OrderState), seconds);
				Note("close_trade " + clientId + ": " + exit.OrderState + ", " + exit.Filled + " of " + strayQty);
				return Ok(new Dictionary<string, object> { { "status", exit.OrderState == OrderState.Filled ? "closed" : "exit_not_filled" }, { "qty", strayQty }, { "exit", Row(exit) } });
			}
		}

		// Moves the working stop and/or target of one client id IN PLACE - never cancel and resubmit -
		// after DalledorExitMove has checked the new prices against the market.
		private Dictionary<string, object> MoveExits(Account account, Dictionary<string, object> request)
		{
			// A missing stop or target price reads as NaN, which leaves that price unchanged.
			string clientId = Text(request, "client_id");
			if (string.IsNullOrEmpty(clientId) || clientId.Length > MaxClientIdLength) return Fail("client_id must be 1 to 40 characters");
			double newStop = Number(request, "stop");
			double newTarget = Number(request, "target");

			// Under placeGate so the orders can't be closed or moved by another request at the
			// same time.
			lock (placeGate)
			{
				List<Order> ours = Ours(account, clientId);
				// Only working exits can be moved; final ones are skipped.
				Order stop = ours.FirstOrDefault(o => o.Name == "S:" + clientId && !IsTerminal(o.OrderState));
				Order target = ours.FirstOrDefault(o => o.Name == "T:" + clientId && !IsTerminal(o.OrderState));
				if (stop == null) return Fail(ours.Count == 0 ? "no trade with that client_id" : "the trade has no working stop to move");

				Instrument instrument = stop.Instrument;
				// Makes sure the instrument is subscribed, so bid and ask can be read.
				SeriesFor(instrument);
				MarketData data = instrument.MarketData;
				// A missing bid or ask is passed on as NaN.
				double bid = data != null && data.Bid != null ? data.Bid.Price : double.NaN;
				double ask = data != null && data.Ask != null ? data.Ask.Price : double.NaN;
				// A Sell stop protects a long; any other stop action is read as a short.
				bool isLong = stop.OrderAction == OrderAction.Sell;
				double currentStop = stop.StopPrice;
				double currentTarget = target != null ? target.LimitPrice : double.NaN;
				// A non-null text refuses the whole move and nothing is changed.
				string refusal = DalledorExitMove.Refusal(isLong, currentStop, newStop, currentTarget, newTarget, bid, ask, instrument.MasterInstrument.TickSize);
				if (refusal != null) { Note("move_exits " + clientId + " " + refusal); return Fail(refusal); }

				List<Order> toChange = new List<Order>();
				// A price equal to the current one is left out of the change.
				if (!double.IsNaN(newStop) && newStop != currentStop) { stop.StopPriceChanged = newStop; toChange.Add(stop); }
				if (!double.IsNaN(newTarget) && newTarget != currentTarget) { target.LimitPriceChanged = newTarget; toChange.Add(target); }
				// A price that was not asked for counts as already in place. Example: a new stop
				// only compares the stop's price.
				Func<bool> landed = () => (double.IsNaN(newStop) || stop.StopPrice == newStop) && (double.IsNaN(newTarget) || target.LimitPrice == newTarget);
				// Both changes go in one Change call, and the wait is skipped when nothing
				// changed.
				if (toChange.Count > 0) { account.Change(toChange); WaitFor(landed, 5); }
				// Not confirmed means the change was sent but the orders did not yet show the new
				// prices.
				bool moved = landed();
				Note("move_exits " + clientId + ": stop " + currentStop.ToString(Invariant) + " -> " + stop.StopPrice.ToString(Invariant)
					+ (target != null ? ", target " + currentTarget.ToString(Invariant) + " -> " + target.LimitPrice.ToString(Invariant) : "") + (moved ? "" : " (not confirmed yet)"));
				return Ok(new Dictionary<string, object> { { "status", moved ? "moved" : "not_confirmed" }, { "stop", Row(stop) }, { "target", target != null ? Row(target) : null } });
			}
		}

		// Flattens every instrument that has a position or a working order, then reports what is left.
		private Dictionary<string, object> Flatten(Account account, double waitSeconds)
		{
			// Watched limit entries are forgotten first, so no exit is attached after the flatten.
			ForgetLimits("flatten");
			// Example: no value gives 20 seconds, 0 gives 1, 45 gives 30.
			double wait = double.IsNaN(waitSeconds) ? 20 : Math.Max(1, Math.Min(30, waitSeconds));
			// Every instrument with a non-flat position or a working order on this account, each
			// listed once.
			List<Instrument> involved = Copy(account.Positions).Where(p => p.MarketPosition != MarketPosition.Flat && p.Quantity != 0).Select(p => p.Instrument)
				.Concat(Working(account).Select(o => o.Instrument)).Distinct().ToList();
			// Flatten is called only when there is something to close, but the wait below still
			// runs.
			if (involved.Count > 0) account.Flatten(involved);
			// Waits until no working orders and no open positions remain, or the time is up.
			WaitFor(() => Working(account).Count == 0 && !Copy(account.Positions).Any(p => p.MarketPosition != MarketPosition.Flat && p.Quantity != 0), wait);

			List<object> leftPositions = Copy(account.Positions).Where(p => p.MarketPosition != MarketPosition.Flat && p.Quantity != 0)
				.Select(p => (object) new Dictionary<string, object> { { "instrument", p.Instrument.FullName }, { "side", p.MarketPosition.ToString() }, { "qty", p.Quantity } }).ToList();
			List<object> leftOrders = Working(account).Select(o => (object) o.OrderId).ToList();
			Note("flatten: instruments " + involved.Count + ", positions left " + leftPositions.Count + ", orders left " + leftOrders.Count);
			// Flat is true only when both lists are empty.
			return Ok(new Dictionary<string, object> { { "flat", leftPositions.Count == 0 && leftOrders.Count == 0 }, { "remaining_positions", leftPositions }, { "remaining_orders", leftOrders } });
		}

		/// <summary>
		/// One cached live minute-bar feed for an instrument. Sync guards Rows, Error and
		/// LastUpdateUtc, and Done is set once, when the first answer arrives or the request fails.
		/// </summary>
		private sealed class Series
		{
			/// <summary>
			/// Taken only briefly, always while seriesByName is already held or from a request
			/// callback.
			/// </summary>
			public readonly object Sync = new object();
			public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
			/// <summary>
			/// Indexed by bar index, with null entries as padding until a bar arrives.
			/// </summary>
			public readonly List<double[]> Rows = new List<double[]>();
			public BarsRequest Request;
			/// <summary>
			/// Null while healthy; any value makes SeriesFor reopen the series.
			/// </summary>
			public string Error;
			/// <summary>
			/// Set when the object is built, so SeriesFor's stale test can tell a new series from a
			/// silent one.
			/// </summary>
			public DateTime CreatedUtc = DateTime.UtcNow;
			public DateTime LastUpdateUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// Exact, case-sensitive names, used by the account checks, Health's accounts list and
		/// KeeperConnect's settings lookup.
		/// </summary>
		private static readonly HashSet<string> AllowedAccounts = new HashSet<string>(StringComparer.Ordinal) { "Sim101", "DEMO1234567" };

		/// <summary>
		/// One limit entry waiting for its fill, created by PlaceLimit and removed by WatchLimits,
		/// ForgetLimits or Stop.
		/// </summary>
		private sealed class PendingLimit
		{
			public Account Account;
			public Instrument Instrument;
			public Order Entry;
			public string ClientId;
			public bool IsLong;
			public double StopPrice;
			public double TargetPrice;
			public DateTime CancelAtUtc;
			/// <summary>
			/// Set only under limitGate, so at most one cancel is sent per entry.
			/// </summary>
			public bool CancelSent;
		}

		/// <summary>
		/// Used for numbers and time stamps so the output is the same in every machine culture.
		/// </summary>
		private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
		/// <summary>
		/// The Unix epoch in UTC, the zero point of every time value in replies.
		/// </summary>
		private static readonly DateTime EpochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// Static lock that makes StartOnce run one caller at a time.
		/// </summary>
		private static readonly object Gate = new object();
	}
}
