/*
 * SentCommand.Text quotes printable bytes with CR and LF escaped, and writes bracketed hex once a
 * byte such as 00 or FF appears. Empty data gives "" and null gives (nothing).
 */
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class SentCommandTests {
        [Fact]
        public void TextIsQuotedAndTheRestInHex() {
            Assert.Equal("\"K37\\r\\n\"", SentCommand.Text(new byte[] { 0x4B, 0x33, 0x37, 0x0D, 0x0A }));
            Assert.Equal("[4B 00 FF]", SentCommand.Text(new byte[] { 0x4B, 0x00, 0xFF }));
            Assert.Equal("\"\"", SentCommand.Text(new byte[0]));
            Assert.Equal("(nothing)", SentCommand.Text(null));
        }
    }
}
