using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// The phase the reconnect policy believes the connection to be in.
	/// </summary>
	internal enum KeeperPhase { Unknown, Up, Lost, Trying, Waiting, Stopped, Idle, Connecting }

	/// <summary>
	/// The connection's state as the policy reads it from NinjaTrader's status.
	/// </summary>
	internal enum LinkState { Unknown, Connected, Connecting, Lost, Disconnecting, Disconnected }

	/// <summary>
	/// Why the connection went down, mildest first. The policy keeps the greatest one seen, so an
	/// unknown code cannot hide a network fault, neither can hide a refused login, and nothing hides
	/// a cancelled login.
	/// </summary>
	internal enum LinkError { None, Other, Network, Panic, Login, Abort }

	/// <summary>
	/// What the policy asks the add-on to do to the connection next.
	/// </summary>
	internal enum KeeperAction { None, Connect, Disconnect }

	/// <summary>
	/// The whole decision: which state the add-on believes itself to be in, why, and when it
	/// next tries. It holds no clock of its own, so every transition can be exercised with a
	/// made-up <c>now</c>.
	/// </summary>
	internal sealed class ReconnectPolicy
	{
		// How long a lost connection is left before it is let go, the longest a try is left
		// before the connect is declared dead, and how long letting go may take.
		public const double StuckLostSeconds = 600;
		public const double TryTimeoutSeconds = 120;
		public const double LetGoTimeoutSeconds = 120;
		public const int MaxTriesPerHour = 12;
		public const double SlowDelaySeconds = 900;
		public const int LoginFailuresBeforeStop = 3;

		// Spacing between tries for the first twelve; later tries use the slow delay.
		private static readonly double[] Delays = new double[] { 30, 60, 120, 300, 300, 300, 300, 300, 300, 300, 300, 300 };

		// Native connect messages that read as a local or transient network fault rather
		// than a credential refusal.
		private static readonly string[] NetworkWords = new string[]
		{
			"unable to connect to the remote server",
			"remote name could not be resolved",
			"name resolution",
			"no such host",
			"network is unreachable",
			"no route to host",
			"timed out", "timeout",
			"connection attempt failed",
			"actively refused",
			"forcibly closed",
			"unable to read data from the transport",
			"underlying connection was closed",
			"service unavailable",
			"bad gateway",
			"gateway timeout"
		};

		public KeeperPhase Phase { get; private set; }
		public int Changes { get; private set; }
		public int Tries { get { return tries; } }
		public int Reconnects { get { return reconnects; } }
		public string LastResult { get { return lastResult; } }

		private DateTime phaseSince = DateTime.MinValue;
		private DateTime lostSince = DateTime.MinValue;
		private DateTime nextTry = DateTime.MinValue;
		private DateTime lastTry = DateTime.MinValue;
		private DateTime letGoAt = DateTime.MinValue;
		private readonly List<DateTime> tryLog = new List<DateTime>();
		private LinkError seenError = LinkError.None;
		private LinkState lastState = LinkState.Unknown;
		private bool weLetGo;
		private int tries;
		private int loginFailures;
		private int reconnects;
		private string lastResult = string.Empty;

		// ------------------------------------------------------------------ events

		public void Observe(DateTime now, LinkState state, LinkError error)
		{
			lastState = state;
			// Keeps the greatest error by enum order until something clears it, so a later, milder
			// error cannot hide an earlier one.
			if (error > seenError) seenError = error;

			switch (state)
			{
				case LinkState.Connected:
					CameUp(now);
					seenError = LinkError.None;
					break;
				case LinkState.Lost:
					WentLost(now);
					break;
				// These states only update lastState, which the Waiting branch of Next reads.
				case LinkState.Disconnecting:
				case LinkState.Connecting:
					break;
				case LinkState.Disconnected:
					WentDown(now);
					break;
			}
		}

		public void Poll(DateTime now, LinkState state)
		{
			lastState = state;
			switch (Phase)
			{
				case KeeperPhase.Unknown:
					if (state == LinkState.Connected) CameUp(now);
					else if (state == LinkState.Lost) WentLost(now);
					else if (state == LinkState.Disconnected || state == LinkState.Unknown)
						Become(KeeperPhase.Idle, now, "not connected when the add-on started; left alone");
					// Poll only repairs transitions that Observe missed. It never plans a try.
					break;

				case KeeperPhase.Up:
					// We missed the going-down itself.
					if (state == LinkState.Lost) WentLost(now);
					break;

				// Any phase past start-up except Up picks up a connection found already made.
				default:
					if (state == LinkState.Connected) CameUp(now);
					break;
			}
		}

		// ------------------------------------------------------------------ decision

		public KeeperAction Next(DateTime now, bool enabled)
		{
			if (!enabled) return KeeperAction.None;

			switch (Phase)
			{
				case KeeperPhase.Lost:
					if (weLetGo)
					{
						// After a Disconnect, NinjaTrader has this long to report Disconnected;
						// otherwise the policy stops.
						if ((now - letGoAt).TotalSeconds >= LetGoTimeoutSeconds)
							Become(KeeperPhase.Stopped, now, "NinjaTrader would not let go of the lost connection; stopped until someone connects by hand");
						return KeeperAction.None;
					}
					// At 600s lost, the caller is told to disconnect. Nothing changes here until
					// Did reports it.
					if ((now - lostSince).TotalSeconds >= StuckLostSeconds)
						return KeeperAction.Disconnect;
					return KeeperAction.None;

				case KeeperPhase.Waiting:
					// Nothing is tried while a connect is under way or done, nor before the planned time.
					if (lastState == LinkState.Connecting || lastState == LinkState.Connected) return KeeperAction.None;
					// TryAllowedAt also prunes the hourly log, so this call has a side effect.
					if (now < TryAllowedAt(now)) return KeeperAction.None;
					return KeeperAction.Connect;

				case KeeperPhase.Trying:
					if (weLetGo)
					{
						if ((now - letGoAt).TotalSeconds >= LetGoTimeoutSeconds)
							AttemptFailed(now);
						return KeeperAction.None;
					}
					// A try with no outcome after 120s is let go, and it gets another 120s to go
					// down.
					if ((now - lastTry).TotalSeconds >= TryTimeoutSeconds)
						return KeeperAction.Disconnect;
					return KeeperAction.None;

				default:
					return KeeperAction.None;
			}
		}

		public void Did(KeeperAction action, DateTime now)
		{
			if (action == KeeperAction.Connect)
			{
				// Next only suggests an action. The counters and phase move only when the caller
				// reports it here.
				tries++;
				lastTry = now;
				tryLog.Add(now);
				seenError = LinkError.None;
				weLetGo = false;
				Become(KeeperPhase.Trying, now, "try " + tries + " started");
			}
			else if (action == KeeperAction.Disconnect)
			{
				weLetGo = true;
				letGoAt = now;
			}
		}

		public void Failed(DateTime now, LinkError error)
		{
			// Failures reported while Waiting, Lost or Stopped are ignored.
			if (Phase != KeeperPhase.Trying) return;                // only a try of ours can fail
			if (error > seenError) seenError = error;
			AttemptFailed(now);
		}

		public void GiveUp(DateTime now, string why)
		{
			Become(KeeperPhase.Stopped, now, why);
		}

		public Dictionary<string, object> Describe(DateTime now)
		{
			return new Dictionary<string, object>
			{
				{ "phase", Phase.ToString().ToLowerInvariant() },
				{ "phase_seconds", phaseSince == DateTime.MinValue ? null : (object)Math.Round((now - phaseSince).TotalSeconds, 1) },
				{ "tries", tries },
				{ "reconnects", reconnects },
				{ "login_failures", loginFailures },
				{ "next_try_in", Phase == KeeperPhase.Waiting ? (object)Math.Max(0, Math.Round((TryAllowedAt(now) - now).TotalSeconds, 1)) : null },
				{ "last_result", lastResult }
			};
		}

		// ------------------------------------------------------------------ transitions

		private void WentLost(DateTime now)
		{
			// A Lost seen during Trying or Waiting is ignored, so an attempt in progress is not
			// turned back into a wait on NinjaTrader.
			if (Phase == KeeperPhase.Unknown || Phase == KeeperPhase.Up || Phase == KeeperPhase.Idle)
			{
				lostSince = now;
				seenError = LinkError.None;
				weLetGo = false;
				Become(KeeperPhase.Lost, now, "connection lost; NinjaTrader is retrying by itself");
			}
		}

		private void CameUp(DateTime now)
		{
			// Returning early leaves lastResult and Changes untouched on repeated Connected
			// reports.
			if (Phase == KeeperPhase.Up) return;                    // still up; said once already
			string said;
			switch (Phase)
			{
				case KeeperPhase.Trying:
					said = "reconnected on try " + tries;
					reconnects++;
					break;
				case KeeperPhase.Lost:
					said = "NinjaTrader recovered the connection by itself";
					break;
				case KeeperPhase.Waiting:
					said = "connected by hand while a try was planned";
					break;
				case KeeperPhase.Stopped:
					said = "connected by hand";
					break;
				default:
					said = "connected";
					break;
			}
			// Any successful connection, by hand or by a try, resets the backoff to its first
			// step.
			tries = 0;
			loginFailures = 0;
			seenError = LinkError.None;
			weLetGo = false;
			nextTry = DateTime.MinValue;
			Become(KeeperPhase.Up, now, said);
		}

		private void WentDown(DateTime now)
		{
			switch (Phase)
			{
				case KeeperPhase.Trying:
					AttemptFailed(now);
					break;
				case KeeperPhase.Up:
				case KeeperPhase.Lost:
					// Without our own let-go or a recorded error, the drop is taken as a hand
					// disconnect and is not retried.
					if (weLetGo || seenError == LinkError.Panic || seenError == LinkError.Login || seenError == LinkError.Network)
						GaveUp(now);
					else
						Become(KeeperPhase.Idle, now, "disconnected by hand (NinjaTrader gave no error); left alone");
					break;
				case KeeperPhase.Unknown:
					Become(KeeperPhase.Idle, now, "not connected when the add-on started; left alone");
					break;
			}
		}

		/// <summary>
		/// The connection went down after an error, or after the add-on let it go; the first
		/// try is planned.
		/// </summary>
		private void GaveUp(DateTime now)
		{
			string said = weLetGo
				? "the stuck connection was disconnected; a try is planned"
				: "NinjaTrader gave up on the connection; a try is planned";
			tries = 0;
			loginFailures = 0;
			seenError = LinkError.None;
			weLetGo = false;
			nextTry = now.AddSeconds(DelayBeforeTry(0));
			Become(KeeperPhase.Waiting, now, said);
		}

		private void AttemptFailed(DateTime now)
		{
			// The error is captured and then cleared, so the next try is judged only on its own
			// errors.
			LinkError said = seenError;
			seenError = LinkError.None;
			weLetGo = false;

			string text = "try " + tries + " failed" + (said == LinkError.None ? string.Empty : " (" + said + ")");
			// A cancelled login stops at once, whatever the failure count.
			if (said == LinkError.Abort)
			{
				Become(KeeperPhase.Stopped, now, text + "; the login was cancelled, so it stops until someone connects by hand");
				return;
			}
			// Only consecutive Login failures count. Any other outcome resets the streak, so
			// Login, Network, Login counts as one.
			loginFailures = said == LinkError.Login ? loginFailures + 1 : 0;
			if (loginFailures >= LoginFailuresBeforeStop)
			{
				Become(KeeperPhase.Stopped, now, text + "; " + loginFailures + " failed logins in a row, so it stops until someone connects by hand");
				return;
			}
			nextTry = now.AddSeconds(DelayBeforeTry(tries));
			Become(KeeperPhase.Waiting, now, text + "; the next try is planned");
		}

		private static double DelayBeforeTry(int triesMade)
		{
			return triesMade < Delays.Length ? Delays[triesMade] : SlowDelaySeconds;
		}

		/// <summary>True when a native connect message reads as a local or transient network fault.</summary>
		public static bool LooksLikeNetworkFailure(string nativeError)
		{
			// Null or empty text is never read as a network fault.
			if (string.IsNullOrEmpty(nativeError)) return false;
			// Lower-casing makes the match case-insensitive; every entry in NetworkWords is
			// already lower case.
			string text = nativeError.ToLowerInvariant();
			foreach (string word in NetworkWords)
				if (text.Contains(word)) return true;
			return false;
		}

		private DateTime TryAllowedAt(DateTime now)
		{
			// Entries exactly one hour old are already dropped.
			tryLog.RemoveAll(delegate (DateTime t) { return now - t >= TimeSpan.FromHours(1); });
			DateTime when = nextTry;
			if (tryLog.Count >= MaxTriesPerHour)
			{
				// Called twelve times in an hour so far; the thirteenth waits until the oldest
				// of those twelve falls out of the hour.
				DateTime rateLimit = tryLog[tryLog.Count - MaxTriesPerHour].AddHours(1);
				if (rateLimit > when) when = rateLimit;
			}
			return when;
		}

		private void Become(KeeperPhase phase, DateTime now, string text)
		{
			Phase = phase;
			phaseSince = now;
			lastResult = text;
			Changes++;
		}
	}
}
