using System;
using System.Text.RegularExpressions;

namespace PrireRel.Communication {
    // Firmware revisions, and the parsing and comparing of the motor's version replies.
    public static class FirmwareVersions {
        // the lowest spline version that can be followed
        public const int FollowVersion = 3;

        // the board number of an IG3
        public const int IG3Board = 9;

        // whether a motor with this spline version can be followed; null for zero or below, read as unknown
        public static bool? CanFollow(int splineVersion) {
            // 0 or below gives null, 2 gives false, 3 and up give true.
            return splineVersion <= 0 ? null : splineVersion >= FollowVersion;
        }

        // the first RTx.y.z version found in a reply, with an optional Bn suffix
        public static bool TryParse(string line, out string version) {
            // \b on both sides: "xRT3.0.7" has no match, while "v RT3.0.7B2," gives "RT3.0.7B2". A
            // null line reads as empty.
            var match = Version.Match(line ?? "");
            version = match.Success ? match.Value : null;
            return match.Success;
        }

        // the board number from an "ID1 :CM1v..." line
        public static bool TryParseHardware(string line, out int board) {
            board = 0;
            var match = IdLine.Match(line ?? "");
            // "ID1 :CM1v2.9 #12" gives 9. A number too large for int fails and leaves board 0.
            return match.Success && int.TryParse(match.Groups[1].Value, out board);
        }

        // whether a reply comes from a motor in flash module mode
        public static bool IsFlashModule(string line) {
            line = line ?? "";
            // Both tests are ordinal and case-sensitive.
            return line.Contains("Flash Module") || line.Contains("ID1 :CM2v");
        }

        // whether the motor's version is older than the given one; a beta of a version counts as
        // older than its release, and beta numbers 90 to 99 always count as older. Null when
        // either is not an RTx.y.z version.
        public static bool? IsOlder(string motor, string than) {
            int[] a, b;
            if (!TrySplit(motor, out a) || !TrySplit(than, out b)) {
                return null;
            }
            // Only the motor's beta number is tested, before any other part, so RT9.0.0B95 is
            // older even than RT1.0.0.
            if (a[3] >= 90 && a[3] <= 99) {
                return true;
            }
            for (int i = 0; i < 4; i++) {
                if (a[i] != b[i]) {
                    return a[i] < b[i];
                }
            }
            // RT3.0.7B1 against RT3.0.7: 1 < int.MaxValue, so it is older. Equal versions are not
            // older.
            return false;
        }

        // "RT3.0.7B1" splits as 3, 0, 7, 1; without a beta number the fourth part is int.MaxValue
        private static bool TrySplit(string version, out int[] parts) {
            parts = null;
            // Unlike TryParse, the whole trimmed string must match, so "RT3.0.7 x" fails.
            var match = Parts.Match((version ?? "").Trim());
            if (!match.Success) {
                return false;
            }
            parts = new int[4];
            for (int i = 0; i < 3; i++) {
                // A part that overflows int fails the split, and IsOlder returns null.
                if (!int.TryParse(match.Groups[i + 1].Value, out parts[i])) {
                    return false;
                }
            }
            // Puts a release after every beta of the same x.y.z.
            parts[3] = int.MaxValue;
            if (match.Groups[4].Success && !int.TryParse(match.Groups[4].Value, out parts[3])) {
                return false;
            }
            return true;
        }

        private static readonly Regex Version =
            new Regex(@"\bRT\d+\.\d+\.\d+(?:B\d+)?\b", RegexOptions.CultureInvariant);
        private static readonly Regex IdLine = new Regex(
            @"\bID1 :CM1v\S+?\.(\d+)\s+#\d+", RegexOptions.CultureInvariant);

        private static readonly Regex Parts =
            new Regex(@"^RT(\d+)\.(\d+)\.(\d+)(?:B(\d+))?$", RegexOptions.CultureInvariant);
    }
}
