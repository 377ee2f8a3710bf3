/*
 * Tests how InfoFrames decodes a 31-byte answer frame into echo, position, motor status, status
 * and mode. The frame is refused when one byte shorter or when its id byte holds the query id, and
 * Query(9) builds a four-byte request.
 */
using System;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class InfoFramesTests {
        [Fact]
        public void AnswersDecode() {
            var b = new byte[31];
            b[0] = 7;
            b[3] = InfoFrames.AnswerId;
            BitConverter.GetBytes(-1000).CopyTo(b, 8);
            b[16] = 0x01;
            // Bytes 16 and 17 are read low byte first, so 0x01 then 0xE1 give MotorStatus 0xE101.
            b[17] = 0xE1;
            b[30] = 5;
            InfoAnswer a;
            Assert.False(InfoFrames.TryAnswer(b, 30, out a));
            Assert.True(InfoFrames.TryAnswer(b, 31, out a));
            Assert.Equal(new[] { 7, -1000, 0xE101, 0x0101, 5 }, new[] { a.Echo, a.Position, a.MotorStatus, a.Status, a.Mode });
            b[3] = InfoFrames.QueryId;
            Assert.False(InfoFrames.TryAnswer(b, 31, out a));
            Assert.Equal(new byte[] { 9, 0, 0, 0xF4 }, InfoFrames.Query(9));
        }
    }
}
