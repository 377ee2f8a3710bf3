using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace PrireRel.Communication {
    // One command the library sent, stamped with when it left.
    public struct SentCommand {
        public SentCommand(DateTime at, byte[] data)
            : this() {
            At = at;
            // The array is kept as given, so later changes to it show in the log.
            Data = data;
        }

        public DateTime At { get; private set; }
        public byte[] Data { get; private set; }

        // for a log line: as text where it is ASCII, in hex where it is not
        public override string ToString() {
            return At.ToString("HH:mm:ss.fff") + " " + Text(Data);
        }

        internal static string Text(byte[] data) {
            if (data == null)
                return "(nothing)";
            // An empty array passes this test and prints as "". CR and LF are escaped so the entry
            // stays on one line.
            if (data.All(b => (b >= 0x20 && b < 0x7F) || b == 0x0D || b == 0x0A))
                return "\"" + Encoding.ASCII.GetString(data).Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
            return "[" + string.Join(" ", data.Select(b => b.ToString("X2"))) + "]";
        }
    }
}
