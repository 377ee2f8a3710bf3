using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class FirmwareTests {
        // an S-record with its count and checksum
        internal static string Record(char type, uint address, byte[] data) {
            // The count byte covers four address bytes, the data and the checksum: 4 + n + 1.
            var bytes = new List<byte> { (byte)(data.Length + 5) };
            // BitConverter yields the low byte first on a little-endian machine, and reversing
            // puts the address high byte first, as the record expects.
            bytes.AddRange(BitConverter.GetBytes(address).Reverse());
            bytes.AddRange(data);
            // Minus binds before &, so the checksum is (0xFF − sum) & 0xFF over count, address and
            // data. For example, count 3 and a two-byte address 0001 sum to 4, and 0xFF − 4 gives
            // the FB seen in the tests.
            bytes.Add((byte)(0xFF - bytes.Sum(b => b) & 0xFF));
            return "S" + type + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        // X, a rescue flasher and its S7, a firmware of three records and its S7
        internal static readonly string File = string.Join("\r\n", new[] {
            "X", Record('3', 0x1000, Encoding.ASCII.GetBytes(FirmwareFile.RescueBanner)), Record('7', 0x1000, new byte[0]),
            Record('3', 0x8000, new byte[] { 1, 2, 3, 4 }), Record('3', 0x8004, new byte[] { 0xF0, 0xE1 }),
            Record('3', 0x9000, new byte[] { 0x7F }), Record('7', 0x8000, new byte[0]) });

        private static FirmwareFile Parse() {
            string error;
            return FirmwareFile.Parse(File, out error);
        }

        private sealed class Stages : IProgress<FirmwareLoadProgress> {
            internal readonly List<FirmwareLoadStage> Seen = new List<FirmwareLoadStage>();
            public void Report(FirmwareLoadProgress value) {
                // Repeated reports of one stage are added once, so the list shows only the
                // transitions.
                if (Seen.Count == 0 || Seen.Last() != value.Stage) Seen.Add(value.Stage);
            }
        }

        [Fact]
        public void FirmwareLoadsOverTheSerialLink() {
            var file = Parse();
            // The expected checksum sums the data bytes of the S3 lines after the flasher. Pair 0
            // is "S3", pair 1 is the count and pairs 2 to 5 are the address, so data starts at
            // pair 6. The data holds len/2 − 7 pairs once the checksum is left out. For this file,
            // 1+2+3+4+0xF0+0xE1+0x7F = 602, which prints as 025A.
            int sum = file.Lines.Skip(file.FlasherEnd + 1).Where(l => l.StartsWith("S3"))
                .SelectMany(l => Enumerable.Range(6, l.Length / 2 - 7).Select(i => Convert.ToInt32(l.Substring(2 * i, 2), 16))).Sum();
            using (var motor = Bench.Motor("COM")) {
                var link = Bench.Open(motor);
                var stages = new Stages();
                // Result blocks until the load task has finished.
                var result = link.LoadFirmwareAsync(file, stages, CancellationToken.None, null).Result;
                Assert.Equal(FirmwareLoadOutcome.Loaded, result.Outcome);
                Assert.True(result.FlashTouched);
                Assert.Equal(sum.ToString("X4"), result.Checksum);
                Assert.Equal(result.LinesTotal, result.LinesSent);
                Assert.Equal(new[] { FirmwareLoadStage.Asking, FirmwareLoadStage.LoadingFlasher, FirmwareLoadStage.WritingFlash }, stages.Seen);
                link.Close();
                // Once the link is closed, a new load is expected to end with NotConnected.
                Assert.Equal(FirmwareLoadOutcome.NotConnected, link.LoadFirmwareAsync(file, null, CancellationToken.None, null).Result.Outcome);
            }
        }

        private sealed class FakePort : IFirmwarePort {
            /// <summary>
            /// Receives each written line with its trailing whitespace removed, and returns the
            /// reply text or null for silence.
            /// </summary>
            internal Func<string, string> Answer;
            internal bool Throws;
            private Action<byte[]> receive;
            public bool IsConnected => true;
            public void Attach(Action<byte[]> r) => receive = r;
            public void Detach() => receive = null;
            public void Write(string text) {
                if (Throws) throw new IOException("the port is gone");
                var answer = Answer(text.TrimEnd());
                var r = receive;
                // The reply arrives on a thread-pool thread, as port data would. It uses the
                // callback captured at write time, so a later Detach does not empty it before the
                // reply is delivered.
                if (answer != null) ThreadPool.QueueUserWorkItem(_ => r(Encoding.ASCII.GetBytes(answer)));
            }
        }

        /// <summary>
        /// Cancelling before the flasher starts ends in Cancelled, but cancelling once the first S7
        /// has been answered still ends in Loaded. An error answer or a throwing write before that
        /// point fails before flash, while an error after it fails after flash.
        /// </summary>
        [Theory]
        [InlineData("resumed", FirmwareLoadOutcome.Loaded)]
        [InlineData("silent", FirmwareLoadOutcome.NoAnswer)]
        [InlineData("cancel-before", FirmwareLoadOutcome.Cancelled)]
        [InlineData("cancel-after", FirmwareLoadOutcome.Loaded)]
        [InlineData("error-before", FirmwareLoadOutcome.FailedBeforeFlash)]
        [InlineData("error-after", FirmwareLoadOutcome.FailedAfterFlash)]
        [InlineData("throws", FirmwareLoadOutcome.FailedBeforeFlash)]
        public void TheLoaderEndsAsTheMotorAnswers(string kind, FirmwareLoadOutcome outcome) {
            var cancel = new CancellationTokenSource();
            int sevens = 0;
            var port = new FakePort { Throws = kind == "throws" };
            // The silent kind answers nothing at all. Otherwise the first question gets a
            // flash-module reply for "resumed" and a hardware reply for the other kinds. The
            // "-before" kinds react to X with E123 or with silence.
            port.Answer = text => {
                if (kind == "silent") return null;
                if (text == "?85") return kind == "resumed" ? "Flash Module (rescue)\r\n" : "ID1 :CM1v2.9 #12\r\nRT3.14.11\r\n";
                if (text == "!100") return "DownLoad ready\r\n";
                if (text == "X" && kind == "cancel-before") cancel.Cancel();
                if (text == "X" && kind.EndsWith("-before")) return kind == "error-before" ? "E123\r\n" : null;
                // sevens++ runs for every S7 line. Only the first S7, which ends the flasher, is
                // answered "A". Later lines fall through: they get B, or E123 for "error-after",
                // and the second S7 gets "[0000]".
                if (text.StartsWith("S7") && sevens++ == 0) {
                    if (kind == "cancel-after") cancel.Cancel();
                    return "A\r\n";
                }
                if (sevens == 0) return "A\r\n";
                return kind == "error-after" ? "E123\r\n" : sevens == 2 ? "[0000]\r\n" : "B\r\n";
            };
            // A 200 ms ask timeout keeps the silent case short.
            var loader = new FirmwareLoader(port, Parse(), null) { AskTimeoutMs = 200 };
            var result = loader.RunAsync(null, cancel.Token).Result;
            Assert.Equal(outcome, result.Outcome);
            Assert.Equal(kind == "resumed", result.Resumed);
        }
    }
}
