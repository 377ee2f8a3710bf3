/*
 * Builds and parses the motor's two wire formats. The direct control format uses a 28-byte request
 * and a 36-byte reply, with little-endian integers at fixed offsets; CsiSession sends and reads
 * these. The stream format puts a header byte in 0xF0-0xFC, then the protocol byte, then a body of
 * 7-bit bytes, then an end mark whose high bit is set and whose low 7 bits are a CRC over
 * everything before it. Stream fields are packed low bits first, 7 per byte, so only the header
 * and the end mark have the high bit set.
 */
namespace PrireRel.Communication
{
    internal static class FollowFrames
    {
        /// <summary>The single motor's direct control port over UDP.</summary>
        internal const int CsiPort = 10002;

        /// <summary>The request frame is 28 bytes.</summary>
        internal const int CsiFrameLength = 28;

        /// <summary>The reply frame is 36 bytes.</summary>
        internal const int CsiReplyLength = 36;

        internal const sbyte ModeCml = 0;

        /// <summary>Dynamic Position mode.</summary>
        internal const sbyte ModeDynamicPosition = 5;

        /// <summary>
        /// Control word bits for the direct control request (follow, halt, relative target and
        /// speed mode), combined with OR.
        /// </summary>
        internal const ushort ControlFollow = 0x0001;

        internal const ushort ControlHalt = 0x0002;

        internal const ushort ControlRelative = 0x0004;

        internal const ushort ControlSpeed = 0x0008;

        /// <summary>Stream timeout in position mode: 1000 ms.</summary>
        internal const int StreamTimeoutPositionMs = 1000;

        /// <summary>and 300 ms in speed mode.</summary>
        internal const int StreamTimeoutSpeedMs = 300;

        /// <summary>MotorStatus bit 0 is the position error overflow alarm.</summary>
        internal const int CsiOverflowAlarm = 0x0001;

        internal const int Protocol = 1;

        internal const byte MotorId = 1;

        internal const byte HeaderData = 0xF0;

        internal const byte HeaderOptions = 0xF4;

        internal const byte HeaderStatus = 0xF5;

        internal const byte HeaderIdentify = 0xF6;

        internal const byte HeaderReply = 0xF8;

        internal const byte HeaderIdentifyReply = 0xF9;

        internal const byte HeaderLast = 0xFC;

        internal const byte FlagReply = 0x01;

        internal const byte FlagEnd = 0x02;

        internal const int StreamReplyLength = 19;

        internal const int IdentifyReplyLength = 7;

        internal const int LongestBody = 120;

        /// <summary>
        /// Layout, all little-endian: target at 0, speed at 4, torque at 8, acceleration at 10,
        /// filter at 12, control word at 14 and mode at 16. Bytes 17-27 stay zero.
        /// </summary>
        internal static byte[] CsiFrame(int target, int speed, short torque, ushort acceleration, ushort filterMs, ushort controlWord, sbyte mode)
        {
            var f = new byte[CsiFrameLength];
            PutInt(f, 0, target);
            PutInt(f, 4, speed);
            PutShort(f, 8, (ushort)torque);
            PutShort(f, 10, acceleration);
            PutShort(f, 12, filterMs);
            PutShort(f, 14, controlWord);
            f[16] = (byte)mode;
            return f;
        }

        internal static byte[] CsiFrame(int target, FollowOptions options, ushort controlWord, sbyte mode)
        {
            // Clamps each option to its field: speed cap to at least 0, torque to 0-32767,
            // acceleration to 0-65535 and filter to 0-1024.
            return CsiFrame(target,
                System.Math.Max(0, options.SpeedCap),
                (short)Clamp(options.TorqueMax, 0, 32767),
                (ushort)Clamp(options.Acceleration, 0, 65535),
                (ushort)Clamp(options.FilterMs, 0, 1024),
                controlWord, mode);
        }

