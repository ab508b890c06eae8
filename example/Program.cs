/*
 * Runs an FTP server that logs to the console, with one named user rooted in a folder named after
 * them under the root and an anonymous user rooted in its public folder.
 */
using System;
using System.IO;
using SharpFtpServer;

namespace Example
{
	// Usage: <port> <root> <user> <password>; press Enter to stop.
	internal static class Program
	{
		private static void Main(string[] args)
		{
			// The using block disposes the server once Enter is read.
			using (var server = FtpServerFactory.CreateFtpServer(new ConsoleLog()))
			{
				server.AddFtpUser(args[2], args[3], Path.Combine(args[1], args[2]));
				server.AddAnonymousFtpUser(Path.Combine(args[1], "public"));
				server.Start(int.Parse(args[0]));
				Console.ReadLine();
			}
		}

		private sealed class ConsoleLog : ILogFileRouter
		{
			public void Error(object entry) => Console.Error.WriteLine(entry);

			public void Info(object entry) => Console.WriteLine(entry);
		}
	}
}
