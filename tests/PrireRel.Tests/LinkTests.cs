/*
 * Runs the motor link against a bench motor for each unit type. A K1014 request comes back as
 * "K1014.1=" followed by the serial. A COM link can be closed and reopened many times without
 * raising ConnectionLost. A link that the far side drops raises ConnectionLost exactly once, with
 * a loss kind that depends on the unit.
 */
using System.Collections.Generic;
using System.Threading;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class LinkTests {
        [Theory]
        [InlineData("COM")]
        [InlineData("TCP")]
        [InlineData("UDP")]
        public void TheMotorAnswersOverEachLink(string unit) {
            using (var motor = Bench.Motor(unit)) {
                var link = Bench.Open(motor);
                Assert.True(link.isConnected);
                Assert.Equal("K1014.1=" + motor.Serial, Bench.Ask(link, "K1014\r", "K1014"));
                link.Close();
            }
        }

        [Fact]
        public void AComLinkOpensAgainAfterClose() {
            using (var motor = Bench.Motor("COM")) {
                var link = Bench.Open(motor);
                var losses = new List<ConnectionLostEventArgs>();
                link.ConnectionLost += (s, e) => losses.Add(e);
                for (int i = 0; i < 5; i++) {
                    link.Close();
                    link.Open();
                    Assert.Equal("K1014.1=" + motor.Serial, Bench.Ask(link, "K1014\r", "K1014"));
                }
                // The pause gives any late loss report from the close-and-open cycles time to
                // arrive before losses is checked for being empty.
                Thread.Sleep(300);
                Assert.Empty(losses);
                Assert.True(link.isConnected);
                link.Close();
            }
        }

        [Theory]
        [InlineData("TCP", ConnectionLossKind.ClosedByMotor)]
        [InlineData("COM", ConnectionLossKind.PortClosed)]
        public void ALostLinkIsReportedOnce(string unit, ConnectionLossKind kind) {
            using (var motor = Bench.Motor(unit)) {
                var link = Bench.Open(motor);
                var losses = new List<ConnectionLostEventArgs>();
                link.ConnectionLost += (s, e) => losses.Add(e);
                Bench.Ask(link, "K1014\r", "K1014");
                // For TCP the motor drops its client and ClosedByMotor is expected; for COM the
                // cable is cut and PortClosed is expected.
                if (unit == "TCP")
                    motor.DropClient();
                else
                    motor.CutCable();
                Bench.Until(() => losses.Count > 0);
                // Waiting again after the first report gives a duplicate report time to appear, so
                // that Assert.Single can catch it.
                Thread.Sleep(300);
                Assert.Single(losses);
                Assert.Equal(kind, losses[0].Kind);
                Assert.False(link.isConnected);
                // The description must quote the K1014 request sent before the loss, with its
                // carriage return written as \r.
                Assert.Contains("\"K1014\\r\"", losses[0].Describe());
            }
        }
    }
}
