/*
 * Builds one space-separated access-log line describing a single client command and its reply.
 */
namespace SharpFtpServer.Internal
{
	internal sealed class FtpLogEntry
	{
		public string ClientIp { private get; set; }
		public string ClientUsername { private get; set; }
		public string CommandCode { private get; set; }
		public string CommandParameters { private get; set; }
		public int ResponseCode { private get; set; }
		public string CountOfBytes { private get; set; }
		public string ServerPort { private get; set; }

		/// <summary>
		/// The getters are private, so this is the only reader. A null username, byte count or
		/// port, or blank parameters, print as a dash so every column keeps its position.
		/// </summary>
		public override string ToString()
			=> string.Join(" ",
						   ClientIp,
						   ClientUsername ?? "-",
						   CommandCode,
						   !string.IsNullOrWhiteSpace(CommandParameters) ? CommandParameters : "-",
						   ResponseCode,
						   CountOfBytes ?? "-",
						   ServerPort ?? "-");
	}
}
