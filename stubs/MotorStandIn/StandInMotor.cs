// A stand-in for one servo motor, a device this project does not have. It answers the library as
// ../shared/motor-wire.md says a motor does: text, stream frames and a firmware load on a serial link (a pty
// pair that socat makes), and on the network the text port 10001, direct control on UDP 10002 and the
// queries on UDP 30718. Its motion is a plain model: a position that jumps to a target or runs at a speed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MotorStandIn {
    public sealed class StandInMotor : IDisposable {
        public const int TextPort = 10001, DirectPort = 10002, QueryPort = 30718;

        public string Serial = "4711";
        public int K37 = 10;
        public string Version = "RT3.14.11";
        // the network address it takes; null: no network side
        public string Address;
        // a "UDP" unit answers its text in datagrams; a "TCP" unit takes one client at a time
        public bool UdpUnit;
        // where the library's end of the serial cable is linked; null: no serial side
        public string Tty;
        public byte[] Mac = { 0xAA, 0xBB, 0xCC, 0x00, 0x12, 0x34 };
        // how long writing one record of a firmware load takes
        public int RecordMs = 30;

        private readonly object gate = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Dictionary<int, string> parameters = new Dictionary<int, string>();
        private readonly List<IDisposable> open = new List<IDisposable>();
        private Process socat;
        private double position, speed, startedAt;
        private int streamMode, state, eventCode, directMode, target;
        private long lastData;
        private bool stopped;
        // the firmware load: -1 outside the flasher, 0 before the flasher's S7, 1 after it
        private int flashing = -1, checksum;
        private Socket tcpClient;

        public int Position {
            get { lock (gate) return (int)Math.Round(position); }
            set { lock (gate) position = value; }
        }

        // the stream's state and last event, and the mode direct control shows
        public int State { get { lock (gate) return state; } }
        public int Event { get { lock (gate) return eventCode; } }
        public int DirectMode { get { lock (gate) return directMode; } }

        public void Start() {
            parameters[1014] = Serial;
            parameters[37] = K37.ToString();
            Run("motion", Move);
            if (Tty != null) StartSerial();
            if (Address == null) return;
            var address = IPAddress.Parse(Address);
            if (UdpUnit) {
                var text = Udp(new IPEndPoint(address, TextPort));
                Run("udp text", () => Datagrams(text, (data, from) => {
                    var reply = Encoding.ASCII.GetBytes(Text(data));
                    if (reply.Length > 0) text.SendTo(reply, new IPEndPoint(from.Address, TextPort));
                }));
            } else {
                var listener = new TcpListener(address, TextPort);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                open.Add(listener);
                Run("tcp accept", () => { while (true) Accept(listener.AcceptSocket()); });
            }
            var direct = Udp(new IPEndPoint(address, DirectPort));
            Run("direct", () => Datagrams(direct, (data, from) => {
                var reply = Direct(data);
                if (reply != null) direct.SendTo(reply, from);
            }));
            // the query port: unicast to its own address, and the broadcast; answered from its own address
            var query = Udp(new IPEndPoint(address, QueryPort));
            var broadcast = Udp(new IPEndPoint(IPAddress.Any, QueryPort));
            Action<byte[], IPEndPoint> answer = (data, from) => {
                var reply = Query(data);
                if (reply != null) query.SendTo(reply, from);
            };
            Run("query", () => Datagrams(query, answer));
            Run("broadcast", () => Datagrams(broadcast, answer));
        }

        // the serial cable goes: socat ends, and with it both ends of the pty pair
        public void CutCable() {
            try { socat?.Kill(); socat?.WaitForExit(); } catch { }
            // killed, socat leaves its links behind
            if (Tty != null) foreach (var link in new[] { Tty, Tty + ".motor" }) File.Delete(link);
        }

        public void Dispose() {
            lock (gate) stopped = true;
            CutCable();
            foreach (var d in open) try { d.Dispose(); } catch { }
            try { tcpClient?.Close(); } catch { }
        }

        // ------------------------------------ links ------------------------------------------

        private void StartSerial() {
            var motorEnd = Tty + ".motor";
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Tty} pty,raw,echo=0,link={motorEnd}") {
                RedirectStandardError = true, UseShellExecute = false
            });
            for (int i = 0; i < 100 && !(File.Exists(Tty) && File.Exists(motorEnd)); i++) Thread.Sleep(20);
            var port = new FileStream(motorEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            open.Add(port);
            var frame = new List<byte>();
            var line = new StringBuilder();
            Run("serial", () => {
                var buffer = new byte[1024];
                int n;
                while ((n = port.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < n; i++) {
                        byte b = buffer[i];
                        if (frame.Count > 0 && b >= 0x80) {
                            frame.Add(b);
                            var reply = Frame(frame.ToArray());
                            frame.Clear();
                            if (reply != null) port.Write(reply, 0, reply.Length);
                        } else if (frame.Count > 0 || b >= 0xF0) {
                            frame.Add(b);
                        } else if (b == '\r') {
                            var reply = Encoding.ASCII.GetBytes(Answer(line.ToString()));
                            line.Clear();
                            port.Write(reply, 0, reply.Length);
                        } else if (b != '\n') {
                            line.Append((char)b);
                        }
                    }
            });
        }

        private void Accept(Socket client) {
            lock (gate) {
                // a second client is closed at once while the first is still there
                bool busy;
                try {
                    busy = tcpClient != null && !(tcpClient.Poll(0, SelectMode.SelectRead) && tcpClient.Available == 0);
                } catch (ObjectDisposedException) {
                    busy = false;
                }
                if (busy) {
                    client.Close();
                    return;
                }
                tcpClient = client;
            }
            Run("tcp client", () => {
                var buffer = new byte[1024];
                int n;
                try {
                    while ((n = client.Receive(buffer)) > 0) {
                        var reply = Encoding.ASCII.GetBytes(Text(buffer.Take(n).ToArray()));
                        if (reply.Length > 0) client.Send(reply);
                    }
                } catch { }
                client.Close();
            });
        }

        // drops the TCP client, as a motor that closes the connection
        public void DropClient() {
            lock (gate) tcpClient?.Shutdown(SocketShutdown.Both);
        }

        private Socket Udp(IPEndPoint at) {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(at);
            open.Add(socket);
            return socket;
        }

        private static void Datagrams(Socket socket, Action<byte[], IPEndPoint> handle) {
            var buffer = new byte[2048];
            while (true) {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = socket.ReceiveFrom(buffer, ref from);
                handle(buffer.Take(n).ToArray(), (IPEndPoint)from);
            }
        }

        private static void Run(string name, Action body) {
            new Thread(() => { try { body(); } catch { } }) { IsBackground = true, Name = "stand-in " + name }.Start();
        }

        // ------------------------------------- text ------------------------------------------

        // every command in the text, each ending with CR, and the answers to them
        private string unfinishedText = "";

        private string Text(byte[] data) {
            var answers = new StringBuilder();
            lock (gate) unfinishedText += Encoding.ASCII.GetString(data);
            while (true) {
                string command;
                lock (gate) {
                    int end = unfinishedText.IndexOf('\r');
                    if (end < 0) break;
                    command = unfinishedText.Substring(0, end);
                    unfinishedText = unfinishedText.Substring(end + 1);
                }
                answers.Append(Answer(command));
            }
            return answers.ToString();
        }

        private string Answer(string command) {
            command = command.Trim('\n');
            if (flashing >= 0) return Flash(command);
            if (command == "?85") return "ID1 :CM1v2.9 #12\r\n" + Version + "\r\n";
            if (command == "!100") {
                flashing = 0;
                checksum = 0;
                return "DownLoad ready\r\n";
            }
            var k = Regex.Match(command, @"^K(\d+)(?:=(-?\d+))?$");
            if (!k.Success) return "";
            int n = int.Parse(k.Groups[1].Value);
            lock (gate) {
                if (k.Groups[2].Success) {
                    parameters[n] = k.Groups[2].Value;
                    return "";
                }
                return "K" + n + ".1=" + (parameters.TryGetValue(n, out var value) ? value : "0") + "\r\n";
            }
        }

        // one line of a firmware load
        private string Flash(string line) {
            var bytes = Record(line);
            if (line != "X" && bytes == null) {
                flashing = -1;
                return "E001\r\n";
            }
            Thread.Sleep(RecordMs);
            bool end = line.StartsWith("S7");
            if (flashing == 0) {
                if (end) flashing = 1;
                return "A\r\n";
            }
            if (end) {
                flashing = -1;
                return "[" + (checksum & 0xFFFF).ToString("X4") + "]\r\n";
            }
            // the data bytes: after the count and the address, before the checksum
            if (line[1] >= '1' && line[1] <= '3')
                checksum += bytes.Skip(2 + line[1] - '0').Take(bytes.Length - 3 - (line[1] - '0')).Sum(b => b);
            return "B\r\n";
        }

        // an S-record's bytes after its type, or null where it is not a valid one
        private static byte[] Record(string line) {
            if (!Regex.IsMatch(line, "^S[0-9]([0-9A-F]{2})+$")) return null;
            var bytes = Enumerable.Range(0, line.Length / 2 - 1).Select(i => Convert.ToByte(line.Substring(2 + 2 * i, 2), 16)).ToArray();
            return bytes[0] == bytes.Length - 1 && (bytes.Sum(b => b) & 0xFF) == 0xFF ? bytes : null;
        }

        // ------------------------------------- motion ----------------------------------------

        private void Move() {
            long before = clock.ElapsedMilliseconds;
            while (true) {
                Thread.Sleep(5);
                lock (gate) {
                    if (stopped) return;
                    long now = clock.ElapsedMilliseconds;
                    position += speed * (now - before) / 1000.0;
                    before = now;
                    if (state == 1 && now - lastData > (streamMode == 2 ? 300 : 1000)) EndStream(4);
                }
            }
        }

        private void EndStream(int why) {
            state = 0;
            eventCode = why;
            speed = 0;
        }

        // -------------------------------- stream frames --------------------------------------

        private byte[] Frame(byte[] f) {
            if (f.Length < 3 || f[1] != 1 || f[f.Length - 1] != (0x80 | Crc7(f, f.Length - 1))) return null;
            byte header = f[0];
            lock (gate) {
                if (header == 0xF5) return Reply();
                if (header == 0xF6) return Framed(0xF9, new byte[] { 1, 0, 0, 1 });
                if (header == 0xF4 && f.Length >= 16) streamMode = f[2];
                if ((header & 0xFC) != 0xF0 || f.Length < 8) return null;
                int value = f[2] | f[3] << 7 | f[4] << 14 | f[5] << 21 | (f[6] & 0x0F) << 28;
                if (state == 0) {
                    state = 1;
                    eventCode = 0;
                    startedAt = position;
                }
                lastData = clock.ElapsedMilliseconds;
                if (streamMode == 2) speed = value;
                else position = (streamMode == 1 ? startedAt : 0) + value;
                if ((header & 2) != 0) EndStream(3);
                return (header & 1) != 0 ? Reply() : null;
            }
        }

        private byte[] Reply() {
            var b = new byte[16];
            Pack(b, 0, (int)Math.Round(position), 5);
            Pack(b, 5, (int)speed, 3);
            Pack(b, 10, state == 0 && speed == 0 ? 8 : 0, 2);
            Pack(b, 12, state | streamMode << 2 | eventCode << 4, 2);
            Pack(b, 14, (int)clock.ElapsedMilliseconds, 2);
            return Framed(0xF8, b);
        }

        private static void Pack(byte[] b, int offset, int value, int n) {
            for (int i = 0; i < n; i++) b[offset + i] = (byte)(((uint)value >> (7 * i)) & 0x7F);
        }

        private static byte[] Framed(byte header, byte[] body) {
            var f = new byte[body.Length + 3];
            f[0] = header;
            f[1] = 1;
            body.CopyTo(f, 2);
            f[f.Length - 1] = (byte)(0x80 | Crc7(f, f.Length - 1));
            return f;
        }

        private static int Crc7(byte[] b, int count) {
            int crc = 0;
            for (int i = 0; i < count; i++)
                for (int bit = 7; bit >= 0; bit--) {
                    int top = ((b[i] >> bit) ^ (crc >> 6)) & 1;
                    crc = ((crc << 1) & 0x7F) ^ (top != 0 ? 0x09 : 0);
                }
            return crc;
        }

        // ------------------------------ direct control, queries -------------------------------

        private byte[] Direct(byte[] f) {
            if (f.Length < 28) return null;
            int value = BitConverter.ToInt32(f, 0), rate = BitConverter.ToInt32(f, 4);
            int control = BitConverter.ToUInt16(f, 14), mode = f[16];
            lock (gate) {
                if (mode == 5 && (control & 1) != 0) {
                    if (directMode != 5) startedAt = position;
                    directMode = 5;
                    speed = (control & 2) != 0 ? 0 : (control & 8) != 0 ? rate : 0;
                    if ((control & 0x0A) == 0) position = ((control & 4) != 0 ? startedAt : 0) + value;
                    target = (int)Math.Round(position);
                } else if (mode == 0) {
                    directMode = 0;
                    speed = 0;
                }
                var r = new byte[36];
                BitConverter.GetBytes((int)clock.ElapsedMilliseconds).CopyTo(r, 0);
                BitConverter.GetBytes((int)Math.Round(position)).CopyTo(r, 4);
                BitConverter.GetBytes(target).CopyTo(r, 8);
                BitConverter.GetBytes((int)speed).CopyTo(r, 12);
                r[28] = (byte)directMode;
                return r;
            }
        }

        private byte[] Query(byte[] q) {
            if (q.Length < 4 || q[1] != 0 || q[2] != 0) return null;
            lock (gate) {
                if (q[3] == 0xF4) {
                    var r = new byte[31];
                    r[0] = q[0];
                    r[3] = 0xF5;
                    BitConverter.GetBytes((int)clock.ElapsedMilliseconds).CopyTo(r, 4);
                    BitConverter.GetBytes((int)Math.Round(position)).CopyTo(r, 8);
                    BitConverter.GetBytes(target).CopyTo(r, 12);
                    r[30] = (byte)directMode;
                    return r;
                }
                if (q[0] != 0) return null;
                if (q[3] == 0xF6) {
                    var r = new byte[30];
                    r[3] = 0xF7;
                    Mac.CopyTo(r, 24);
                    return r;
                }
                if (q[3] == 0xF8) {
                    var r = new byte[33];
                    r[3] = 0xF9;
                    r[32] = (byte)(UdpUnit ? 0xCC : 0);
                    return r;
                }
            }
            return null;
        }
    }
}
