using System;

namespace PrireRel.Spline {
    public static class CMSpline {
        /// <summary>
        /// Returns y sample data with n dimension.
        /// </summary>
        /// <param name="y">Control points (y axis from IG Manager)</param>
        /// <param name="time">Time in ms</param>
        /// <returns>y sample data</returns>
        public static double[] DrawCatmullRom(double[] y, int time) {
            //y: control points, T: time
            //num: number of y sample
            int num = y.Length;

            // y.Length is read above, so a null y throws before these checks. time is checked
            // before the point count.
            if (time < 1)
                throw new System.ArgumentOutOfRangeException("Time must be greater than 0");
            else if (num < 2)
                throw new System.ArgumentException("Minimum 2 points required");

            double p0, p1, p2, p3;
            //The number of sample data: y.Length times time
            var Q = new double[(y.Length - 1) * time + 1];
            int i = 0, YQ = 0;
            if (num == 2) {
                p1 = y[i];
                p2 = y[i + 1];
                //calc p0 and p3
                p0 = p1 - p2 + p1;
                p3 = p2 + p2 - p1;

                for (int T = 0; T <= time; T++) {
                    Q[YQ++] = PositionAt(p0, p1, p2, p3, T, time);
                }

                return Q;
            }
            //calc p0... pn
            p0 = y[0] - (y[1] - y[0]);
            p1 = y[i];
            p2 = y[i + 1];
            p3 = y[i + 2];
            // T stops short of time, since the next segment's first sample is this one's end.
            for (int T = 0; T < time; T++) {
                Q[YQ++] = PositionAt(p0, p1, p2, p3, T, time);
            }
            for (i = 1; i < y.Length - 2; i++) {
                p0 = y[i - 1];
                p1 = y[i];
                p2 = y[i + 1];
                p3 = y[i + 2];
                for (int T = 0; T < time; T++) {
                    Q[YQ++] = PositionAt(p0, p1, p2, p3, T, time);
                }
            }
            p0 = y[i - 1];
            p1 = y[i];
            p2 = y[i + 1];
            p3 = p2 + p2 - p1;
            // Only the last segment includes T == time, which lands on the final control point.
            for (int T = 0; T <= time; T++) {
                Q[YQ++] = PositionAt(p0, p1, p2, p3, T, time);
            }

            return Q;
        }

        public static double PositionAt(double y0, double y1, double y2, double y3, int t, int T) {
            // Guards the division by T below.
            if (T <= 0) return y1;

            double dY = y2 - y1;
            double m1 = Slope(y1 - y0, dY);
            double m2 = Slope(dY, y3 - y2);
            // The cubic passes through y1 at x = 0 and y2 at x = 1, with slopes m1 and m2 there.
            double a0 = m1;
            double a1 = 3 * dY - 2 * m1 - m2;
            double a2 = m1 + m2 - 2 * dY;

            double x = (double)t / T;
            return y1 + ((a2 * x + a1) * x + a0) * x;
        }

        private static double Slope(double dA, double dB) {
            double slope = (dA + dB) / 2;

            //Monotonic limitation
            double limit = 3 * Math.Min(Math.Abs(dA), Math.Abs(dB));

            if (slope > limit)
                return limit;
            else if (slope < -limit)
                return -limit;
            return slope;
        }
    }

}
