/*
 * Runs a TCP listener on all IPv6 and IPv4 addresses and accepts clients through a self-rearming
 * asynchronous loop. Each accepted socket goes to a new FtpClientConnection that shares the
 * server's user store and log. That connection is tracked in a list while open and removed when it
 * raises Disposed. Stop ends the loop by clearing the listening flag, and Dispose additionally
 * disposes the connections still open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SharpFtpServer.Properties;

namespace SharpFtpServer.Internal
{
	internal sealed class FtpServer : IFtpServer
	{
		private static readonly object ListLock = new object();
		private readonly ILogFileRouter log;
		private readonly List<FtpClientConnection> connections = new List<FtpClientConnection>();
		private readonly FtpUserStore userStore = new FtpUserStore();
		private IPEndPoint localEndPoint;
		private TcpListener listener;
		private bool disposed;
		private bool listening;
		private int port;

		public FtpServer(ILogFileRouter log) => this.log = log;

		public int Start(int requestedPort)
		{
			if (disposed)
				throw new ObjectDisposedException(nameof(FtpServer));

			// A repeated Start while running keeps the existing listener and returns its port,
			// ignoring requestedPort.
			if (listening)
				return port;

			localEndPoint = new IPEndPoint(IPAddress.IPv6Any, requestedPort);
			listener = new TcpListener(localEndPoint);

			// Dual stack (IPv6 & IPv4)
			listener.Server.DualMode = true;
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			try
			{
				listener.Start();
			}
			catch (SocketException exc)
			{
				log?.Error(exc);
				throw;
			}

			// The port is read back after Start so that a requested port of 0 returns the port the
			// operating system actually assigned.
			port = ((IPEndPoint)listener.LocalEndpoint).Port;

			listening = true;
			log?.Info(string.Format(Resources.FtpServerListening, port));
			BeginAcceptTcpClient();

			return port;
		}

		public void Stop()
		{
			listening = false;
			listener?.Stop();
			listener = null;
		}

		public void AddFtpUser(string username, string password, string rootDirectoryPath)
			=> userStore.AddUser(username, password, rootDirectoryPath);

		public void AddAnonymousFtpUser(string rootDirectoryPath)
			=> userStore.AddAnonymousFtpUser(rootDirectoryPath);

		public void Dispose()
		{
			if (disposed)
				return;

			Stop();

			// Each connection removes itself under ListLock while holding its own lock, so they are
			// disposed outside ListLock.
			FtpClientConnection[] openConnections;
			lock (ListLock)
				openConnections = connections.ToArray();

			foreach (var connection in openConnections)
				connection.Dispose();

			disposed = true;
		}

		private void BeginAcceptTcpClient()
		{
			if (!listening)
				return;

			try
			{
				listener.BeginAcceptTcpClient(EndAcceptTcpClient, null);
			}
			catch (SocketException exc)
			{
				log?.Error(exc);
			}
		}

		private void EndAcceptTcpClient(IAsyncResult result)
		{
			// Stop closes the listener, which completes the pending accept; the cleared flag makes
			// that callback return without arming another accept.
			if (!listening)
				return;

			TcpClient client = null;

			try
			{
				client = listener.EndAcceptTcpClient(result);
			}
			catch (SocketException exc)
			{
				log?.Error(exc);
			}

			if (client != null)
			{
				var connection = new FtpClientConnection(userStore, log);
				connection.Disposed += ClientConnectionDisposed;

				lock (ListLock)
				{
					// Only connections whose HandleClient returns true are tracked and logged;
					// otherwise they are never added, so a later Disposed finds nothing to remove
					// and logs no disconnect.
					if (connection.HandleClient(client))
					{
						log?.Info(string.Format(Resources.ClientConnected, connection.RemoteIpEndPoint));
						connections.Add(connection);
					}
				}
			}

			// Arming the next accept here, even after a failed accept, keeps exactly one accept
			// pending until Stop.
			BeginAcceptTcpClient();
		}

		private void ClientConnectionDisposed(object sender, EventArgs e)
		{
			var clientConnection = (FtpClientConnection)sender;

			bool removed;

			lock (ListLock)
			{
				removed = connections.Remove(clientConnection);
			}
			// The check keeps a disconnect from being logged twice, or for a connection that was
			// never tracked.
			if (removed)
				log?.Info(string.Format(Resources.ClientDisconnected, clientConnection.RemoteIpEndPoint));
		}
	}
}
