/*
 * Reads a firmware update text file and checks it before any of it is sent. The first non-blank
 * line must be X, and every later line must be an S-record with a correct count and checksum. The
 * file must hold exactly two images, each closed by an S7 record, and the first of them is the
 * flasher. Identify rebuilds the flasher's bytes from its S3 records and tells which flasher it
 * is, either from a text banner or from the S7 entry address.
 */
namespace PrireRel.Communication
{
    public sealed class FirmwareFile
    {
        public const string RescueBanner = "Flash Module (rescue)";

        internal const uint IG3SWAPAEntry = 0xFFFFC3C4;

        private FirmwareFile(System.Collections.Generic.IList<string> lines, int flasherEnd, FlasherKind flasher)
        {
            Lines = new System.Collections.ObjectModel.ReadOnlyCollection<string>(lines);
            FlasherEnd = flasherEnd;
            Flasher = flasher;
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> Lines { get; private set; }

        public int FlasherEnd { get; private set; }

        public FlasherKind Flasher { get; private set; }

        public static FirmwareFile Parse(string text, out string error)
        {
            var lines = new System.Collections.Generic.List<string>();
            // Any newline style is accepted. Lines are trimmed and blank ones skipped, but the
            // line number given in an error still counts blank lines, starting at 1.
            var rawLines = System.Text.RegularExpressions.Regex.Split(text ?? string.Empty, "\r\n|\r|\n");
            error = null;
            for (int n = 0; n < rawLines.Length; n++)
            {
                var line = rawLines[n].Trim();
                if (line.Length == 0)
                    continue;
                if (lines.Count == 0)
                {
                    if (line != "X")
                    {
                        error = "Not a CM1 firmware file: the first line should be X";
                        return null;
                    }
                }
                else if (!IsSRecord(line))
                {
                    error = "Line " + (n + 1) + " is not a valid S-record. The file may be damaged";
                    return null;
                }
                lines.Add(line);
            }
            if (lines.Count == 0)
            {
                error = "The file is empty";
                return null;
            }
            // FlasherEnd is the index in Lines, where X sits at index 0, of the first S7 record,
            // which closes the flasher image.
            var images = lines.FindAll(l => l.StartsWith("S7", System.StringComparison.Ordinal));
            if (images.Count != 2)
            {
                error = "Expected 2 S-record images (flasher and firmware) but found " + images.Count + ". The file may be incomplete";
                return null;
            }
            return new FirmwareFile(lines, lines.FindIndex(l => l.StartsWith("S7", System.StringComparison.Ordinal)), Identify(lines));
        }

        internal static bool IsSRecord(string line)
        {
            int sum = 0;
            // Hex digits must be upper case, and a line needs at least a count byte and one more
            // byte after the type digit.
            if (line.Length < 6 || line.Length % 2 != 0 || line[0] != 'S' || line[1] < '0' || line[1] > '9')
                return false;
            for (int i = 2; i < line.Length; i += 2)
            {
                int hi = HexDigit(line[i]);
                int lo = HexDigit(line[i + 1]);
                if (hi < 0 || lo < 0)
                    return false;
                sum += hi * 16 + lo;
            }
            // The count byte must equal the number of bytes after it, and all bytes from the count
            // through the checksum must sum to 0xFF modulo 256. For example, S5030000FC has count
            // 3, three bytes follow, and 03+00+00+FC = FF.
            return HexDigit(line[2]) * 16 + HexDigit(line[3]) == (line.Length - 4) / 2 && (sum & 0xFF) == 0xFF;
        }

        private static int HexDigit(char c)
        {
            return c >= '0' && c <= '9' ? c - '0' : (c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1);
        }

        private static FlasherKind Identify(System.Collections.Generic.IList<string> lines)
        {
            var image = new System.Collections.Generic.List<byte>();
            long cursor = -1;
            for (int n = 1; n < lines.Count; n++)
            {
                var line = lines[n];
                // bytes[0] is the count byte and the last byte is the checksum. In S3 records,
                // bytes 1-4 hold a big-endian address and the data lies between the address and
                // the checksum.
                var bytes = new byte[(line.Length - 2) / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)(HexDigit(line[2 + 2 * i]) * 16 + HexDigit(line[3 + 2 * i]));
                if (line[1] == '7')
                {
                    // The first S7 ends the scan, so only the flasher image is examined. A rescue
                    // banner anywhere in its data wins over the entry address held in the S7
                    // record's bytes 1-4.
                    if (System.Text.Encoding.ASCII.GetString(image.ToArray()).Contains(RescueBanner))
                        return FlasherKind.IG3FLASH;
                    return (bytes[1] << 24 | bytes[2] << 16 | bytes[3] << 8 | bytes[4]) == unchecked((int)IG3SWAPAEntry) ? FlasherKind.IG3SWAPA : FlasherKind.Unknown;
                }
                // Only S3 records add data; records of any other type are passed over.
                if (line[1] == '3')
                {
                    long address = (uint)(bytes[1] << 24 | bytes[2] << 16 | bytes[3] << 8 | bytes[4]);
                    // A zero byte is inserted wherever a record's address does not continue the
                    // previous one, so text on either side of a gap cannot join into a false
                    // banner match. For example, a record at 0x1000 with 16 data bytes sets cursor
                    // to 0x1010.
                    if (address != cursor)
                        image.Add(0);
                    for (int i = 5; i < bytes.Length - 1; i++)
                        image.Add(bytes[i]);
                    cursor = address + bytes.Length - 6;
                }
            }
            // Reached only if no S7 follows index 0, which Parse already rules out.
            return FlasherKind.Unknown;
        }
    }
}
