/*
 * Holds one login's name, password, root directory and anonymous flag.
 */
namespace SharpFtpServer.Internal
{
	internal sealed class FtpUser
	{
		public string Username { get; set; }
		public string Password { get; set; }
		public string RootDirectory { get; set; }
		public bool IsAnonymous { get; set; }
	}
}
