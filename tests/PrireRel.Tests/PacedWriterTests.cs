/*
 * Drives PacedWriter with recording callbacks. Queued text is split after each carriage return,
 * and the pieces are written with at least the given gap between them, with a progress percentage
 * reported after each piece. Cancel drops whatever is still queued and sends a closing line
 * instead.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class PacedWriterTests {
        [Fact]
        public void LinesGoOutWithTheGap() {
            var sent = new List<(string line, long at)>();
            var progress = new List<int>();
            var clock = Stopwatch.StartNew();
            var writer = new PacedWriter(line => sent.Add((line, clock.ElapsedMilliseconds)), (line, percent) => progress.Add(percent), () => "paced");
            // The last piece has no carriage return and is sent as it is.
            writer.Enqueue("A\rBB\rC", 100);
            Bench.Until(() => !writer.Busy);
            Assert.Equal(new[] { "A\r", "BB\r", "C" }, sent.ConvertAll(s => s.line));
            Assert.True(sent[1].at - sent[0].at >= 100 && sent[2].at - sent[1].at >= 100);
            // Progress counts characters: after "A\r" 2 of 6 give 33, after "BB\r" 5 of 6 give 83,
            // and after "C" it is 100.
            Assert.Equal(new[] { 33, 83, 100 }, progress);
        }

        [Fact]
        public void CancelKeepsWhatWasSent() {
            var sent = new List<string>();
            var writer = new PacedWriter(line => { lock (sent) sent.Add(line); }, (line, percent) => { }, () => "paced");
            writer.Enqueue("L1\rL2\rL3\r", 300);
            writer.Enqueue("L4\r", 0);
            Bench.Until(() => { lock (sent) return sent.Count == 1; });
            // Cancel arrives during the 300 ms gap after L1, so L2, L3 and the separately queued
            // L4 are dropped and Z is sent.
            writer.Cancel("Z\r");
            Bench.Until(() => !writer.Busy);
            Assert.Equal(new[] { "L1\r", "Z\r" }, sent);
        }
    }
}
