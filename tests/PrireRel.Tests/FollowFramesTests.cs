/*
 * Checks the byte layout of the follow protocol. Frame builds stream and identify replies that are
 * decoded back, and the stream data frames are compared with it. The splitter must lift reply
 * frames out of mixed text. The fixed-layout direct control frames and replies are read with
 * BitConverter, which assumes a little-endian layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class FollowFramesTests {
        // a frame with its protocol byte and end mark, the body packed 7 bits a byte, low first
        private static byte[] Frame(byte header, params (int value, int bytes)[] fields) {
            // Each frame starts with its header and protocol byte 1.
            var f = new List<byte> { header, 1 };
            foreach (var (value, bytes) in fields)
                for (int i = 0; i < bytes; i++)
                    f.Add((byte)(((uint)value >> (7 * i)) & 0x7F));
            // The end mark has the high bit set above a 7-bit CRC of all earlier bytes, while the
            // packed body bytes keep it clear.
            f.Add((byte)(0x80 | FollowFrames.Crc7(f.ToArray(), 0, f.Count)));
            return f.ToArray();
        }

        /// <summary>
        /// State, mode and event travel in one word as 1 + 2·4 + 4·16 = 73, and the test expects
        /// them back as 1, 2 and 4.
        /// </summary>
        private static readonly byte[] Reply = Frame(0xF8, (-123456, 5), (-3, 3), (-2, 2), (8, 2), (1 | 2 << 2 | 4 << 4, 2), (77, 2));

        [Fact]
        public void RepliesDecode() {
            StreamReply r;
            Assert.True(FollowFrames.TryStreamReply(Reply, 0, out r));
            Assert.Equal(new[] { -123456, -3, -2, 8, 1, 2, 4, 77 }, new[] { r.Position, r.Speed, r.Torque, r.Ux, r.State, r.Mode, r.Event, r.Time });
            IdentifyReply id;
            Assert.True(FollowFrames.TryIdentifyReply(Frame(0xF9, (1, 1), (300, 2), (2, 1)), 0, out id));
            Assert.Equal(new[] { 1, 300, 2 }, new[] { id.Protocol, id.Capabilities, id.ChainLength });
            // The two flags show in the header: with both set, 0xF0 becomes 0xF3.
            Assert.Equal(Frame(0xF0, (-1, 4), (15, 1)), FollowFrames.StreamData(-1, false, false));
            Assert.Equal(0xF3, FollowFrames.StreamData(0, true, true)[0]);
        }

        [Fact]
        public void TheSplitterTakesFramesOutOfText() {
            var replies = new List<StreamReply>();
            var splitter = new StreamReplySplitter(replies.Add);
            var bad = (byte[])Reply.Clone();
            // Only the end mark changes, toggling between 0x80 and 0x81, so the CRC check fails
            // while the length stays right.
            bad[bad.Length - 1] = (byte)(Reply[Reply.Length - 1] == 0x80 ? 0x81 : 0x80);
            // A text byte and a stray 0x81 come first, then only half a reply; the rest of that
            // reply arrives in the next call, so the splitter must carry bytes across calls.
            var bytes = new byte[] { (byte)'K', 0x81 }.Concat(Reply.Take(7)).ToArray();
            var rest = splitter.Take(bytes).Concat(splitter.Take(Reply.Skip(7).Concat(new[] { (byte)'1' }).ToArray()))
                .Concat(splitter.Take(bad)).Concat(splitter.Take(Frame(0xF8, (1, 4)))).Concat(splitter.Take(Frame(0xFC, (1, 1))))
                .Concat(splitter.Take(new[] { (byte)'\r' })).ToArray();
            // Only the text survives: K, 1 and the carriage return, with the frames and the stray
            // byte taken out. The one whole reply is delivered, and the splitter counts two bad
            // and one other.
            Assert.Equal("K1\r", System.Text.Encoding.ASCII.GetString(rest));
            Assert.Equal(-123456, Assert.Single(replies).Position);
            Assert.Equal(2, splitter.Bad);
            Assert.Equal(1, splitter.Other);
        }

        [Fact]
        public void DirectControlFramesAreLaidOut() {
            // The 28-byte frame holds position at 0, speed at 4, a torque cap at 8 (40000 is held
            // to 32767), the filter at 12, control bits at 14 and the speed cap at 16. A SpeedCap
            // of -5 is written there as 5.
            var f = FollowFrames.CsiFollowFrame(-2, new FollowOptions { Relative = true, SpeedCap = -5, TorqueMax = 40000, FilterMs = 9 }, true);
            Assert.Equal(28, f.Length);
            Assert.Equal(-2, BitConverter.ToInt32(f, 0));
            Assert.Equal(0, BitConverter.ToInt32(f, 4));
            Assert.Equal(32767, BitConverter.ToInt16(f, 8));
            Assert.Equal(9, BitConverter.ToUInt16(f, 12));
            Assert.Equal(FollowFrames.ControlFollow | FollowFrames.ControlHalt | FollowFrames.ControlRelative, BitConverter.ToUInt16(f, 14));
            Assert.Equal(5, f[16]);
            // In speed mode the target goes into the speed slot and position stays 0.
            // ControlRelative is not set even though Relative is true, and ControlHalt is absent
            // because the last argument is false.
            var speed = FollowFrames.CsiFollowFrame(700, new FollowOptions { Mode = FollowMode.Speed, Relative = true }, false);
            Assert.Equal(new[] { 0, 700 }, new[] { BitConverter.ToInt32(speed, 0), BitConverter.ToInt32(speed, 4) });
            Assert.Equal(FollowFrames.ControlFollow | FollowFrames.ControlSpeed, BitConverter.ToUInt16(speed, 14));

            // The reply needs 36 bytes, with position at 4, status at 16, current at 18, mode
            // display at 28 and error at 29; 35 bytes are refused.
            var b = new byte[36];
            BitConverter.GetBytes(-9).CopyTo(b, 4);
            BitConverter.GetBytes((short)-4).CopyTo(b, 18);
            b[16] = 1;
            b[28] = 5;
            b[29] = 3;
            CsiReply r;
            Assert.False(FollowFrames.TryCsiReply(b, 35, out r));
            Assert.True(FollowFrames.TryCsiReply(b, 36, out r));
            Assert.Equal(new[] { -9, 1, -4, 5, 3 }, new[] { r.Position, r.MotorStatus, r.Current, r.ModeDisplay, r.ErrorCode });
        }
    }
}
