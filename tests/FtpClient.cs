using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SharpFtpServer.Tests
{
	internal sealed class RecordingLog : ILogFileRouter
	{
		public ConcurrentQueue<string> Infos { get; } = new ConcurrentQueue<string>();
		public ConcurrentQueue<object> Errors { get; } = new ConcurrentQueue<object>();

		public void Error(object entry) => Errors.Enqueue(entry);

		public void Info(object entry) => Infos.Enqueue(entry.ToString());
	}

	/// <summary>
	/// A control connection as an FTP client holds it, one reply line per command.
	/// </summary>
	internal sealed class FtpClient : IDisposable
	{
		private readonly TcpClient control = new TcpClient { ReceiveTimeout = 10000 };
		private readonly StreamReader reader;

		public FtpClient(int port)
		{
			control.Connect(IPAddress.Loopback, port);
			reader = new StreamReader(control.GetStream(), Encoding.UTF8);
			Greeting = reader.ReadLine();
		}

		public string Greeting { get; }

		/// <summary>
		/// The client end point as the server logs it.
		/// </summary>
		public string EndPoint => "[::ffff:127.0.0.1]:" + ((IPEndPoint)control.Client.LocalEndPoint).Port;

		public string Send(string line)
		{
			var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
			control.GetStream().Write(bytes, 0, bytes.Length);
			return Read();
		}

		/// <summary>
		/// Null once the server has closed the connection.
		/// </summary>
		public string Read() => reader.ReadLine();

		public string Login(string username, string password)
		{
			Send("USER " + username);
			return Send("PASS " + password);
		}

		public TcpClient OpenExtendedPassive()
		{
			var port = int.Parse(Regex.Match(Send("EPSV"), @"^229 .*\(\|\|\|(\d+)\|\)").Groups[1].Value);
			var data = new TcpClient { ReceiveTimeout = 10000 };
			data.Connect(IPAddress.Loopback, port);
			return data;
		}

		/// <summary>
		/// Returns the 150 reply, the bytes received and the closing reply.
		/// </summary>
		public (string Opening, byte[] Data, string Closing) Download(string command)
		{
			using (var data = OpenExtendedPassive())
			{
				var opening = Send(command);
				var received = new MemoryStream();
				data.GetStream().CopyTo(received);
				return (opening, received.ToArray(), Read());
			}
		}

		public (string Opening, string Closing) Upload(string command, byte[] bytes)
		{
			string opening;
			using (var data = OpenExtendedPassive())
			{
				opening = Send(command);
				data.GetStream().Write(bytes, 0, bytes.Length);
			}

			return (opening, Read());
		}

		public void Dispose() => control.Dispose();
	}
}
