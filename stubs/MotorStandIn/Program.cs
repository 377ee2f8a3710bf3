// A stand-in for a servo motor, a device this project does not have (StandInMotor.cs), run on its own: its
// settings as name=value arguments, for example
//   serial=4711 k37=10 version=RT3.14.11 address=10.250.0.2 unit=TCP tty=/tmp/motor/tty
// It runs until it is stopped, and takes its serial cable with it.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace MotorStandIn {
    public static class Program {
        public static void Main(string[] args) {
            var settings = args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            string value;
            var motor = new StandInMotor();
            if (settings.TryGetValue("serial", out value)) motor.Serial = value;
            if (settings.TryGetValue("k37", out value)) motor.K37 = int.Parse(value);
            if (settings.TryGetValue("version", out value)) motor.Version = value;
            if (settings.TryGetValue("unit", out value)) motor.UdpUnit = value == "UDP";
            settings.TryGetValue("address", out motor.Address);
            settings.TryGetValue("tty", out motor.Tty);
            motor.Start();
            Console.WriteLine("stand-in motor " + motor.Serial + (motor.Address != null ? " at " + motor.Address + (motor.UdpUnit ? " (UDP unit)" : " (TCP unit)") : "")
                + (motor.Tty != null ? ", serial cable at " + motor.Tty : ""));
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => motor.Dispose();
            // kill (SIGTERM) runs no ProcessExit: the cable goes then too
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => motor.Dispose());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
