using System;

namespace PrireRel.Communication {
    /// <summary>
    /// The motor's pulse multiplier, recovered from K37 alone.
    ///
    /// K37 of 40 to 99 is not supported. K37 of 100 is supported, with pulse and speed factors of 1.
    /// </summary>
    public sealed class MotorResolution : IEquatable<MotorResolution> {
        /// <summary>Encoder pulses in one turn of the motor at a pulse factor of one.</summary>
        public const int EncoderCountsPerTurn = 50000;

        private static readonly int[] PulseFactors = {
            250, 125, 100, 50,
             25,  20,  10,  5,
              2,   1,   1
        };

        /// <summary>
        /// The resolution assumed when the motor has not been read.
        /// </summary>
        public static readonly MotorResolution Assumed = new MotorResolution(10);

        public MotorResolution(int k37) {
            // Out-of-range input is clamped, so 150 is stored as 100 and compares equal to a
            // resolution built from 100.
            K37 = Math.Max(0, Math.Min(100, k37));
            if (K37 == 100) {
                PulseFactor = 1;
                SpeedFactor = 1;
                Supported = true;
                return;
            }

            // Below 40 the remainder is K37 itself; 20 to 39 reuse the 0 to 19 table with a
            // smaller speed factor.
            int flavour = K37 % 40;
            if (flavour >= 20) {
                flavour -= 20;
                SpeedFactor = 10;
            } else {
                SpeedFactor = 100;
            }
            if (flavour > 10) {
                // Every value from 10 up maps to the last entry, so K37 10 to 19 and 30 to 39 all
                // give a pulse factor of 1.
                flavour = 10;
            }
            Supported = K37 < 40;
            // Unsupported values still get a factor of 1 so the conversions never divide by zero.
            // Example: K37 22 gives flavour 2, pulse factor 100, speed factor 10, speed unit 1000.
            PulseFactor = Supported ? PulseFactors[flavour] : 1;
        }

        public int K37 { get; private set; }

        /// <summary>False for K37 of 40 to 99.</summary>
        public bool Supported { get; private set; }

        /// <summary>Encoder pulses per motor unit: 250, 125, 100, 50, 25, 20, 10, 5, 2 or 1.</summary>
        public int PulseFactor { get; private set; }

        /// <summary>The factor in front of a speed register: 100 for K37 below 20, 10 for K37 of 20 to 39, 1 for K37 of 100.</summary>
        public int SpeedFactor { get; private set; }

        /// <summary>Motor units in one turn of the motor at this K37 (200, 400, 500, 1000, 2000, 2500, 5000, 10000, 25000 or 50000).</summary>
        public int CountsPerTurn {
            // Example: a pulse factor of 250 gives 50000 / 250 = 200 units a turn.
            get { return EncoderCountsPerTurn / PulseFactor; }
        }

        /// <summary>Encoder pulses per second in one unit of <see cref="ToS"/>.</summary>
        public int SpeedUnit {
            get { return PulseFactor * SpeedFactor; }
        }

        /// <summary>True where the motor position is in encoder counts.</summary>
        public bool FullResolution {
            get { return PulseFactor == 1; }
        }

        /// <summary>True for K37 of 0 to 39, and 100.</summary>
        public static bool IsSupported(int k37) {
            return k37 >= 0 && k37 < 40 || k37 == 100;
        }

        /// <summary>
        /// Converts a position in encoder counts to motor
        /// units, rounded to the nearest unit (ties away from zero).
        /// 
        /// At full resolution this is the identity.
        /// </summary>
        public int ToMotorPosition(double counts) {
            // Only this and the signed speed conversion round ties away from zero; the other
            // conversions use Math.Round's default ties-to-even.
            return Clamp(Math.Round(counts / PulseFactor, MidpointRounding.AwayFromZero));
        }

        /// <summary>The inverse of <see cref="ToMotorPosition"/>: whole motor units back to counts.</summary>
        public int FromMotorPosition(int motor) {
            return Clamp((double)motor * PulseFactor);
        }

        /// <summary>
        /// A speed in encoder pulses per second, in units of <see cref="SpeedUnit"/> rounded to the nearest.
        /// 
        /// Zero and below mean zero; any positive speed gives at least one.
        /// </summary>
        public int ToS(double pulsesPerSecond) {
            // Written as a negated comparison so NaN also returns zero.
            if (!(pulsesPerSecond > 0.0)) {
                return 0;
            }
            // The floor of one keeps a small positive speed from becoming a stop: 300 pulses/s
            // with a unit of 1000 gives 1, not 0.
            return Math.Max(1, Clamp(Math.Round(pulsesPerSecond / SpeedUnit)));
        }

        /// <summary>A speed in encoder pulses per second in units of <see cref="SpeedUnit"/>, signed, ties away from zero.</summary>
        public int ToSpeedValue(double pulsesPerSecond) {
            return Clamp(Math.Round(pulsesPerSecond / SpeedUnit, MidpointRounding.AwayFromZero));
        }

        public double FromSpeedValue(int s) {
            return (double)s * SpeedUnit;
        }

        /// <summary>
        /// An acceleration in units of 1000 * <see cref="PulseFactor"/>;
        /// zero and below mean zero, any positive value gives at least one.
        /// </summary>
        public int ToA(double pulsesPerSecond2) {
            if (!(pulsesPerSecond2 > 0.0)) {
                return 0;
            }
            // Example: 25000 pulses/s² with a pulse factor of 5 gives 25000 / 5000 = 5.
            return Math.Max(1, Clamp(Math.Round(pulsesPerSecond2 / (1000.0 * PulseFactor))));
        }

        public double FromA(int a) {
            return a * 1000.0 * PulseFactor;
        }

        /// <summary>
        /// A speed in units of 100 * <see cref="PulseFactor"/> pulses a second, as <c>K42</c> takes it,
        /// rounded to the nearest.
        /// </summary>
        public int ToK42(double pulsesPerSecond) {
            return Clamp(Math.Round(pulsesPerSecond / (100.0 * PulseFactor)));
        }

        public double FromK42(int k42) {
            return k42 * 100.0 * PulseFactor;
        }

        /// <summary>
        /// The same for <c>K48</c>, in units of 100 * <see cref="PulseFactor"/> counts.
        /// </summary>
        public int ToK48(double counts) {
            return Clamp(Math.Round(counts / (100.0 * PulseFactor)));
        }

        public double FromK48(int k48) {
            return k48 * 100.0 * PulseFactor;
        }

        /// <summary>
        /// The reported value scaled up by the resolution's pulse multiplier.
        /// </summary>
        public int CaptureSpeedAsK37Ten(int reported) {
            return Clamp((double)reported * PulseFactor);
        }

        /// <summary>
        /// Saturates rather than wrapping, and maps NaN to zero, so every conversion returns a
        /// valid int.
        /// </summary>
        private static int Clamp(double value) {
            if (double.IsNaN(value)) {
                return 0;
            }
            if (value >= int.MaxValue) {
                return int.MaxValue;
            }
            if (value <= int.MinValue) {
                return int.MinValue;
            }
            return (int)value;
        }

        public bool Equals(MotorResolution other) {
            // Equality and the hash rest on the clamped K37 alone, since every other property
            // derives from it.
            return other != null && other.K37 == K37;
        }

        public override bool Equals(object obj) {
            return Equals(obj as MotorResolution);
        }

        public override int GetHashCode() {
            return K37;
        }

        public override string ToString() {
            return "K37=" + K37 + (Supported
                ? " (" + CountsPerTurn + " a turn, S in " + SpeedUnit + " pulses/s)"
                : " (not supported)");
        }
    }
}
