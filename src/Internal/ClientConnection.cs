/*
 * Runs one client's control channel. HandleClient takes over an accepted TcpClient, writes the
 * greeting from GetConnectedResponse and starts an asynchronous read. Each completed read decodes
 * UTF-8, cuts the text at CRLF, and for every full line calls the subclass's HandleCommand and
 * then HandlePendingOperation, writing each non-null reply before reading again. One lock covers
 * reading, writing and disposal, so they never overlap. A read or write error, a zero-byte read or
 * a reply flagged to quit disposes the connection and raises Disposed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SharpFtpServer.Internal {
    // The base class that is responsible for handling client connections
    internal abstract class ClientConnection : IDisposable {
        /// <summary>
        /// Raised inside the lock the first time disposal runs, whatever triggered it.
        /// </summary>
        public event EventHandler<EventArgs> Disposed;
        public IPEndPoint RemoteIpEndPoint { get; private set; }

        protected ILogFileRouter Log { get; }
        protected IPEndPoint LocalIpEndPoint { get; private set; }

        protected Encoding ControlStreamEncoding { get; } = new UTF8Encoding(false);
        private const string EndOfLine = "\r\n";

        private TcpClient controlClient;
        private NetworkStream controlStream;
        private bool disposed;

        /// <summary>
        /// Takes at most 128 bytes per read; a longer line arrives over several reads and is joined
        /// in commandBuffer.
        /// </summary>
        private readonly byte[] buffer = new byte[128];
        private readonly StringBuilder commandBuffer = new StringBuilder();
        private readonly Decoder decoder;
        /// <summary>
        /// The read callback can run on another thread, so HandleClient, Write, EndRead and Dispose
        /// all take this same lock.
        /// </summary>
        private readonly object lockObject = new object();

        protected ClientConnection(ILogFileRouter log) {
            Log = log;
            decoder = ControlStreamEncoding.GetDecoder();
        }

        /// <summary>
        /// Returns false if the socket's endpoints or stream cannot be read, without disposing
        /// anything. On success the greeting is written before the first read is started, so it is
        /// the first thing the client receives.
        /// </summary>
        public bool HandleClient(TcpClient client) {
            lock (lockObject) {
                controlClient = client;
                try {
                    var controlClientSocket = controlClient.Client;
                    RemoteIpEndPoint = (IPEndPoint) controlClientSocket.RemoteEndPoint;
                    LocalIpEndPoint = (IPEndPoint) controlClientSocket.LocalEndPoint;
                    controlStream = controlClient.GetStream();
                } catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException) {
                    Log?.Error(ex);
                    return false;
                }

                var response = GetConnectedResponse();
                Write(response);
                BeginRead();
                return true;
            }
        }

        protected abstract Response HandleCommand(Command command);

        /// <summary>
        /// Splits on single spaces: "STOR my file.txt" gives code STOR, Arguments [my, file.txt]
        /// and RawArguments "my file.txt"; doubled spaces yield empty entries. Only the code is
        /// upper-cased.
        /// </summary>
        private static Command ParseCommandLine(string line) {
            var segments = line.Split(' ');
            var code = segments[0].ToUpperInvariant();
            return new Command {
                Arguments = segments.Skip(1).ToList(),
                RawArguments = string.Join(" ", segments.Skip(1)),
                Code = code
            };
        }

        protected abstract Response GetConnectedResponse();
        /// <summary>
        /// Called after each command's reply is handled, for work that must follow that reply; null
        /// means nothing to send.
        /// </summary>
        protected abstract Response HandlePendingOperation();

        #region Reading & Writing

        /// <summary>
        /// Issued again after each completed read, so one read is outstanding at a time; an
        /// unreadable stream disposes instead.
        /// </summary>
        private void BeginRead() {
            lock (lockObject) {
                if (disposed) {
                    return;
                }

                var stream = controlStream;
                if (stream?.CanRead != true) {
                    Dispose();
                    return;
                }

                try {
                    stream.BeginRead(buffer, 0, buffer.Length, EndRead, null);
                } catch (System.IO.IOException ex) {
                    Log?.Error(ex);
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Appends CRLF and writes synchronously; a failed write disposes the connection.
        /// </summary>
        private void Write(Response response) {
            lock (lockObject) {
                if (disposed) {
                    return;
                }

                var stream = controlStream;
                if (stream?.CanWrite != true) {
                    Dispose();
                    return;
                }

                var responseBuffer = ControlStreamEncoding.GetBytes(response + EndOfLine);

                try {
                    stream.Write(responseBuffer, 0, responseBuffer.Length);
                } catch (System.IO.IOException ex) {
                    Log?.Error(ex);
                    Dispose();
                }
            }
        }

        private void EndRead(IAsyncResult result) {
            lock (lockObject) {
                if (disposed) {
                    return;
                }

                var stream = controlStream;
                if (stream?.CanRead != true) {
                    Dispose();
                    return;
                }

                int bytesCount;
                try {
                    bytesCount = stream.EndRead(result);
                } catch (System.IO.IOException ex) {
                    Log?.Error(ex);
                    Dispose();
                    return;
                }

                // Zero bytes means the peer closed its side.
                if (bytesCount == 0) {
                    Dispose();
                    return;
                }

                // The decoder keeps a character split across two reads until its last bytes arrive.
                var chars = new char[decoder.GetCharCount(buffer, 0, bytesCount)];
                decoder.GetChars(buffer, 0, bytesCount, chars, 0);
                commandBuffer.Append(chars);

                // Each complete line is one command; what follows the last line break waits for more.
                int lineLength;
                while ((lineLength = commandBuffer.ToString().IndexOf(EndOfLine, StringComparison.Ordinal)) >= 0) {
                    var commandLine = commandBuffer.ToString(0, lineLength).Trim();
                    commandBuffer.Remove(0, lineLength + EndOfLine.Length);
                    var command = ParseCommandLine(commandLine);
                    var response = HandleCommand(command);
                    // Stops without another read once the client has dropped or a quit reply
                    // disposed the connection.
                    if (!HandleResponse(response)) {
                        return;
                    }

                    response = HandlePendingOperation();
                    if (!HandleResponse(response)) {
                        return;
                    }
                }

                // A partial line stays in commandBuffer until the next read completes it.
                BeginRead();
            }
        }

        #endregion

        /// <summary>
        /// Returns whether to keep processing: null is skipped, a disconnected client stops it
        /// without writing, and a ShouldQuit reply is written before disposal.
        /// </summary>
        private bool HandleResponse(Response response) {
            if (response == null) {
                return true;
            } else if (controlClient?.Connected != true) {
                return false;
            } else {
                Write(response);
                if (response.ShouldQuit) {
                    Dispose();
                    return false;
                }

                return true;
            }
        }

        #region IDisposable members

        public void Dispose() {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing; the event fires even when disposing
        /// is false, but only true releases the client and stream.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            lock (lockObject) {
                if (disposed) {
                    return;
                }

                if (disposing) {
                    controlClient?.Dispose();
                    controlClient = null;

                    controlStream?.Dispose();
                    controlStream = null;
                }

                disposed = true;
                Disposed?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
