/*
 * Exercises the FTP server end to end over loopback, with checks on reply codes, files on disk and
 * recorded log entries. xUnit builds a new instance for each test, so every test gets its own
 * server, on a port the system picks. That server has one named user and an anonymous user, both
 * under a random temporary folder. The constructor starts the server, tests drive it through
 * FtpClient, and Dispose stops the server and deletes the folder. Log checks that depend on
 * connection events poll through Logged, because those entries can appear after the client's calls
 * have returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SharpFtpServer.Tests
{
	public sealed class FtpServerTests : IDisposable
	{
		/// <summary>
		/// A random folder per instance keeps tests from seeing each other's files.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "ftp-tests-" + Path.GetRandomFileName());
		private readonly RecordingLog log = new RecordingLog();
		private readonly IFtpServer server;
		private readonly int port;

		public FtpServerTests()
		{
			server = FtpServerFactory.CreateFtpServer(log);
			server.AddFtpUser("user", "secret", UserRoot);
			server.AddAnonymousFtpUser(PublicRoot);
			// Port 0 lets the system choose a free port; Start returns the bound port, which every
			// client in these tests connects to.
			port = server.Start(0);
		}

		private string UserRoot => Path.Combine(root, "user");
		private string PublicRoot => Path.Combine(root, "public");

		public void Dispose()
		{
			server.Dispose();
			// The delete is recursive, so it also removes the user and public folders that the
			// tests write into without creating.
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Fails the test unless PASS draws 230; the defaults are the named user added in the
		/// constructor.
		/// </summary>
		private FtpClient LoggedIn(string username = "user", string password = "secret")
		{
			var client = new FtpClient(port);
			Assert.StartsWith("230 ", client.Login(username, password));
			return client;
		}

		/// <summary>
		/// Polls the info entries for up to 5000 ms and returns false on timeout, for entries that
		/// are not yet recorded when the client side finishes.
		/// </summary>
		private bool Logged(Func<string, bool> match)
			=> SpinWait.SpinUntil(() => log.Infos.Any(match), 5000);

		[Fact]
		public void Host_StartsOnceListensAndGreetsUntilStopped()
		{
			Assert.NotEqual(0, port);
			// A second Start while the server is running returns the same port instead of binding
			// again.
			Assert.Equal(port, server.Start(0));
			Assert.Contains(log.Infos, entry => entry.Contains(port.ToString()));
			using (var client = new FtpClient(port))
				Assert.StartsWith("220 ", client.Greeting);

			server.Stop();
			// After Stop nothing listens on the port, so the connect attempt throws.
			Assert.Throws<SocketException>(() => new FtpClient(port));
		}

		[Fact]
		public void Shutdown_ClosesOpenConnectionsAndRefusesStart()
		{
			using (var client = LoggedIn())
			{
				server.Dispose();
				// Disposing the server while a session is open closes it: the client's next read
				// hits end of stream and returns null.
				Assert.Null(client.Read());
				Assert.True(Logged(entry => entry.StartsWith("Client disconnected") && entry.EndsWith(client.EndPoint)));
			}

			Assert.Throws<ObjectDisposedException>(() => server.Start(0));
		}

		[Fact]
		public void Login_FollowsUserThenPassword()
		{
			// AddFtpUser has already created the user's folder.
			Assert.True(Directory.Exists(UserRoot));
			using (var client = new FtpClient(port))
			{
				// Before login commands get 530, PASS without a preceding USER gets 503, and a
				// wrong password gets 530, after which USER starts over.
				Assert.StartsWith("530 ", client.Send("PWD"));
				Assert.StartsWith("503 ", client.Send("PASS secret"));
				Assert.StartsWith("530 ", client.Login("user", "wrong"));
				Assert.StartsWith("331 ", client.Send("USER user"));
				Assert.StartsWith("230 ", client.Send("PASS secret"));
				Assert.StartsWith("257 ", client.Send("PWD"));
			}
		}

		[Fact]
		public void AddFtpUser_RefusesBlankAndDuplicateArguments()
		{
			// Blank and empty strings throw ArgumentNullException just as null does, while a name
			// already added throws ArgumentException naming that user.
			Assert.Throws<ArgumentNullException>(() => server.AddFtpUser(" ", "p", UserRoot));
			Assert.Throws<ArgumentNullException>(() => server.AddFtpUser("other", "", UserRoot));
			Assert.Throws<ArgumentNullException>(() => server.AddFtpUser("other", "p", null));
			var duplicate = Assert.Throws<ArgumentException>(() => server.AddFtpUser("user", "p", UserRoot));
			Assert.Contains("user", duplicate.Message);
		}

		[Fact]
		public void Anonymous_MayListAndDownloadButNotChange()
		{
			File.WriteAllText(Path.Combine(PublicRoot, "read.me"), "public");
			Directory.CreateDirectory(Path.Combine(PublicRoot, "dir"));
			using (var client = LoggedIn("anonymous", "guest@example.org"))
			{
				Assert.EndsWith("read.me", Encoding.UTF8.GetString(client.Download("LIST").Data).Trim());
				Assert.Equal("public", Encoding.UTF8.GetString(client.Download("RETR read.me").Data));
				// STOR is refused with 532 before any data connection is opened, and the other
				// changes get 550; the checks after the session confirm the disk is unchanged.
				Assert.StartsWith("532 ", client.Send("STOR new.txt"));
				Assert.StartsWith("550 ", client.Send("MKD new"));
				Assert.StartsWith("550 ", client.Send("DELE read.me"));
				Assert.StartsWith("550 ", client.Send("RMD dir"));
			}

			Assert.True(File.Exists(Path.Combine(PublicRoot, "read.me")));
			Assert.True(Directory.Exists(Path.Combine(PublicRoot, "dir")));
			Assert.False(Directory.Exists(Path.Combine(PublicRoot, "new")));
		}

		[Fact]
		public void Navigate_StaysInsideTheRoot()
		{
			Directory.CreateDirectory(Path.Combine(UserRoot, "a", "b"));
			using (var client = LoggedIn())
			{
				// Paths are shown relative to the user's root, which appears as /.
				Assert.Equal("257 \"/\" is the pathname.", client.Send("PWD"));
				// Climbing above the root with .. is refused with 550, both from the root and from
				// two levels down.
				Assert.StartsWith("550 ", client.Send("CWD .."));
				Assert.StartsWith("250 ", client.Send("CWD a"));
				Assert.StartsWith("250 ", client.Send("CWD b"));
				Assert.StartsWith("257 \"/a/b\"", client.Send("PWD"));
				Assert.StartsWith("550 ", client.Send("CWD missing"));
				Assert.StartsWith("550 ", client.Send("CWD ../../.."));
				Assert.StartsWith("250 ", client.Send("CWD /"));
				Assert.StartsWith("257 \"/\"", client.Send("PWD"));
			}
		}

		[Fact]
		public void Passive_AcceptsDataOnlyFromTheClientsAddress()
		{
			File.WriteAllText(Path.Combine(UserRoot, "f.txt"), "x");
			using (var client = LoggedIn())
			{
				// The reply carries four address bytes, then the port as high and low byte: for
				// (127,0,0,1,195,80) the port is 195*256+80 = 50000.
				var pasv = Regex.Match(client.Send("PASV"), @"^227 .*\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
				Assert.True(pasv.Success);
				Assert.Equal("127.0.0.1", string.Join(".", Enumerable.Range(1, 4).Select(i => pasv.Groups[i].Value)));
				var pasvPort = int.Parse(pasv.Groups[5].Value) * 256 + int.Parse(pasv.Groups[6].Value);

				using (var stranger = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
				{
					stranger.Connect(IPAddress.Loopback, pasvPort);
					using (var data = client.OpenExtendedPassive())
					{
						// EPSV reuses the PASV port, so the stranger, which connected first, was
						// not taken as this session's data connection.
						Assert.Equal(pasvPort, ((IPEndPoint)data.Client.RemoteEndPoint).Port);
						Assert.StartsWith("150 ", client.Send("RETR f.txt"));
						Assert.Equal('x', data.GetStream().ReadByte());
						// The stranger's read returns 0 (end of stream), so the server closed that
						// connection without sending it file data.
						Assert.Equal(0, stranger.GetStream().Read(new byte[1], 0, 1));
						Assert.StartsWith("226 ", client.Read());
					}
				}
			}
		}

		[Fact]
		public void Upload_WritesTheReceivedBytes()
		{
			// The seeded bytes are compared whole against the stored file after the session.
			var bytes = new byte[100000];
			new Random(1).NextBytes(bytes);
			using (var client = LoggedIn())
			{
				// STOR before any passive data connection is opened draws 450.
				Assert.StartsWith("450 ", client.Send("STOR early.bin"));
				var (opening, closing) = client.Upload("STOR b.bin", bytes);
				Assert.StartsWith("150 ", opening);
				Assert.StartsWith("226 ", closing);
			}

			Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(UserRoot, "b.bin")));
		}

		[Fact]
		public void Download_SendsTheFilesBytes()
		{
			File.WriteAllText(Path.Combine(UserRoot, "a.txt"), "hello, world!");
			using (var client = LoggedIn())
			{
				var (opening, data, closing) = client.Download("RETR a.txt");
				Assert.StartsWith("150 ", opening);
				Assert.Equal("hello, world!", Encoding.UTF8.GetString(data));
				Assert.StartsWith("226 ", closing);
				// A missing file gets 550 on the control connection.
				Assert.StartsWith("550 ", client.Send("RETR missing.txt"));
			}
		}

		[Fact]
		public void Size_AnswersTheLengthInBytes()
		{
			File.WriteAllText(Path.Combine(UserRoot, "a.txt"), "hello, world!");
			using (var client = LoggedIn())
			{
				// "hello, world!" is 13 bytes, so the reply is 213 13; a missing file gets 450
				// here, where RETR answers 550.
				Assert.Equal("213 13", client.Send("SIZE a.txt"));
				Assert.StartsWith("450 ", client.Send("SIZE missing.txt"));
			}
		}

		[Fact]
		public void List_SendsFoldersThenFilesAsUnixLines()
		{
			Directory.CreateDirectory(Path.Combine(UserRoot, "dirA"));
			File.WriteAllText(Path.Combine(UserRoot, "f.txt"), "12345");
			using (var client = LoggedIn())
			{
				var (opening, data, closing) = client.Download("LIST");
				Assert.StartsWith("150 ", opening);
				Assert.StartsWith("226 ", closing);
				// The first byte is d, so the folder line comes first; each line may keep a
				// trailing \r after splitting on \n, hence \r? in the patterns.
				Assert.Equal((byte)'d', data[0]);
				var lines = Encoding.UTF8.GetString(data).Split('\n', StringSplitOptions.RemoveEmptyEntries);
				Assert.Equal(2, lines.Length);
				Assert.Matches(@"^drwxr-xr-x .* dirA\r?$", lines[0]);
				// The size field 5 is the byte length of "12345".
				Assert.Matches(@"^-rw-r--r-- .* 5 .* f\.txt\r?$", lines[1]);
			}
		}

		[Fact]
		public void Manage_CreatesAndRemovesFilesAndFolders()
		{
			using (var client = LoggedIn())
			{
				Assert.StartsWith("257 \"/d\"", client.Send("MKD d"));
				Assert.True(Directory.Exists(Path.Combine(UserRoot, "d")));
				File.WriteAllText(Path.Combine(UserRoot, "d", "inner.txt"), "x");
				File.WriteAllText(Path.Combine(UserRoot, "f.txt"), "x");
				Assert.StartsWith("250 ", client.Send("DELE f.txt"));
				Assert.StartsWith("250 ", client.Send("RMD d"));
				// A path leaving the root is refused with 450, and the check after the session
				// shows nothing was created beside the user folder.
				Assert.StartsWith("450 ", client.Send("MKD ../outside"));
				// "MKD " and the x's fill 127 bytes, so the two bytes of é arrive in two reads of 128.
				var name = new string('x', 123) + "é";
				// The echoed name arrives intact, so the two halves of é are decoded together and
				// not read by read.
				Assert.StartsWith($"257 \"/{name}\"", client.Send("MKD " + name));
			}

			Assert.False(File.Exists(Path.Combine(UserRoot, "f.txt")));
			Assert.False(Directory.Exists(Path.Combine(UserRoot, "d")));
			Assert.False(Directory.Exists(Path.Combine(root, "outside")));
		}

		[Fact]
		public void Session_AnswersTypeOptsUnknownAndQuit()
		{
			using (var client = LoggedIn())
			{
				Assert.StartsWith("200 ", client.Send("TYPE A"));
				Assert.StartsWith("200 ", client.Send("TYPE I"));
				Assert.StartsWith("504 ", client.Send("TYPE E"));
				Assert.StartsWith("200 ", client.Send("OPTS UTF8 ON"));
				// NOOP is answered 502, not implemented.
				Assert.StartsWith("502 ", client.Send("NOOP"));
				// Two commands in one read get a reply each.
				Assert.StartsWith("200 ", client.Send("TYPE A\r\nPWD"));
				Assert.StartsWith("257 ", client.Read());
				// After the 221 reply the server closes the connection, so the next read returns
				// null.
				Assert.StartsWith("221 ", client.Send("QUIT"));
				Assert.Null(client.Read());
			}

			using (var client = LoggedIn())
			{
				// OPTS UTF8 without ON gets 501, and the server then closes the connection.
				Assert.StartsWith("501 ", client.Send("OPTS UTF8"));
				Assert.Null(client.Read());
			}
		}

		[Fact]
		public void Log_RecordsCommandsTransfersConnectionsAndErrors()
		{
			Directory.CreateDirectory(Path.Combine(UserRoot, "folder"));
			string endPoint;
			using (var client = LoggedIn())
			{
				endPoint = client.EndPoint;
				client.Upload("STOR up.txt", Encoding.UTF8.GetBytes("12345"));
				var listed = client.Download("LIST").Data.Length;
				// STOR onto an existing folder name opens the transfer and then closes it with
				// 426; this is the single error the log is expected to hold.
				Assert.StartsWith("426 ", client.Download("STOR folder").Closing);
				client.Send("QUIT");

				// Each entry holds the end point, user, command, argument, reply code, byte count
				// and one more field, with - where empty; the named user's password is masked.
				Assert.Contains($"{endPoint} user USER user 331 - -", log.Infos);
				Assert.Contains($"{endPoint} user PASS ****** 230 - -", log.Infos);
				// For EPSV the last field carries the data port.
				Assert.Contains(log.Infos, entry => Regex.IsMatch(entry, $@"^{Regex.Escape(endPoint)} user EPSV - 229 - \d+$"));
				Assert.Contains($"{endPoint} user STOR up.txt 150 - -", log.Infos);
				// Completion of the upload is logged as STOR with no argument, reply 226 and the 5
				// bytes received.
				Assert.Contains($"{endPoint} user STOR - 226 5 -", log.Infos);
				Assert.Contains($"{endPoint} user LIST - 226 {listed} -", log.Infos);
				Assert.Single(log.Errors);
			}

			// Connect and disconnect entries end with the client end point and are polled for,
			// since they can be recorded after QUIT returns.
			Assert.True(Logged(entry => entry.StartsWith("Client connected") && entry.EndsWith(endPoint)));
			Assert.True(Logged(entry => entry.StartsWith("Client disconnected") && entry.EndsWith(endPoint)));

			using (var client = LoggedIn("anonymous", "guest@example.org"))
				Assert.Contains($"{client.EndPoint} anonymous PASS guest@example.org 230 - -", log.Infos);
		}
	}
}
