/*
 * Checks how version and hardware replies are parsed, how a flash-module reply is recognised, and
 * how firmware version strings are compared.
 */
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class FirmwareVersionsTests {
        [Fact]
        public void RepliesAreParsed() {
            string version;
            // The leading "v " and the trailing comma are dropped; a reply that does not match
            // gives false and a null version.
            Assert.True(FirmwareVersions.TryParse("v RT3.0.7B2,", out version));
            Assert.Equal("RT3.0.7B2", version);
            Assert.False(FirmwareVersions.TryParse("xRT3.0.7", out version));
            Assert.Null(version);
            int board;
            // "CM1v2.9" yields board 9, while the same reply with CM2 is refused as hardware but
            // counts as a flash module, as does a reply naming Flash Module.
            Assert.True(FirmwareVersions.TryParseHardware("ID1 :CM1v2.9 #12", out board));
            Assert.Equal(9, board);
            Assert.False(FirmwareVersions.TryParseHardware("ID1 :CM2v2.9 #12", out board));
            Assert.True(FirmwareVersions.IsFlashModule("ID1 :CM2v1.0"));
            Assert.True(FirmwareVersions.IsFlashModule("Flash Module (rescue)"));
            Assert.False(FirmwareVersions.IsFlashModule(null));
        }

        [Fact]
        public void VersionsCompare() {
            // The three answers differ: null for 0, false for 2, true for 3.
            Assert.Null(FirmwareVersions.CanFollow(0));
            Assert.False(FirmwareVersions.CanFollow(2));
            Assert.True(FirmwareVersions.CanFollow(3));
            // A B build is older than the same release, numbers compare as numbers so 7 is older
            // than 10, equal is not older, RT9.0.0B95 counts as older than RT1.0.0, and trailing
            // text gives null.
            Assert.True(FirmwareVersions.IsOlder("RT3.0.7B1", "RT3.0.7"));
            Assert.False(FirmwareVersions.IsOlder("RT3.0.7", "RT3.0.7B1"));
            Assert.True(FirmwareVersions.IsOlder("RT3.0.7", "RT3.0.10"));
            Assert.False(FirmwareVersions.IsOlder("RT3.0.7", "RT3.0.7"));
            Assert.True(FirmwareVersions.IsOlder("RT9.0.0B95", "RT1.0.0"));
            Assert.Null(FirmwareVersions.IsOlder("RT3.0.7 x", "RT3.0.7"));
        }
    }
}
