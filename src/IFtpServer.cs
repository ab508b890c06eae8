/*
 * Public contract for starting and stopping the server and registering its accounts.
 */
using System;

namespace SharpFtpServer
{
	public interface IFtpServer : IDisposable
	{
		int Start(int requestedPort);
		void Stop();
		void AddFtpUser(string username, string password, string rootDirectoryPath);
		void AddAnonymousFtpUser(string rootDirectoryPath);
	}
}
