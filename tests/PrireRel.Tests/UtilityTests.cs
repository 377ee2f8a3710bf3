/*
 * bytesToHex writes each byte as two lowercase hex digits joined by colons, and an empty array
 * gives an empty string.
 */
using Xunit;

namespace PrireRel.Tests {
    public class UtilityTests {
        [Fact]
        public void BytesPrintAsHexPairs() {
            Assert.Equal("67:0b:ff", Utility.bytesToHex(new byte[] { 0x67, 0x0B, 0xFF }));
            Assert.Equal("", Utility.bytesToHex(new byte[0]));
        }
    }
}