        internal static byte[] CsiFollowFrame(int value, FollowOptions options, bool halt)
        {
            // The mode is always Dynamic Position. In speed mode the value goes in the speed field
            // with target 0, and the speed cap is not sent; otherwise the value is the target and
            // the speed cap fills the speed field. For example, a halting relative position frame
            // has control word 0x0001 | 0x0002 | 0x0004 = 0x0007.
            var word = (ushort)(ControlFollow | (halt ? ControlHalt : 0));
            if (options.Mode == FollowMode.Speed)
                return CsiFrame(0, value, (short)Clamp(options.TorqueMax, 0, 32767),
                    (ushort)Clamp(options.Acceleration, 0, 65535),
                    (ushort)Clamp(options.FilterMs, 0, 1024),
                    (ushort)(word | ControlSpeed), ModeDynamicPosition);
            return CsiFrame(value, options,
                (ushort)(word | (options.Relative ? ControlRelative : 0)), ModeDynamicPosition);
        }

        internal static bool TryCsiReply(byte[] b, int length, out CsiReply reply)
        {
            reply = null;
            // Any buffer of at least 36 bytes is accepted. Only offsets 0-19, 28 and 29 are read,
            // ModeDisplay as an unsigned byte and Current as a signed 16-bit value.
            if (b == null || length < CsiReplyLength)
                return false;
            reply = new CsiReply
            {
                CpuTime = GetInt(b, 0),
                Position = GetInt(b, 4),
                MotionTarget = GetInt(b, 8),
                Speed = GetInt(b, 12),
                MotorStatus = GetShort(b, 16),
                Current = (short)GetShort(b, 18),
                ModeDisplay = b[28],
                ErrorCode = b[29]
            };
            return true;
        }

        internal static bool IsHeader(byte b)
        {
            // Headers run from 0xF0 to 0xFC inclusive.
            return b >= HeaderData && b <= HeaderLast;
        }

        // ----------------------------------- Stream Data --------------------------------------

        /// <summary>One Stream Data packet carrying 32-bit data. Mode selects what it means.</summary>
        internal static byte[] StreamData(int value, bool reply, bool end)
        {
            // The low header bits flag a wanted reply and the end of the stream; with both set the
            // header is 0xF3. The frame is 8 bytes long: header, protocol, 5 value bytes and the
            // end mark.
            var header = (byte)(HeaderData | (reply ? FlagReply : 0) | (end ? FlagEnd : 0));
            return Framed(header, Pack32(value));
        }

        /// <summary>Options: mode, acceleration, torque, filter and speed cap.</summary>
        internal static byte[] StreamOptions(FollowOptions options)
        {
            // The body is 13 bytes: mode, acceleration in 3 bytes (21 bits), torque in 2 (14
            // bits), filter in 2, two zero bytes, and the speed cap in 3. Clamping each value to
            // its width keeps every byte below 0x80.
            var b = new byte[13];
            b[0] = (byte)StreamMode(options);
            Unsigned(b, 1, Clamp(options.Acceleration, 0, 0x1FFFFF), 3);
            Unsigned(b, 4, Clamp(options.TorqueMax, 0, 0x3FFF), 2);
            Unsigned(b, 6, Clamp(options.FilterMs, 0, 1024), 2);
            Unsigned(b, 8, 0, 2);
            Unsigned(b, 10, Clamp(options.SpeedCap, 0, 0x1FFFFF), 3);
            return Framed(HeaderOptions, b);
        }

        internal static int StreamMode(FollowOptions options)
        {
            // Stream mode codes are 2 for speed, 1 for relative position and 0 for absolute
            // position; Relative is ignored in speed mode.
            if (options.Mode == FollowMode.Speed)
                return 2;
            return options.Relative ? 1 : 0;
        }

        internal static byte[] StreamStatus()
        {
            return Framed(HeaderStatus, new byte[0]);
        }

        internal static byte[] StreamIdentify()
        {
            return Framed(HeaderIdentify, new byte[0]);
        }

        /// <summary>
        /// The length of a framed packet starting at offset, from the header through the end mark, or
        /// 0 when no valid frame is there.
        /// </summary>
        internal static int FrameLength(byte[] b, int offset)
        {
            // The end mark is the first byte at or above 0x80 after the header, so body bytes must
            // stay below 0x80. For example, a status frame of F5, 01 and its end mark has length
            // 3. The result is 0 when no such byte lies within reach, including when the buffer
            // ends first.
            if (b == null || offset >= b.Length)
                return 0;
            // the end mark comes at most LongestBody + 1 bytes after the header
            for (int i = offset + 1; i < b.Length && i - offset <= LongestBody + 1; i++)
                if (b[i] >= 0x80)
                    return i - offset + 1;
            return 0;
        }

