/*
 * Pins how MotorResolution turns a K37 value into pulse and speed factors and a supported flag. It
 * also fixes how positions, speeds and accelerations are converted, and which resolutions compare
 * equal.
 */
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class MotorResolutionTests {
        /// <summary>
        /// Rows map K37 to factors: 0 and -3 give 250 and 100, 50 gives 1 and 100 but is
        /// unsupported, and 100 and 150 both give 1 and 1.
        /// </summary>
        [Theory]
        [InlineData(0, 250, 100, true)]
        [InlineData(7, 5, 100, true)]
        [InlineData(15, 1, 100, true)]
        [InlineData(22, 100, 10, true)]
        [InlineData(50, 1, 100, false)]
        [InlineData(100, 1, 1, true)]
        [InlineData(150, 1, 1, true)]
        [InlineData(-3, 250, 100, true)]
        public void K37GivesTheFactors(int k37, int pulse, int speed, bool supported) {
            var r = new MotorResolution(k37);
            Assert.Equal(pulse, r.PulseFactor);
            Assert.Equal(speed, r.SpeedFactor);
            Assert.Equal(supported, r.Supported);
        }

        [Fact]
        public void ConversionsRound() {
            var r = new MotorResolution(0);
            // With pulse factor 250, 125 is exactly half a step, and it rounds to 1 or -1 away
            // from zero; 100 steps give 100 × 250 = 25000.
            Assert.Equal(1, r.ToMotorPosition(125));
            Assert.Equal(-1, r.ToMotorPosition(-125));
            Assert.Equal(25000, r.FromMotorPosition(100));
            Assert.Equal(1, r.ToS(300));
            // NaN and negative speeds both come out as 0.
            Assert.Equal(0, r.ToS(double.NaN));
            Assert.Equal(0, r.ToS(-5));
            Assert.Equal(1, r.ToA(1));
            Assert.Equal(0, r.ToA(0));
            // int.MaxValue × 250 would overflow, yet the result is int.MaxValue, so the product is
            // held at the int limit.
            Assert.Equal(int.MaxValue, r.FromMotorPosition(int.MaxValue));
        }

        [Fact]
        public void EqualityRestsOnK37() {
            // 100 and 150 compare equal, 10 and 11 do not, and comparing with null gives false.
            Assert.Equal(new MotorResolution(100), new MotorResolution(150));
            Assert.NotEqual(new MotorResolution(10), new MotorResolution(11));
            Assert.False(new MotorResolution(10).Equals(null));
        }
    }
}
