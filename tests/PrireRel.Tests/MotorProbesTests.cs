/*
 * Checks the helpers used when searching for motors on the network. They recognise discovery and
 * transport replies by length, id byte and sender port, and take a serial number out of a reply
 * only when it comes from the expected address. They also keep one find per motor, choosing the
 * better-scored route.
 */
using System.Net;
using System.Text;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class MotorProbesTests {
        [Fact]
        public void RepliesAreRecognised() {
            var motor = IPAddress.Parse("10.250.0.2");
            var reply = new byte[33];
            reply[3] = MotorProbes.ConfigurationReply;
            // A discovery reply of 30 bytes with the configuration id at byte 3, sent from
            // QueryPort, passes; 29 bytes or sender port 1 is refused.
            Assert.True(MotorProbes.IsDiscoveryReply(reply, 30, new IPEndPoint(motor, MotorProbes.QueryPort)));
            Assert.False(MotorProbes.IsDiscoveryReply(reply, 29, new IPEndPoint(motor, MotorProbes.QueryPort)));
            Assert.False(MotorProbes.IsDiscoveryReply(reply, 30, new IPEndPoint(motor, 1)));
            // A transport reply needs id 0xF9 at byte 3 and 33 bytes; 32 bytes, the configuration
            // id or 245 is refused.
            Assert.False(MotorProbes.IsTransportReply(reply, 33));
            reply[3] = 0xF9;
            Assert.True(MotorProbes.IsTransportReply(reply, 33));
            Assert.False(MotorProbes.IsTransportReply(reply, 32));
            reply[3] = 245;
            Assert.False(MotorProbes.IsTransportReply(reply, 33));

            var serial = Encoding.ASCII.GetBytes("\0K1014.1=\012345\r\n");
            // The framed reply yields 12345 only when sent from the motor's address; from
            // loopback, or as bare text without the NUL and CR LF bytes, the result is null.
            Assert.Equal("12345", MotorProbes.SerialFromReply(serial, new IPEndPoint(motor, 10001), motor));
            Assert.Null(MotorProbes.SerialFromReply(serial, new IPEndPoint(IPAddress.Loopback, 10001), motor));
            Assert.Null(MotorProbes.SerialFromReply(Encoding.ASCII.GetBytes("K1014.1=12345"), new IPEndPoint(motor, 10001), motor));
        }

        [Fact]
        public void OneFindIsKeptAMotorOnTheBestRoute() {
            var finds = new[] {
                new ConnectionInformation { MACAddr = "aa:01", IPAddr = "10.0.0.9", LocalIP = "10.0.0.1" },
                new ConnectionInformation { MACAddr = "bb:02", IPAddr = "10.0.0.8", LocalIP = "10.0.0.1" },
                new ConnectionInformation { MACAddr = "AA:01", IPAddr = "10.0.0.9", LocalIP = "10.0.0.2" }
            };
            var kept = MotorProbes.OnePerMotor(finds, local => local == "10.0.0.2" ? 7 : 3, remote => 7);
            Assert.Equal(new[] { "10.0.0.2", "10.0.0.1" }, new[] { kept[0].LocalIP, kept[1].LocalIP });
            Assert.Equal("10.0.0.1", MotorProbes.OnePerMotor(finds, local => 3, remote => -1)[0].LocalIP);
        }
    }
}
