/*
 * Creates the internal server behind the public interface, passing the optional log router.
 */
namespace SharpFtpServer {
    public static class FtpServerFactory {
        public static IFtpServer CreateFtpServer(ILogFileRouter log = null) {
            return new Internal.FtpServer(log);
        }
    }
}
