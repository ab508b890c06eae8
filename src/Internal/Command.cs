/*
 * Holds one parsed control line: upper-cased code, split arguments and unsplit argument text.
 */
using System.Collections.Generic;

namespace SharpFtpServer.Internal {
    internal sealed class Command {
        public string Code { get; set; }
        public List<string> Arguments { get; set; }
        public string RawArguments { get; set; }
    }
}