        private static bool FrameOk(byte[] b, int offset, int length, int known)
        {
            // The length must reach the known size of that frame; longer frames pass and their
            // extra bytes are ignored. A length of 0 fails the first test before any byte is read.
            if (length < known || b[offset + 1] != Protocol)
                return false;
            return b[offset + length - 1] == (0x80 | Crc7(b, offset, length - 1));
        }

        internal static bool TryStreamReply(byte[] b, int offset, out StreamReply reply)
        {
            reply = null;
            if (b == null || offset >= b.Length || b[offset] != HeaderReply)
                return false;
            var length = FrameLength(b, offset);
            if (!FrameOk(b, offset, length, StreamReplyLength))
                return false;
            // Offsets from the header: position in 5 bytes at +2, speed as 21-bit signed at +7,
            // torque and Ux as 14-bit signed at +10 and +12, status at +14, time at +16 and the
            // end mark at +18. The status holds state in bits 0-1, mode in bits 2-3 and event in
            // bits 4-7.
            var status = Field(b, offset + 14, 2);
            reply = new StreamReply
            {
                Position = Unpack32(b, offset + 2),
                Speed = Signed(Field(b, offset + 7, 3), 21),
                Torque = Signed(Field(b, offset + 10, 2), 14),
                Ux = Signed(Field(b, offset + 12, 2), 14),
                State = status & 3,
                Mode = (status >> 2) & 3,
                Event = (status >> 4) & 0x0F,
                Time = Field(b, offset + 16, 2)
            };
            return true;
        }

        internal static bool TryIdentifyReply(byte[] b, int offset, out IdentifyReply reply)
        {
            reply = null;
            if (b == null || offset >= b.Length || b[offset] != HeaderIdentifyReply)
                return false;
            var length = FrameLength(b, offset);
            if (!FrameOk(b, offset, length, IdentifyReplyLength))
                return false;
            // Protocol sits at +2, a 14-bit capability field at +3, the chain length at +5 and the
            // end mark at +6.
            reply = new IdentifyReply
            {
                Protocol = b[offset + 2],
                Capabilities = Field(b, offset + 3, 2),
                ChainLength = b[offset + 5]
            };
            return true;
        }

        // The check covers the header and every body byte.
        internal static int Crc7(byte[] b, int offset, int count)
        {
            // A 7-bit CRC with polynomial 0x09 and initial value 0, taking bits most significant
            // first with no final inversion. The result is 0-127 and becomes the end mark with bit
            // 7 set.
            int crc = 0;
            for (int i = 0; i < count; i++)
            {
                int data = b[offset + i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (((data >> 7) ^ (crc >> 6)) & 1) != 0 ? ((crc << 1) ^ 0x09) & 0x7F : (crc << 1) & 0x7F;
                    data = (data << 1) & 0xFF;
                }
            }
            return crc;
        }

        // ----------------------------------- encodings ----------------------------------------

        private static byte[] Framed(byte header, byte[] payload)
        {
            // The frame is the header, the protocol byte, the payload and the end mark, so its
            // length is the payload length plus 3.
            var f = new byte[payload.Length + 3];
            f[0] = header;
            f[1] = Protocol;
            System.Array.Copy(payload, 0, f, 2, payload.Length);
            f[f.Length - 1] = (byte)(0x80 | Crc7(f, 0, f.Length - 1));
            return f;
        }

        /// <summary>Low bits first, 7 per byte, 5 bytes for a full 32-bit value.</summary>
        private static byte[] Pack32(int value)
        {
            // For example, 0x80000000 packs to 00 00 00 00 08: the fifth byte holds bits 28-31, so
            // it never exceeds 0x0F.
            uint u = (uint)value;
            return new[]
            {
                (byte)(u & 0x7F),
                (byte)((u >> 7) & 0x7F),
                (byte)((u >> 14) & 0x7F),
                (byte)((u >> 21) & 0x7F),
                (byte)((u >> 28) & 0x0F)
            };
        }

