/*
 * Checks the Catmull-Rom drawing routine. Each given point must land on the sample that starts its
 * segment, and a flat stretch must stay flat. A zero step count or a single point must be refused.
 */
using System;
using System.Linq;
using PrireRel.Spline;
using Xunit;

namespace PrireRel.Tests {
    public class CMSplineTests {
        [Fact]
        public void TheCurvePassesThroughEveryPoint() {
            var y = new double[] { 0, 10, 4, 4, -6 };
            var q = CMSpline.DrawCatmullRom(y, 8);
            // Five points with 8 steps per segment give 4 × 8 + 1 = 33 samples; the extra one is
            // the last point itself.
            Assert.Equal((y.Length - 1) * 8 + 1, q.Length);
            // Point i sits at sample i × 8 and is compared to nine decimal places.
            for (int i = 0; i < y.Length; i++)
                Assert.Equal(y[i], q[i * 8], 9);
            // the flat run from 4 to 4 stays flat: the monotonic limit
            Assert.All(q.Skip(16).Take(9), v => Assert.Equal(4, v, 9));
        }

        [Fact]
        public void TwoPointsMakeOneSegment() {
            var q = CMSpline.DrawCatmullRom(new double[] { 2, 12 }, 10);
            // Two points and 10 steps give 1 × 10 + 1 = 11 samples, and the middle sample 5 lies
            // halfway: (2 + 12) / 2 = 7.
            Assert.Equal(11, q.Length);
            Assert.Equal(2, q[0], 9);
            Assert.Equal(7, q[5], 9);
            Assert.Equal(12, q[10], 9);
        }

        [Fact]
        public void TimeAndPointsAreChecked() {
            Assert.Throws<ArgumentOutOfRangeException>(() => CMSpline.DrawCatmullRom(new double[] { 1, 2 }, 0));
            Assert.Throws<ArgumentException>(() => CMSpline.DrawCatmullRom(new double[] { 1 }, 5));
        }
    }
}
