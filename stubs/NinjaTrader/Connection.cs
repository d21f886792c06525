// Stand-in for NinjaTrader 8 (the host program, not rebuilt): connections and their status events.
// The host's status command drives them by hand.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.Cbi
{
	public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnecting, Disconnected }

	public enum ErrorCode { NoError, LogOnFailed, LoginExpired, Panic, UserAbort, OrderRejected }

	public sealed class ConnectOptions
	{
		public string Name { get; internal set; }
		public string Mode { get; internal set; }
		public bool IsDemo { get; internal set; }
	}

	public sealed class ConnectionStatusEventArgs : EventArgs
	{
		public Connection Connection { get; internal set; }
		public ConnectionStatus Status { get; internal set; }
		public ConnectionStatus PreviousStatus { get; internal set; }
		public ConnectionStatus PriceStatus { get; internal set; }
		public ErrorCode Error { get; internal set; }
		public string NativeError { get; internal set; }
	}

	public sealed class Connection
	{
		public static readonly List<Connection> Connections = new List<Connection>();
		public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

		public ConnectOptions Options { get; private set; }
		public ConnectionStatus Status { get; private set; }
		public ConnectionStatus PriceStatus { get; private set; }

		/// <summary>A connected connection of that name, as the user's own connect makes it.</summary>
		internal static Connection Open(string name, bool simulation)
		{
			Connection connection = new Connection { Options = new ConnectOptions { Name = name, Mode = simulation ? "Simulation" : "Live", IsDemo = simulation } };
			lock (Connections) Connections.Add(connection);
			return connection;
		}

		/// <summary>Sets the status and the price status, and raises the update with the previous one.</summary>
		internal void Report(ConnectionStatus status, ErrorCode error, string nativeError)
		{
			ConnectionStatus previous = Status;
			Status = PriceStatus = status;
			EventHandler<ConnectionStatusEventArgs> handler = ConnectionStatusUpdate;
			if (handler != null)
				handler(this, new ConnectionStatusEventArgs { Connection = this, Status = status, PreviousStatus = previous, PriceStatus = status, Error = error, NativeError = nativeError ?? string.Empty });
		}

		/// <summary>Brings the connection of that name back, through Connecting to Connected.</summary>
		public static Connection Connect(ConnectOptions options)
		{
			Connection connection;
			lock (Connections) connection = Connections.FirstOrDefault(c => c.Options.Name == options.Name);
			if (connection == null) return null;
			connection.Report(ConnectionStatus.Connecting, ErrorCode.NoError, null);
			connection.Report(ConnectionStatus.Connected, ErrorCode.NoError, null);
			return connection;
		}

		public void Disconnect()
		{
			Report(ConnectionStatus.Disconnecting, ErrorCode.NoError, null);
			Report(ConnectionStatus.Disconnected, ErrorCode.NoError, null);
		}
	}
}
