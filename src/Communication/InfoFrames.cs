namespace PrireRel.Communication {
    // The motor's info query and its answer: packing the one and parsing the other.
    internal static class InfoFrames {
        // the info port, and the ids carried in the fourth byte of a query and of its answer
        internal const int Port = 30718;
        internal const byte QueryId = 0xF4;
        internal const byte AnswerId = 0xF5;

        // four bytes: the caller's echo byte, two zeros and the query id
        internal static byte[] Query(byte echo) {
            // TryAnswer reads byte 0 of an answer as Echo.
            return new byte[] { echo, 0, 0, QueryId };
        }

        internal const int AnswerLength = 31;
        // the top three bits of the motor status word, which InfoAnswer.Status leaves out
        internal const int StatusOnlyBits = 0xE000;

        // the fields after the echo byte are little endian; a frame that is missing, too short or
        // not an answer is declined
        internal static bool TryAnswer(byte[] b, int length, out InfoAnswer answer) {
            answer = null;
            // length is checked before b[3] is read. The 31 bytes cover every offset read below,
            // up to Mode at byte 30.
            if (b == null || length < AnswerLength || b[3] != AnswerId)
                return false;
            answer = new InfoAnswer {
                Echo = b[0],
                CpuTime = Int(b, 4),
                Position = Int(b, 8),
                Target = Int(b, 12),
                MotorStatus = b[16] | (b[17] << 8),
                Mode = b[30]
            };
            return true;
        }

        static int Int(byte[] b, int offset) {
            // Byte offset+3 lands in the sign bit, so the bytes 00 00 00 80 read as int.MinValue.
            return b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24);
        }
    }

    // One answer, decoded.
    internal sealed class InfoAnswer {
        internal int Echo;
        internal int CpuTime;
        internal int Position;
        internal int Target;
        /// <summary>
        /// two bytes, so 0 to 65535 and never negative
        /// </summary>
        internal int MotorStatus;
        internal int Mode;

        // the motor status word without the bits of InfoFrames.StatusOnlyBits
        internal int Status {
            // A status word of 0xE001 gives 0x0001.
            get { return MotorStatus & ~InfoFrames.StatusOnlyBits; }
        }
    }
}
