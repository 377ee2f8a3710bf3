// The library in use: searches, connects to the motor with the serial number given, prints what it says,
// its version and its position, makes it follow a curve for a moment, loads a firmware file when one is
// given, and closes.
// Use: MotorExample SERIAL [FIRMWARE-FILE]
using System;
using System.IO;
using System.Threading;
using PrireRel.Communication;
using PrireRel.Spline;

namespace MotorExample {
    public static class Program {
        public static void Main(string[] args) {
            string summary;
            foreach (var find in MotorConnection.Search(out summary))
                Console.WriteLine("found " + find.Type + " motor " + find.MotorSerialNo + " at " + (find.Type == "COM" ? find.COMPortNo : find.IPAddr));
            Console.WriteLine(summary);

            var motor = MotorConnection.Connect(args[0]);
            var version = new ManualResetEventSlim(false);
            motor.LineReceived += (sender, e) => {
                string v;
                Console.WriteLine("motor says: " + e.Line);
                if (FirmwareVersions.TryParse(e.Line, out v)) {
                    Console.WriteLine("version " + v);
                    version.Set();
                }
            };
            motor.PropertyChanged += (sender, e) => {
                if (e.PropertyName == "Position") Console.WriteLine("position " + motor.Position);
            };
            motor.Send("?85\r", 0);
            version.Wait(2000);

            var curve = CMSpline.DrawCatmullRom(new double[] { 0, 20000, 5000, 30000 }, 50);
            int tick = 0;
            FollowEndedEventArgs refused;
            motor.Follower.Ended += (sender, e) => Console.WriteLine("follow ended: " + e);
            if (motor.Follower.Start(new FollowOptions(), out refused)) {
                motor.Follower.Source = () => (int)curve[Math.Min(tick++, curve.Length - 1)];
                Thread.Sleep(3500);
                motor.Follower.Stop();
            } else {
                Console.WriteLine("follow refused: " + refused);
            }

            if (args.Length > 1) {
                string error;
                var file = FirmwareFile.Parse(File.ReadAllText(args[1]), out error);
                Console.WriteLine(file == null ? error
                    : "firmware load: " + motor.LoadFirmwareAsync(file, null, CancellationToken.None, Console.WriteLine).Result.Outcome);
            }
            motor.Close();
        }
    }
}
