/*
 * Implements the FTP commands on top of ClientConnection, keeping per-connection login, root and
 * working directory, and one passive data listener. HandleCommand lets only USER, PASS and QUIT
 * through before login, dispatches the command, and logs one entry with the reply code. STOR, RETR
 * and LIST only record a pending operation and answer 150; the base class then calls
 * HandlePendingOperation, which accepts a data connection from the client's address, runs the
 * transfer and returns the final reply. Client paths pass through NormalizePath, which keeps them
 * inside the user's root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SharpFtpServer.Internal {
    internal sealed class FtpClientConnection : ClientConnection {
        private readonly Regex invalidPathChars = new Regex(
            string.Join("|", Path.GetInvalidPathChars().Select(c => $@"\u{(int) c:X4}")), RegexOptions.Compiled);

        private readonly FtpUserStore userStore;

        /// <summary>
        /// The only commands accepted before PASS succeeds; any other code gets 530 while
        /// currentUser is null.
        /// </summary>
        private readonly List<string> validCommandsForNotLoggedIn =
            new List<string> {FtpCommands.USER, FtpCommands.PASS, FtpCommands.QUIT};

        /// <summary>
        /// Set only to the root at login or to a directory path NormalizePath accepted.
        /// </summary>
        private string currentDirectoryPath;
        private FtpUser currentUser;
        /// <summary>
        /// Opened by the first PASV or EPSV and reused by later ones, so the port stays the same
        /// for the connection's life; Dispose stops it.
        /// </summary>
        private TcpListener passiveListener;
        /// <summary>
        /// Set by STOR, RETR or LIST and consumed by the next HandlePendingOperation, which clears
        /// it even when the transfer fails.
        /// </summary>
        private PendingOperationInfo pendingOperation;
        private string rootDirectoryPath;
        /// <summary>
        /// Name from the last USER; a failed PASS leaves it in place, so PASS can be resent.
        /// </summary>
        private string username;

        public FtpClientConnection(FtpUserStore userStore, ILogFileRouter log) : base(log) {
            this.userStore = userStore;
        }

        /// <summary>
        /// The log entry is built before dispatch with the user name known at that moment; the USER
        /// branch refreshes it and PASS rewrites the parameters.
        /// </summary>
        protected override Response HandleCommand(Command command) {
            var logEntry = new FtpLogEntry {
                ClientIp = RemoteIpEndPoint.ToString(), ClientUsername = username, CommandParameters = command.RawArguments,
                CommandCode = command.Code
            };

            Response response;
            // This gate is also why handlers below can read currentUser.IsAnonymous without a null
            // check.
            if (!validCommandsForNotLoggedIn.Contains(command.Code) && currentUser == null) {
                response = FtpResponses.NotLoggedIn;
            } else {
                switch (command.Code) {
                    case FtpCommands.USER:
                        response = User(command.RawArguments);
                        logEntry.ClientUsername = username;
                        break;
                    case FtpCommands.PASS:
                        response = Password(command.RawArguments, logEntry);
                        break;
                    case FtpCommands.TYPE:
                        response = Type(command.Arguments);
                        break;
                    case FtpCommands.CWD:
                        response = ChangeWorkingDirectory(command.RawArguments);
                        break;
                    case FtpCommands.STOR:
                        response = Store(command.RawArguments);
                        break;
                    case FtpCommands.RETR:
                        response = Retrieve(command.RawArguments);
                        break;
                    case FtpCommands.QUIT:
                        response = Quit();
                        break;
                    case FtpCommands.PASV:
                        response = Passive(logEntry);
                        break;
                    case FtpCommands.EPSV:
                        response = ExtendedPassive(logEntry);
                        break;
                    case FtpCommands.OPTS:
                        response = Options(command.Arguments);
                        break;
                    case FtpCommands.PWD:
                        response = PrintWorkingDirectory();
                        break;
                    case FtpCommands.SIZE:
                        response = Size(command.RawArguments);
                        break;
                    case FtpCommands.LIST:
                        response = List();
                        break;
                    case FtpCommands.MKD:
                        response = Mkdir(command.RawArguments);
                        break;
                    case FtpCommands.DELE:
                        response = Delete(command.RawArguments);
                        break;
                    case FtpCommands.RMD:
                        response = RemoveDirectory(command.RawArguments);
                        break;
                    default:
                        response = FtpResponses.NotImplemented;
                        break;
                }
            }

            logEntry.ResponseCode = response.Code;
            Log?.Info(logEntry);
            return response;
        }

        /// <summary>
        /// Runs right after the reply to each command. With no pending operation or no passive
        /// listener it returns null, which the base class skips.
        /// </summary>
        protected override Response HandlePendingOperation() {
            if (pendingOperation == null || passiveListener == null) {
                return null;
            }

            Response response;
            try {
                // The data client is disposed after every operation, so each transfer uses a fresh
                // connection on the same listener.
                using (var remoteClient = AcceptDataClient()) {
                    response = pendingOperation.Operation(remoteClient, pendingOperation.Arguments);
                }
            } catch (Exception ex) {
                Log?.Error(ex);
                response = FtpResponses.TransferAborted;
            } finally {
                pendingOperation = null;
            }

            return response;
        }

        protected override Response GetConnectedResponse() {
            return FtpResponses.ServiceReady;
        }

        /// <summary>
        /// Blocks until a data connection arrives from the control connection's address;
        /// connections from other addresses are closed and the wait goes on. The base class lock is
        /// held meanwhile, so no further commands are read until a matching client connects.
        /// </summary>
        private TcpClient AcceptDataClient() {
            while (true) {
                var client = passiveListener.AcceptTcpClient();
                var dataEndPoint = client.Client?.RemoteEndPoint as IPEndPoint;
                if (dataEndPoint != null && IsSameAddress(dataEndPoint.Address, RemoteIpEndPoint.Address)) {
                    return client;
                }

                client.Dispose();
            }
        }

        /// <summary>
        /// Unwraps IPv4-mapped IPv6 addresses on both sides, so a peer shown in mapped form on one
        /// socket and plain IPv4 on the other still counts as the same address.
        /// </summary>
        private static bool IsSameAddress(IPAddress first, IPAddress second) {
            if (first.IsIPv4MappedToIPv6) {
                first = first.MapToIPv4();
            }

            if (second.IsIPv4MappedToIPv6) {
                second = second.MapToIPv4();
            }

            return first.Equals(second);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                passiveListener?.Stop();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Checks only that exactly two arguments were given: "OPTS UTF8 ON" gets 200, "OPTS UTF8"
        /// gets 501; the values are not acted on.
        /// </summary>
        private static Response Options(IReadOnlyCollection<string> arguments) {
            return arguments.Count == 2 ? FtpResponses.Okay : FtpResponses.SyntaxError;
        }

        /// <summary>
        /// While logged in, USER answers 230 and keeps the stored name; otherwise the raw argument
        /// text becomes the name.
        /// </summary>
        private Response User(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            } else if (currentUser != null) {
                return FtpResponses.LoggedIn;
            }

            username = arguments;
            return FtpResponses.UserOk;
        }

        /// <summary>
        /// Checks run in order: empty password 501, already logged in 230, no prior USER 503,
        /// rejected credentials 530. A null result from ValidateUser means rejection; on success
        /// the user's root becomes both root and working directory.
        /// </summary>
        private Response Password(string arguments, FtpLogEntry logEntry) {
            // Masked first so every return, including the early ones, logs the placeholder.
            logEntry.CommandParameters = "******";

            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            } else if (currentUser != null) {
                return FtpResponses.LoggedIn;
            } else if (string.IsNullOrWhiteSpace(username)) {
                return FtpResponses.BadSequence;
            }

            var user = userStore.ValidateUser(username, arguments);
            if (user == null) {
                return FtpResponses.NotLoggedIn;
            }

            currentUser = user;
            rootDirectoryPath = user.RootDirectory;
            currentDirectoryPath = rootDirectoryPath;
            // For anonymous users the log shows the stored Password value instead of the mask.
            if (user.IsAnonymous) {
                logEntry.CommandParameters = user.Password;
            }

            return FtpResponses.LoggedIn;
        }

        /// <summary>
        /// A path NormalizePath rejects comes back null, and Directory.Exists(null) is false, so it
        /// gets the same 550 as a missing directory.
        /// </summary>
        private Response ChangeWorkingDirectory(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            }

            var path = NormalizePath(arguments);
            if (!Directory.Exists(path)) {
                return FtpResponses.RequestedActionNotTaken;
            }

            currentDirectoryPath = path;
            return FtpResponses.FileActionOkay;
        }

        /// <summary>
        /// Accepts A or I, optionally followed by N, and stores nothing: "TYPE I" gives 200, "TYPE
        /// E" or "TYPE A T" gives 504.
        /// </summary>
        private static Response Type(IReadOnlyList<string> arguments) {
            if (arguments.Count == 0) {
                return FtpResponses.SyntaxError;
            } else {
                switch (arguments[0].ToUpper()) {
                    case "A":
                    case "I":
                        break;
                    default:
                        return FtpResponses.NotImplementedForParameter;
                }

                if (arguments.Count >= 2) {
                    switch (arguments[1].ToUpper()) {
                        case "N":
                            break;
                        default:
                            return FtpResponses.NotImplementedForParameter;
                    }
                }

                return FtpResponses.Okay;
            }
        }

        /// <summary>
        /// Anonymous users get 532, and without an earlier PASV or EPSV there is no listener, so
        /// 450. The file is not opened here; StoreOperation creates it once the data connection is
        /// accepted.
        /// </summary>
        private Response Store(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            } else if (currentUser.IsAnonymous) {
                return FtpResponses.NeedAccount;
            } else if (passiveListener == null) {
                return FtpResponses.FileActionNotTaken;
            }

            var path = NormalizePath(arguments);
            if (path == null) {
                return FtpResponses.FileActionNotTaken;
            }

            SetPendingOperation(StoreOperation, path);
            return FtpResponses.OpeningDataTransfer;
        }

        /// <summary>
        /// Anonymous users may retrieve. A path outside the root is null, and File.Exists(null) is
        /// false, so it gets 550 like a missing file.
        /// </summary>
        private Response Retrieve(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            } else if (passiveListener == null) {
                return FtpResponses.FileActionNotTaken;
            }

            var path = NormalizePath(arguments);
            if (!File.Exists(path)) {
                return FtpResponses.RequestedActionNotTaken;
            }

            SetPendingOperation(RetrieveOperation, path);
            return FtpResponses.OpeningDataTransfer;
        }

        private Response Quit() {
            currentUser = null;
            username = null;
            return FtpResponses.Quit;
        }

        /// <summary>
        /// Encodes the listener's address and port as six numbers. For port 50000 the high and low
        /// bytes are 195 and 80, since 195 × 256 + 80 = 50000.
        /// </summary>
        private Response Passive(FtpLogEntry logEntry) {
            IPEndPoint passiveListenerEndpoint;
            if (!StartPassive(out passiveListenerEndpoint)) {
                return FtpResponses.UnableToOpenDataConnection;
            }

            // PASV carries four address bytes only, so an IPv6 listener address is converted with
            // MapToIPv4.
            var addressBytes = passiveListenerEndpoint.Address.AddressFamily == AddressFamily.InterNetworkV6
                ? passiveListenerEndpoint.Address.MapToIPv4().GetAddressBytes()
                : passiveListenerEndpoint.Address.GetAddressBytes();
            var port = (ushort) passiveListenerEndpoint.Port;
            logEntry.ServerPort = port.ToString();
            // BitConverter follows machine byte order; reversing on little-endian machines puts
            // the high byte first.
            var portBytes = BitConverter.GetBytes(port);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(portBytes);
            }

            return FtpResponses.EnteringPassiveMode.CreateCopyWith(addressBytes[0], addressBytes[1], addressBytes[2],
                addressBytes[3], portBytes[0], portBytes[1]);
        }

        /// <summary>
        /// Reports only the port number, so the listener's address family does not matter here.
        /// </summary>
        private Response ExtendedPassive(FtpLogEntry logEntry) {
            IPEndPoint passiveListenerEndpoint;
            if (!StartPassive(out passiveListenerEndpoint)) {
                return FtpResponses.UnableToOpenDataConnection;
            }

            var port = passiveListenerEndpoint.Port;
            logEntry.ServerPort = port.ToString();
            return FtpResponses.EnteringExtendedPassiveMode.CreateCopyWith(port);
        }

        private Response PrintWorkingDirectory() {
            return PrintDirectory(currentDirectoryPath);
        }

        /// <summary>
        /// A rejected or missing path gives 450, a failure reading the length 550, and success 213
        /// with the byte count as decimal text.
        /// </summary>
        private Response Size(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            }

            var path = NormalizePath(arguments);
            if (!File.Exists(path)) {
                return FtpResponses.FileActionNotTaken;
            }

            long fileLength;
            try {
                var fileInfo = new FileInfo(path);
                fileLength = fileInfo.Length;
            } catch (Exception ex) {
                Log?.Error(ex);
                return FtpResponses.RequestedActionNotTaken;
            }

            return FtpResponses.Size.CreateCopyWith(fileLength.ToString());
        }

        /// <summary>
        /// Ignores any argument and lists the current directory.
        /// </summary>
        private Response List() {
            if (passiveListener == null) {
                return FtpResponses.FileActionNotTaken;
            }

            SetPendingOperation(ListOperation, currentDirectoryPath);
            return FtpResponses.OpeningDataTransfer.CreateCopyWith(0, "LIST");
        }

        /// <summary>
        /// CreateDirectory also creates missing parents and succeeds when the directory exists; the
        /// reply is 257 with the path relative to the root.
        /// </summary>
        private Response Mkdir(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            } else if (currentUser.IsAnonymous) {
                return FtpResponses.RequestedActionNotTaken;
            }

            var path = NormalizePath(arguments);
            if (path == null) {
                return FtpResponses.FileActionNotTaken;
            }

            try {
                Directory.CreateDirectory(path);
            } catch (Exception ex) {
                Log?.Error(ex);
                return FtpResponses.FileActionNotTaken;
            }

            return PrintDirectory(path);
        }

        /// <summary>
        /// Anonymous users get 550. A path that is not an existing file still gets 250, so deleting
        /// twice looks like deleting once; only a failed delete gives 450.
        /// </summary>
        private Response Delete(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            } else if (currentUser.IsAnonymous) {
                return FtpResponses.RequestedActionNotTaken;
            }

            var path = NormalizePath(arguments);
            if (path == null) {
                return FtpResponses.FileActionNotTaken;
            } else if (!File.Exists(path)) {
                return FtpResponses.FileActionOkay;
            }

            try {
                File.Delete(path);
            } catch (Exception ex) {
                Log?.Error(ex);
                return FtpResponses.FileActionNotTaken;
            }

            return FtpResponses.FileActionOkay;
        }

        /// <summary>
        /// Deletes recursively, including all files and subdirectories; a directory that does not
        /// exist gets 250, and anonymous users get 550.
        /// </summary>
        private Response RemoveDirectory(string arguments) {
            if (string.IsNullOrWhiteSpace(arguments)) {
                return FtpResponses.SyntaxError;
            } else if (currentUser.IsAnonymous) {
                return FtpResponses.RequestedActionNotTaken;
            }

            var path = NormalizePath(arguments);
            if (path == null) {
                return FtpResponses.FileActionNotTaken;
            } else if (!Directory.Exists(path)) {
                return FtpResponses.FileActionOkay;
            }

            try {
                Directory.Delete(path, true);
            } catch (Exception ex) {
                Log?.Error(ex);
                return FtpResponses.FileActionNotTaken;
            }

            return FtpResponses.FileActionOkay;
        }

        private bool StartPassive(out IPEndPoint ipEndPoint) {
            try {
                if (passiveListener != null) {
                    ipEndPoint = (IPEndPoint) passiveListener.LocalEndpoint;
                    return true;
                }

                // Port 0 lets the system choose a free port on the local address the client used
                // for the control connection. Any failure here is logged and returned as false,
                // which PASV and EPSV answer with 500.
                passiveListener = new TcpListener(LocalIpEndPoint.Address, 0) {Server = {DualMode = true}};
                passiveListener.Start();
            } catch (Exception ex) {
                Log?.Error(ex);
                ipEndPoint = null;
                return false;
            }

            ipEndPoint = (IPEndPoint) passiveListener.LocalEndpoint;
            return true;
        }

        private void SetPendingOperation(Func<TcpClient, string, Response> operation, string arguments) {
            pendingOperation = new PendingOperationInfo {Arguments = arguments, Operation = operation};
        }

        /// <summary>
        /// Turns a client path into a full local path inside the root, or null when it holds an
        /// invalid character, leaves the root or cannot be resolved. With root /srv/ftp and working
        /// directory /srv/ftp/a, "../b" becomes /srv/ftp/b, while "/../../etc" resolves to /etc and
        /// gives null.
        /// </summary>
        private string NormalizePath(string path) {
            if (path == null) {
                return null;
            } else if (invalidPathChars.IsMatch(path)) {
                return null;
            } else if (path == "/") {
                // Returned as stored, without GetFullPath.
                return rootDirectoryPath;
            }

            // A leading slash resolves from the root, anything else from the working directory; if
            // the remainder is itself rooted, Path.Combine keeps only it, and the check below
            // still applies.
            path = path.StartsWith("/", StringComparison.Ordinal)
                ? Path.Combine(rootDirectoryPath, path.Substring(1))
                : Path.Combine(currentDirectoryPath, path);

            try {
                var fullPath = Path.GetFullPath(path);
                var rootPath = Path.GetFullPath(rootDirectoryPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Accepts only the root itself or paths under it. Appending the separator stops a
                // sibling such as /srv/ftp2 from matching /srv/ftp, and the ordinal comparison
                // makes letter case count.
                if (!string.Equals(fullPath, rootPath, StringComparison.Ordinal) &&
                    !fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal)) {
                    return null;
                }

                return fullPath;
            } catch (Exception ex) {
                Log?.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Removes the root text and turns backslashes into slashes: root C:\ftp with C:\ftp\docs
        /// gives /docs, and the root itself gives an empty string, replaced by /.
        /// </summary>
        private Response PrintDirectory(string path) {
            path = path.Replace(rootDirectoryPath, string.Empty).Replace('\\', '/');
            if (path.Length == 0) {
                path = "/";
            }

            return FtpResponses.CurrentDirectory.CreateCopyWith(path);
        }

        /// <summary>
        /// FileMode.Create replaces an existing file, and FileShare.None keeps others from opening
        /// it during the upload. A second log entry records the byte count beside the one written
        /// for STOR itself.
        /// </summary>
        private Response StoreOperation(TcpClient tcpClient, string path) {
            long byteCount;
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
                byteCount = Utilities.CopyStream(tcpClient.GetStream(), fileStream);
            }

            var response = FtpResponses.TransferSuccessful;
            var logEntry = new FtpLogEntry {
                ClientIp = RemoteIpEndPoint.ToString(), CommandCode = FtpCommands.STOR, ClientUsername = username,
                ResponseCode = response.Code, CountOfBytes = byteCount.ToString()
            };
            Log?.Info(logEntry);
            return response;
        }

        /// <summary>
        /// FileShare.ReadWrite lets others keep the file open for reading or writing during the
        /// download; the byte count is logged as for STOR.
        /// </summary>
        private Response RetrieveOperation(TcpClient tcpClient, string path) {
            long byteCount;
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                byteCount = Utilities.CopyStream(fileStream, tcpClient.GetStream());
            }

            var response = FtpResponses.TransferSuccessful;
            var logEntry = new FtpLogEntry {
                ClientIp = RemoteIpEndPoint.ToString(), CommandCode = FtpCommands.RETR, ClientUsername = username,
                ResponseCode = response.Code, CountOfBytes = byteCount.ToString()
            };
            Log?.Info(logEntry);
            return response;
        }

        /// <summary>
        /// Builds the whole listing in memory before sending it, as ls -l style lines with fixed
        /// permission, link and owner columns and sizes right-aligned in eight characters.
        /// WriteLine ends lines with the platform's newline.
        /// </summary>
        private Response ListOperation(TcpClient tcpClient, string path) {
            var now = DateTime.Now;
            var listing = new MemoryStream();
            var writer = new StreamWriter(listing, ControlStreamEncoding);

            // Directories come first, each with a fixed size of 4096, then files.
            foreach (var dirPath in Directory.EnumerateDirectories(path)) {
                var dirModifiedString = GetListingDateString(Directory.GetLastWriteTime(dirPath), now);
                var dirName = Path.GetFileName(dirPath);
                writer.WriteLine("drwxr-xr-x    2 2003     2003         4096 " + dirModifiedString + " " + dirName);
                writer.Flush();
            }

            foreach (var filePath in Directory.EnumerateFiles(path)) {
                var info = new FileInfo(filePath);
                var fileSize = info.Length.ToString();
                var fileModifiedString = GetListingDateString(info.LastWriteTime, now);
                var fileName = info.Name;
                writer.WriteLine($"-rw-r--r--    2 2003     2003     {fileSize,8} {fileModifiedString} {fileName}");
                writer.Flush();
            }

            // Rewinds so the copy starts at the first written byte; without it nothing would be
            // sent.
            listing.Position = 0;
            var byteCount = Utilities.CopyStream(listing, tcpClient.GetStream());
            var response = FtpResponses.TransferSuccessful;
            var logEntry = new FtpLogEntry {
                ClientIp = RemoteIpEndPoint.ToString(), CommandCode = FtpCommands.LIST, ClientUsername = username,
                ResponseCode = response.Code, CountOfBytes = byteCount.ToString()
            };
            Log?.Info(logEntry);
            return response;
        }

        /// <summary>
        /// Entries older than 180 days show month, day and year; newer ones show month, day and
        /// hours:minutes instead of the year.
        /// </summary>
        private static string GetListingDateString(DateTime dateTime, DateTime now) {
            return dateTime < now.Subtract(TimeSpan.FromDays(180))
                ? dateTime.ToString("MMM dd  yyyy")
                : dateTime.ToString("MMM dd HH:mm");
        }

        #region Nested type: PendingOperationInfo

        /// <summary>
        /// Pairs the transfer method with its full local path until HandlePendingOperation runs it.
        /// </summary>
        private sealed class PendingOperationInfo {
            public Func<TcpClient, string, Response> Operation { get; set; }
            public string Arguments { get; set; }
        }

        #endregion

        #region Nested type: FtpResponses

        /// <summary>
        /// Shared reply templates; handlers return them directly or fill placeholders through
        /// CreateCopyWith, such as the "{0}" in Size.
        /// </summary>
        private static class FtpResponses {
            public static readonly Response BadSequence = new Response(503, Properties.Resources.Code503);
            public static readonly Response CurrentDirectory = new Response(257, Properties.Resources.Code257);
            public static readonly Response EnteringExtendedPassiveMode = new Response(229, Properties.Resources.Code229);
            public static readonly Response EnteringPassiveMode = new Response(227, Properties.Resources.Code227);
            public static readonly Response FileActionNotTaken = new Response(450, Properties.Resources.Code450);
            public static readonly Response FileActionOkay = new Response(250, Properties.Resources.Code250);
            public static readonly Response LoggedIn = new Response(230, Properties.Resources.Code230);
            public static readonly Response NeedAccount = new Response(532, Properties.Resources.Code532);
            public static readonly Response NotImplemented = new Response(502, Properties.Resources.Code502);
            public static readonly Response NotImplementedForParameter = new Response(504, Properties.Resources.Code504);
            public static readonly Response NotLoggedIn = new Response(530, Properties.Resources.Code530);
            public static readonly Response Okay = new Response(200, Properties.Resources.Code200);
            public static readonly Response OpeningDataTransfer = new Response(150, Properties.Resources.Code150);
            public static readonly Response Quit = new Response(221, Properties.Resources.Code221, true);
            public static readonly Response RequestedActionNotTaken = new Response(550, Properties.Resources.Code550);
            public static readonly Response ServiceReady = new Response(220, Properties.Resources.Code220);
            public static readonly Response Size = new Response(213, "{0}");
            public static readonly Response SyntaxError = new Response(501, Properties.Resources.Code501, true);
            public static readonly Response TransferAborted = new Response(426, Properties.Resources.Code426);
            public static readonly Response TransferSuccessful = new Response(226, Properties.Resources.Code226);
            public static readonly Response UnableToOpenDataConnection = new Response(500, Properties.Resources.Code500, true);
            public static readonly Response UserOk = new Response(331, Properties.Resources.Code331);
        }

        #endregion

        #region Nested type: FtpCommands

        /// <summary>
        /// Compared with the code ParseCommandLine upper-cased, so the client's letter case does
        /// not matter.
        /// </summary>
        private static class FtpCommands {
            public const string CWD = "CWD";
            public const string DELE = "DELE";
            public const string EPSV = "EPSV";
            public const string LIST = "LIST";
            public const string MKD = "MKD";
            public const string OPTS = "OPTS";
            public const string PASS = "PASS";
            public const string PASV = "PASV";
            public const string PWD = "PWD";
            public const string QUIT = "QUIT";
            public const string RETR = "RETR";
            public const string RMD = "RMD";
            public const string SIZE = "SIZE";
            public const string STOR = "STOR";
            public const string TYPE = "TYPE";
            public const string USER = "USER";
        }

        #endregion
    }
}