        private static int Unpack32(byte[] b, int offset)
        {
            // Inverse of Pack32: four 7-bit groups give bits 0-27, and the low 4 bits of the fifth
            // byte give bits 28-31.
            return Field(b, offset, 4) | ((b[offset + 4] & 0x0F) << 28);
        }

        private static void Unsigned(byte[] b, int offset, int value, int n)
        {
            // Writes n 7-bit groups low first; bits above 7n are dropped, so callers clamp first.
            for (int i = 0; i < n; i++)
                b[offset + i] = (byte)((value >> (7 * i)) & 0x7F);
        }

        private static int Field(byte[] b, int offset, int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++)
                v |= b[offset + i] << (7 * i);
            return v;
        }

        private static int Signed(int v, int bits)
        {
            // Sign-extends a two's-complement value of the given width; for example, 21-bit
            // 0x1FFFFF becomes 0x1FFFFF - 0x200000 = -1.
            return (v & (1 << (bits - 1))) == 0 ? v : v - (1 << bits);
        }

        private static int Clamp(int v, int min, int max)
        {
            return v < min ? min : (v > max ? max : v);
        }

        private static void PutInt(byte[] b, int offset, int v)
        {
            // Little-endian, lowest byte first.
            b[offset] = (byte)v;
            b[offset + 1] = (byte)(v >> 8);
            b[offset + 2] = (byte)(v >> 16);
            b[offset + 3] = (byte)(v >> 24);
        }

        private static void PutShort(byte[] b, int offset, ushort v)
        {
            b[offset] = (byte)v;
            b[offset + 1] = (byte)(v >> 8);
        }

        private static int GetInt(byte[] b, int offset)
        {
            // Little-endian 32-bit read, the inverse of PutInt.
            return b[offset] | b[offset + 1] << 8 | b[offset + 2] << 16 | b[offset + 3] << 24;
        }

        private static int GetShort(byte[] b, int offset)
        {
            // Unsigned 16-bit result from 0 to 65535; TryCsiReply casts it to short for Current.
            return b[offset] | b[offset + 1] << 8;
        }
    }

    /// <summary>One decoded 36-byte direct control reply frame.</summary>
    internal sealed class CsiReply
    {
        /// <summary>
        /// Offsets in the reply: CpuTime 0, Position 4, MotionTarget 8, Speed 12, MotorStatus 16,
        /// Current 18, ModeDisplay 28 and ErrorCode 29.
        /// </summary>
        internal int CpuTime;
        internal int Position;
        internal int MotionTarget;
        internal int Speed;
        internal int MotorStatus;
        internal short Current;
        internal int ModeDisplay;
        internal int ErrorCode;
    }

    internal sealed class StreamReply
    {
        /// <summary>The 2-bit state in bits 0-1 of the status.</summary>
        internal const int StateIdle = 0;

        internal const int StateRun = 1;

        /// <summary>The 4-bit event in bits 4-7 of the status.</summary>
        internal const int EventNone = 0;

        internal const int EventNotReady = 1;

        internal const int EventBusy = 2;

        internal const int EventEnd = 3;

        internal const int EventTimeout = 4;

        internal const int EventStop = 5;

        internal const int EventFree = 6;

        internal const int EventMode = 7;

        internal const int EventOptionsRefused = 8;

        /// <summary>
        /// Decoded by TryStreamReply; Speed is 21-bit signed, Torque and Ux are 14-bit signed, and
        /// Time is 14-bit unsigned.
        /// </summary>
        internal int Position;
        internal int Speed;
        internal int Torque;
        internal int Ux;

        internal int State;
        internal int Mode;
        internal int Event;
        internal int Time;
    }

    internal sealed class IdentifyReply
    {
        /// <summary>
        /// Decoded by TryIdentifyReply from a frame of at least 7 bytes.
        /// </summary>
        internal int Protocol;
        internal int Capabilities;
        internal int ChainLength;
    }
}
