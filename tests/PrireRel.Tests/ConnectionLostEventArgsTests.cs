/*
 * Checks that a lost-connection record builds its one-line description from the loss kind, the
 * error, the thread, the time of the last receive and the recent sends. It also checks that the
 * socket error is found inside a wrapping exception.
 */
using System;
using System.IO;
using System.Net.Sockets;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class ConnectionLostEventArgsTests {
        [Fact]
        public void DescribeSaysWhatWasKnown() {
            var at = new DateTime(2026, 1, 2, 3, 4, 5, 678);
            // The SocketException is only the inner exception of the IOException, yet SocketError
            // is still expected to come from it.
            var error = new IOException("reset", new SocketException((int)SocketError.ConnectionReset));
            var sends = new[] { new SentCommand(at, new byte[] { 0x4B, 0x31, 0x0D }), new SentCommand(at, new byte[] { 0xF5, 0x01 }) };
            var lost = new ConnectionLostEventArgs(ConnectionLossKind.ReadFailed, error, "reader", at, at.AddSeconds(-1), sends);
            Assert.Equal(SocketError.ConnectionReset, lost.SocketError);
            // Printable sent bytes show as quoted text with the carriage return escaped, while the
            // send holding 0xF5 shows as hex in brackets; times print to the millisecond.
            Assert.Equal("a read failed (IOException: reset; socket error ConnectionReset, 10054), found on thread \"reader\" at 03:04:05.678; "
                + "the motor last sent at 03:04:04.678; last sent: 03:04:05.678 \"K1\\r\", 03:04:05.678 [F5 01]", lost.Describe());
            // With no error, no thread, no receive time and no sends, the thread prints as empty
            // quotes and both missing parts get their own wording.
            var plain = new ConnectionLostEventArgs(ConnectionLossKind.ClosedByMotor, null, null, at, null, null);
            Assert.Null(plain.SocketError);
            Assert.Equal("the motor closed the connection, found on thread \"\" at 03:04:05.678; nothing received from the motor; nothing sent",
                plain.Describe());
        }
    }
}
