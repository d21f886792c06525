using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using NinjaTrader.Core;
using Xunit;

namespace TelviTor.Tests
{
	/// <summary>The tests that talk to the one running add-on share it and run one at a time.</summary>
	[CollectionDefinition("world", DisableParallelization = true)]
	public sealed class WorldCollection { }

	/// <summary>
	/// One NinjaTrader world for the whole run, started as the host starts it (Host.Start, then its
	/// main thread pumped by Host.Run), in a user data folder of its own.
	/// </summary>
	internal static class World
	{
		internal static readonly string UserData = Path.Combine(Path.GetTempPath(), "telvitor-tests-" + Guid.NewGuid().ToString("N"));
		internal static readonly DateTime EpochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// Bar end times of the history file "ES 06-27": three whole minutes, an hour apart.
		internal static readonly DateTime[] FileBarsUtc;
		private static readonly Lazy<string> token = new Lazy<string>(Start);
		private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

		static World()
		{
			DateTime now = DateTime.UtcNow;
			DateTime minute = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMinute));
			FileBarsUtc = new[] { minute.AddHours(-3), minute.AddHours(-2), minute.AddHours(-1) };
		}

		private static string Start()
		{
			// A bars file is read when its contract is first used, so it is written before the start.
			Directory.CreateDirectory(Path.Combine(UserData, "db", "minute"));
			File.WriteAllLines(Path.Combine(UserData, "db", "minute", "ES 06-27.csv"), FileBarsUtc.Select((end, i) =>
				TimeZoneInfo.ConvertTimeFromUtc(end, TimeZoneInfo.Local).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
				+ string.Format(CultureInfo.InvariantCulture, ",{0},{1},{2},{3},{4}", 5000 + i, 5002 + i, 4999 + i, 5001 + i, 10 + i)));
			Host.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelviTor.dll"), UserData);
			new Thread(() => Host.Run(new StringReader(string.Empty))) { IsBackground = true }.Start();
			return File.ReadAllText(Path.Combine(UserData, "telvitor.token")).Trim();
		}

		internal static string Token { get { return token.Value; } }

		/// <summary>One of the stand-in's console commands, run on its main thread.</summary>
		internal static string Command(string line)
		{
			Started();
			return Host.Command(line);
		}

		private static void Started()
		{
			if (token.Value.Length == 0) throw new InvalidOperationException("the add-on made no token");
		}

		/// <summary>Sends one request with the world's token: "cmd", then name and value pairs.</summary>
		internal static Dictionary<string, object> Send(string cmd, params object[] pairs)
		{
			Dictionary<string, object> request = new Dictionary<string, object> { { "token", Token }, { "cmd", cmd } };
			for (int i = 0; i < pairs.Length; i += 2) request[(string) pairs[i]] = pairs[i + 1];
			return Raw(json.Serialize(request));
		}

		/// <summary>
		/// One line out, one line back. The port may take up to a minute to free after an earlier
		/// run, and a new copy takes it over from the old one, so the server is waited for.
		/// </summary>
		internal static Dictionary<string, object> Raw(string line)
		{
			Started();
			DateTime until = DateTime.UtcNow.AddSeconds(90);
			while (true)
			{
				try
				{
					using (TcpClient client = new TcpClient("127.0.0.1", 36985))
					{
						NetworkStream stream = client.GetStream();
						byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
						stream.Write(bytes, 0, bytes.Length);
						string answer = new StreamReader(stream).ReadLine();
						if (answer != null) return json.Deserialize<Dictionary<string, object>>(answer);
					}
				}
				catch (Exception) when (DateTime.UtcNow < until) { }
				if (DateTime.UtcNow >= until) throw new TimeoutException("the add-on didn't answer");
				Thread.Sleep(250);
			}
		}

		internal static Dictionary<string, object> Ok(string cmd, params object[] pairs)
		{
			Dictionary<string, object> answer = Send(cmd, pairs);
			Assert.True((bool) answer["ok"], json.Serialize(answer));
			return answer;
		}

		internal static Dictionary<string, object> Part(this Dictionary<string, object> answer, string key)
		{
			return (Dictionary<string, object>) answer[key];
		}

		internal static List<Dictionary<string, object>> Rows(this Dictionary<string, object> answer, string key)
		{
			return ((System.Collections.ArrayList) answer[key]).Cast<Dictionary<string, object>>().ToList();
		}

		/// <summary>The answer's bar rows: [end epoch, open, high, low, close, volume].</summary>
		internal static List<double[]> Bars(this Dictionary<string, object> answer)
		{
			return ((System.Collections.ArrayList) answer["bars"]).Cast<System.Collections.ArrayList>()
				.Select(row => row.Cast<object>().Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
		}

		internal static double Number(this Dictionary<string, object> answer, string key)
		{
			return Convert.ToDouble(answer[key], CultureInfo.InvariantCulture);
		}

		internal static double Now()
		{
			return Math.Floor((DateTime.UtcNow - EpochStart).TotalSeconds);
		}

		internal static void WaitUntil(Func<bool> done, double seconds)
		{
			DateTime until = DateTime.UtcNow.AddSeconds(seconds);
			while (!done() && DateTime.UtcNow < until) Thread.Sleep(100);
		}

		internal static string Log()
		{
			return File.ReadAllText(Path.Combine(UserData, "log", "telvitor.log"));
		}
	}
}
