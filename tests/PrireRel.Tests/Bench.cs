using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MotorStandIn;
using PrireRel.Communication;
using Xunit;

// The stand-ins on fixed ports take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireRel.Tests {
    // Stand-in motors and connections to them, inside the private network of stubs/motor-net.
    internal static class Bench {
        internal const string LibraryIP = "10.250.0.1", MotorIP = "10.250.0.2";

        // unit: "COM", "TCP" or "UDP"
        internal static StandInMotor Motor(string unit, int k37 = 10) {
            // a search broadcasts on every adapter that is up: only inside the private network
            var up = NetworkAdapters.Searchable(NetworkAdapters.Installed());
            if (up.Count == 0 || up.Any(a => !a.Ip.ToString().StartsWith("10.250.0.")))
                throw new InvalidOperationException("run the tests inside stubs/motor-net");
            var motor = new StandInMotor {
                Serial = "90" + k37, K37 = k37, UdpUnit = unit == "UDP",
                Address = unit == "COM" ? null : MotorIP,
                Tty = unit == "COM" ? Path.Combine(Path.GetTempPath(), "motor-" + Guid.NewGuid().ToString("N")) : null
            };
            motor.Start();
            return motor;
        }

        internal static MotorConnection Open(StandInMotor motor) {
            var link = new MotorConnection(new ConnectionInformation {
                Type = motor.Tty != null ? "COM" : motor.UdpUnit ? "UDP" : "TCP",
                COMPortNo = motor.Tty, IPAddr = motor.Address, LocalIP = LibraryIP, MotorSerialNo = motor.Serial
            });
            link.Open();
            return link;
        }

        // sends a command and gives the first line the motor says back that starts with prefix
        internal static string Ask(MotorConnection link, string command, string prefix) {
            var lines = new List<string>();
            EventHandler<MotorLineEventArgs> heard = (s, e) => { lock (lines) lines.Add(e.Line); };
            link.LineReceived += heard;
            link.Send(command, 0);
            Until(() => { lock (lines) return lines.Any(l => l.StartsWith(prefix)); });
            link.LineReceived -= heard;
            lock (lines) return lines.First(l => l.StartsWith(prefix));
        }

        internal static void Until(Func<bool> condition, int ms = 3000) {
            var clock = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(clock.ElapsedMilliseconds < ms, "waited " + ms + " ms in vain");
                Thread.Sleep(10);
            }
        }
    }
}
