/*
 * Checks over TCP and COM that a change to the bench motor's position reaches the link's Position
 * property and raises PropertyChanged for it. It also checks that a K1014 request is still
 * answered while the link watches the motor.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PrireRel.Tests {
    public class WatchTests {
        [Theory]
        [InlineData("TCP")]
        [InlineData("COM")]
        public void PositionFollowsTheMotor(string unit) {
            using (var motor = Bench.Motor(unit)) {
                var link = Bench.Open(motor);
                var changed = new List<string>();
                var lines = new List<string>();
                link.PropertyChanged += (s, e) => { lock (changed) changed.Add(e.PropertyName); };
                link.LineReceived += (s, e) => { lock (lines) lines.Add(e.Line); };
                motor.Position = 12345;
                Bench.Until(() => link.Position == 12345);
                lock (changed) Assert.Contains("Position", changed);
                Assert.Equal("K1014.1=" + motor.Serial, Bench.Ask(link, "K1014\r", "K1014"));
                // Every line passed to LineReceived has the form K, number, equals sign, digits.
                // The lists are locked because the handlers may run alongside the test.
                lock (lines) Assert.All(lines, l => Assert.Matches("^K[0-9.]+=[0-9]+$", l));
                link.Close();
            }
        }
    }
}
