/*
 * Receives error and informational log entries, passed as arbitrary objects.
 */
namespace SharpFtpServer
{
	public interface ILogFileRouter
	{
		void Error(object entry);
		void Info(object entry);
	}
}
