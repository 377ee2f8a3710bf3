/*
 * Checks how firmware text is parsed: which files are refused and with what message, how a single
 * S-record line is validated, and how the flasher kind is recognised. The local Parse helper
 * asserts that exactly one of file and error is null and returns the error, so null means the file
 * was accepted.
 */
using System.Text;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class FirmwareFileTests {
        private static string Parse(string text) {
            string error;
            var file = FirmwareFile.Parse(text, out error);
            // The XOR is true only when one of the two is null and the other is not.
            Assert.True(file == null ^ error == null);
            return error;
        }

        [Fact]
        public void BadFilesAreRefused() {
            Assert.Contains("first line should be X", Parse("S5030001FB\nX"));
            Assert.StartsWith("Line 4 ", Parse("X\n\nS5030001FB\nS5030001FA"));
            Assert.Contains("found 1", Parse("X\n" + FirmwareTests.Record('7', 0, new byte[0])));
            Assert.Equal("The file is empty", Parse(" \n"));
            Assert.Null(Parse(FirmwareTests.File));
        }

        [Fact]
        public void SRecordsAreChecked() {
            Assert.True(FirmwareFile.IsSRecord("S5030001FB"));
            // Changing the last byte from FB to FA breaks the checksum. Lowercase hex is refused,
            // and so is a count byte that does not match the line's length.
            Assert.False(FirmwareFile.IsSRecord("S5030001FA"));
            Assert.False(FirmwareFile.IsSRecord("S5030001fb"));
            Assert.False(FirmwareFile.IsSRecord("S50400001FB"));
        }

        /// <summary>
        /// A rescue banner in the data marks one flasher, a known entry address in the first S7
        /// marks the other, and neither gives Unknown.
        /// </summary>
        [Theory]
        [InlineData(FirmwareFile.RescueBanner, 0x1000u, FlasherKind.IG3FLASH)]
        [InlineData("Flash", FirmwareFile.IG3SWAPAEntry, FlasherKind.IG3SWAPA)]
        [InlineData("Flash", 0x1000u, FlasherKind.Unknown)]
        public void TheFlasherIsKnownByItsBannerOrEntry(string data, uint entry, FlasherKind kind) {
            string error;
            var text = "X\n" + FirmwareTests.Record('3', 0x100, Encoding.ASCII.GetBytes(data)) + "\n" + FirmwareTests.Record('7', entry, new byte[0])
                + "\n" + FirmwareTests.Record('7', 0, new byte[0]);
            Assert.Equal(kind, FirmwareFile.Parse(text, out error).Flasher);
        }
    }
}
