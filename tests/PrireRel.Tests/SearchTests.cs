/*
 * Runs motor discovery end to end against a bench motor. Search returns a single find carrying the
 * unit type, serial, MAC and IP, plus a summary line that names it. Connect opens a link by serial
 * number and throws for an unknown one. The COM probe reads the serial from a working port and
 * reports a missing device as unavailable.
 */
using System.Collections.Generic;
using System.Linq;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class SearchTests {
        [Theory]
        [InlineData("TCP")]
        [InlineData("UDP")]
        public void SearchFindsTheMotorOnce(string unit) {
            using (var motor = Bench.Motor(unit)) {
                string summary;
                var find = Assert.Single(MotorConnection.Search(out summary));
                Assert.Equal(unit, find.Type);
                Assert.Equal(motor.Serial, find.MotorSerialNo);
                Assert.Equal("aa:bb:cc:00:12:34", find.MACAddr);
                Assert.Equal(Bench.MotorIP, find.IPAddr);
                Assert.True(find.Available);
                Assert.Contains("aa:bb:cc:00:12:34 at 10.250.0.2, " + unit + ", motor " + motor.Serial, summary);
            }
        }

        [Fact]
        public void ConnectOpensTheMotorWithThatSerial() {
            using (var motor = Bench.Motor("TCP")) {
                var link = MotorConnection.Connect(motor.Serial);
                Assert.Equal("K1014.1=" + motor.Serial, Bench.Ask(link, "K1014\r", "K1014"));
                link.Close();
                // The exception carries the serial that was asked for.
                Assert.Equal("123", Assert.Throws<MotorNotFoundException>(() => MotorConnection.Connect("123")).SerialNumber);
            }
        }

        [Fact]
        public void TheSerialProbeReadsTheSerialNumber() {
            using (var motor = Bench.Motor("COM")) {
                var results = ComPorts.ProbeAll(new[] { motor.Tty, "/nonexistent/tty" }, MotorConnection.ProbeSerial,
                    ComPorts.ProbeDeadlineMs, new HashSet<string>());
                // Results are keyed by the port name passed in, each with its own outcome.
                Assert.Equal(ComPorts.Outcome.Answered, results[motor.Tty].Outcome);
                Assert.Equal(motor.Serial, results[motor.Tty].Serial);
                Assert.Equal(ComPorts.Outcome.Unavailable, results["/nonexistent/tty"].Outcome);
            }
        }
    }
}
