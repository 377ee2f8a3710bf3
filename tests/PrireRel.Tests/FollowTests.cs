using System.Collections.Generic;
using System.Threading;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class FollowTests {
        private static List<FollowEndedEventArgs> Follow(MotorConnection link, FollowOptions options) {
            var ended = new List<FollowEndedEventArgs>();
            link.Follower.Ended += (s, e) => { lock (ended) ended.Add(e); };
            FollowEndedEventArgs refused;
            // Start reports why it refused through its out argument, whose text becomes the assert
            // message.
            Assert.True(link.Follower.Start(options, out refused), refused?.ToString());
            return ended;
        }

        [Theory]
        [InlineData("COM")]
        [InlineData("TCP")]
        public void TheMotorFollowsTheTarget(string unit) {
            using (var motor = Bench.Motor(unit)) {
                var link = Bench.Open(motor);
                var ended = Follow(link, new FollowOptions());
                Assert.Equal(unit == "COM" ? 1 : 5, unit == "COM" ? motor.State : motor.DirectMode);
                foreach (var target in new[] { 1000, -2500, 40000 }) {
                    link.Follower.SetTarget(target);
                    Bench.Until(() => motor.Position == target);
                }
                link.Follower.Stop();
                Assert.Equal(FollowEnd.Stopped, Assert.Single(ended).Reason);
                Assert.Equal(unit == "COM" ? 3 : 0, unit == "COM" ? motor.Event : motor.DirectMode);
                link.Close();
            }
        }

        [Theory]
        [InlineData("COM")]
        [InlineData("TCP")]
        public void SpeedModeMovesUntilStopped(string unit) {
            using (var motor = Bench.Motor(unit)) {
                var link = Bench.Open(motor);
                Follow(link, new FollowOptions { Mode = FollowMode.Speed });
                link.Follower.SetTarget(100000);
                int from = motor.Position;
                // A target is a speed here, so the motor keeps moving; the 200 ms wait then shows
                // that Stop really halted it.
                Bench.Until(() => motor.Position > from + 100);
                link.Follower.Stop();
                int stoppedAt = motor.Position;
                Thread.Sleep(200);
                Assert.Equal(stoppedAt, motor.Position);
                link.Close();
            }
        }

        [Fact]
        public void TargetsAreInEncoderCounts() {
            using (var motor = Bench.Motor("COM", k37: 0)) {
                var link = Bench.Open(motor);
                Assert.Equal(250, link.Translation.PulseFactor);
                Follow(link, new FollowOptions());
                link.Follower.SetTarget(25000);
                Bench.Until(() => motor.Position == 100);
                Bench.Until(() => link.Follower.LastReply.Position == 25000);
                link.Close();
            }
        }

        [Theory]
        [InlineData("TCP", 0xE001, 1)]
        [InlineData("COM", -3, -3)]
        public void AFollowedStatusIsThePolledOne(string unit, int replied, int shown) {
            // No motor is needed, since NoteFollowed alone sets Status. TCP turns 0xE001 into 1
            // while COM passes -3 through unchanged.
            var link = new MotorConnection(new ConnectionInformation { Type = unit });
            link.NoteFollowed(new FollowReply(0, 0, replied, System.DateTime.Now));
            Assert.Equal(shown, link.Status);
        }

        [Fact]
        public void FollowEndsWithTheLink() {
            FollowEndedEventArgs refused;
            // A link that was never opened refuses Start with ConnectionLost.
            var closed = new MotorConnection(new ConnectionInformation { Type = "TCP", IPAddr = Bench.MotorIP });
            Assert.False(closed.Follower.Start(null, out refused));
            Assert.Equal(FollowEnd.ConnectionLost, refused.Reason);
            using (var motor = Bench.Motor("TCP")) {
                var link = Bench.Open(motor);
                var ended = Follow(link, new FollowOptions());
                motor.DropClient();
                Bench.Until(() => { lock (ended) return ended.Count == 1; });
                Assert.Equal(FollowEnd.ConnectionLost, ended[0].Reason);
            }
        }
    }
}
