/*
 * Checks how COM ports are read from a device map, how parallel probes end by a deadline, and how
 * the results are summed up in one line. The probe is passed in as a delegate, so each port's
 * behaviour is scripted here. A shared busy set carries ports that outlasted one search into the
 * next. The summary joins the installed ports with the probe results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class ComPortsTests {
        [Fact]
        public void TheDeviceMapGivesPorts() {
            var ports = ComPorts.FromDeviceMap(new[] {
                new KeyValuePair<string, string>("\\Device\\Serial0", "com3 "),
                new KeyValuePair<string, string>("\\Device\\BthModem1", "COM12 extra"),
                new KeyValuePair<string, string>("\\Device\\Serial1", "COM3"),
                new KeyValuePair<string, string>("\\Device\\Serial2", "LPT1"),
                new KeyValuePair<string, string>(null, null)
            });
            // "com3 " and "COM3" name the same port, and only the first device is kept for it.
            // "LPT1" and the null pair are dropped, and the text after "COM12" is cut off, which
            // leaves two ports.
            Assert.Equal(2, ports.Count);
            Assert.Equal(new[] { "COM3", "COM12" }, new[] { ports[0].Name, ports[1].Name });
            Assert.Equal("\\Device\\Serial0", ports[0].Device);
            // Only the port on the BthModem device path counts as Bluetooth.
            Assert.Equal(new[] { false, true }, new[] { ports[0].IsBluetooth, ports[1].IsBluetooth });
            // A number longer than three digits is cut to three, and a name not starting with COM
            // gives null.
            Assert.Equal("COM123", ComPorts.CleanPortName("COM1234"));
            Assert.Null(ComPorts.CleanPortName("XCOM1"));
        }

        [Fact]
        public void ProbesEndWithinTheDeadline() {
            var busy = new HashSet<string> { "COM9" };
            // With a 300 ms deadline, COM3 sleeps past it, COM2 throws, and COM9 is already in the
            // busy set. An empty answer, as from COM4, means a port without a motor.
            var results = ComPorts.ProbeAll(new[] { "COM1", "COM2", "COM3", "COM4", "COM9" }, port => {
                if (port == "COM2") throw new UnauthorizedAccessException();
                if (port == "COM3") Thread.Sleep(1000);
                return port == "COM1" ? "4711" : "";
            }, 300, busy);
            Assert.Equal(ComPorts.Outcome.Answered, results["COM1"].Outcome);
            Assert.Equal("4711", results["COM1"].Serial);
            // The lookup uses "com2", so the result keys do not depend on letter case.
            Assert.Equal(ComPorts.Outcome.Unavailable, results["com2"].Outcome);
            Assert.Equal(ComPorts.Outcome.TimedOut, results["COM3"].Outcome);
            Assert.Equal(ComPorts.Outcome.StillBusy, results["COM9"].Outcome);
            // A port that timed out is left busy for the next search; one that answered is not.
            Assert.Contains("COM3", busy);
            Assert.DoesNotContain("COM1", busy);
            // A serial found where none was known before replaces the earlier find; the same
            // serial again does not, and COM4's empty answer does not either.
            Assert.True(ComPorts.ReplacesEarlierFind(null, results["COM1"]));
            Assert.False(ComPorts.ReplacesEarlierFind("4711", results["COM1"]));
            Assert.False(ComPorts.ReplacesEarlierFind(null, results["COM4"]));

            var installed = ComPorts.FromDeviceMap(new[] {
                new KeyValuePair<string, string>("d1", "COM1"), new KeyValuePair<string, string>("\\Device\\BthModem0", "COM2"),
                new KeyValuePair<string, string>("d3", "COM3"), new KeyValuePair<string, string>("d4", "COM4"),
                new KeyValuePair<string, string>("d5", "COM5"), new KeyValuePair<string, string>("d9", "COM9")
            });
            // Every installed port is listed in order with its device. COM2 reads as skipped for
            // Bluetooth even though its probe threw. COM5 was not in the probe list, so it reads
            // "not probed".
            Assert.Equal("COM1 (d1): motor 4711; COM2 (\\Device\\BthModem0): skipped, Bluetooth; COM3 (d3): no answer within 3 s; "
                + "COM4 (d4): no motor; COM5 (d5): not probed; COM9 (d9): skipped, still busy from an earlier search",
                ComPorts.Summary(installed, results));
            Assert.Equal("no COM ports", ComPorts.Summary(new ComPorts.Port[0], results));
        }
    }
}
