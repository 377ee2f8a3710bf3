using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrireRel.Communication {
    // The link to one motor over a serial port, TCP or UDP: it finds motors, opens the link, sends
    // text and frames, reads the motor's lines, watches its position and status, follows a target,
    // loads firmware and reports the loss of the link.
    public class MotorConnection : ObservableObject, IFirmwarePort {
        // the serial link's speed; 8 data bits, no parity and one stop bit go with it
        internal const int BaudRate = 115200;
        // the text port of a network motor: TCP for a "TCP" unit, UDP datagrams for a "UDP" unit
        internal const int TextPort = 10001;
        // how long a search listens for the motors on each adapter
        internal const int SearchWaitMs = 500;
        // how long one question is waited for, by a search and by Open
        internal const int AnswerWaitMs = 300;

        private static readonly byte[] DiscoveryQuery = { 0, 0, 0, 0xF6 };
        private static readonly byte[] SerialQuestion = Encoding.ASCII.GetBytes("K1014\r");
        private static readonly char[] LineEnds = { '\r', '\n' };
        private static readonly Regex K37Answer = new Regex(@"^K37\.1=(\d{1,9})");
        // the serial ports a probe still runs on, shared by every search
        private static readonly HashSet<string> busyPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly RecentTraffic traffic = new RecentTraffic();
        private readonly PacedWriter writer;
        private readonly object writeGate = new object();
        private readonly ManualResetEventSlim k37Read = new ManualResetEventSlim(false);

        private SerialPort serial;
        private TcpClient tcp;
        private Socket udp;
        private Stream stream;
        private volatile InfoPortPoll infoPoll;
        private volatile StatusFramePoll statusPoll;
        private volatile StreamReplySplitter followSplitter;
        private volatile Action<byte[]> firmwareReceive;
        private string unfinished = "";
        // the stream or socket of the open link, null while it is closed or lost, so a loss is reported
        // once, only by the link it came on, and a close raises nothing
        private object live;
        private bool connected;
        private int position;
        private int status;
        private int sendProgress;

        public MotorConnection(ConnectionInformation info) {
            Type = info.Type;
            IPAddr = info.IPAddr;
            MACAddr = info.MACAddr;
            COMPortNo = info.COMPortNo;
            MotorSerialNo = info.MotorSerialNo;
            LocalIP = info.LocalIP;
            writer = new PacedWriter(line => Write(Encoding.ASCII.GetBytes(line)), (line, percent) => SendProgress = percent,
                () => "Motor send " + Name);
            Follower = new PositionFollower(this);
        }

        public string Type { get; private set; }
        public string IPAddr { get; private set; }
        public string MACAddr { get; private set; }
        public string COMPortNo { get; private set; }
        public string MotorSerialNo { get; private set; }
        public string LocalIP { get; private set; }

        public PositionFollower Follower { get; private set; }

        // MotorResolution.Assumed until Open has read the motor's K37
        public MotorResolution Translation { get; private set; } = MotorResolution.Assumed;

        internal int DirectPort => FollowFrames.CsiPort;

        // where the follow's frames go when not through Write
        internal Action<byte[]> FrameWrite;

        public bool isConnected {
            get { return connected; }
            private set { Set(ref connected, value); }
        }

        public int Position {
            get { return position; }
            private set { Set(ref position, value); }
        }

        public int Status {
            get { return status; }
            private set { Set(ref status, value); }
        }

        // the percentage of the text given to Send that has gone out
        public int SendProgress {
            get { return sendProgress; }
            private set { Set(ref sendProgress, value); }
        }

        public bool IsSending => writer.Busy;

        public event EventHandler<MotorLineEventArgs> LineReceived;

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        private string Name => Type == "COM" ? COMPortNo : IPAddr;

        public void Open() {
            traffic.Forget();
            unfinished = "";
            if (Type == "COM") {
                serial = new SerialPort(COMPortNo, BaudRate, Parity.None, 8, StopBits.One);
                serial.Open();
                stream = serial.BaseStream;
            } else if (Type == "TCP") {
                tcp = new TcpClient(Local(LocalIP, 0));
                tcp.Connect(IPAddr, TextPort);
                stream = tcp.GetStream();
            } else {
                // the UDP listener, connected so that only the motor's datagrams come in
                udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udp.Bind(Local(LocalIP, TextPort));
                udp.Connect(IPAddr, TextPort);
            }
            var link = live = (object)stream ?? udp;
            isConnected = true;
            new Thread(() => Read(link)) { IsBackground = true, Name = "Motor read " + Name }.Start();
            k37Read.Reset();
            Send("K37\r", 0);
            k37Read.Wait(AnswerWaitMs);
            if (Type == "COM") {
                statusPoll = new StatusFramePoll(FrameWrite ?? Write, reply => {
                    Position = reply.Position;
                    Status = reply.Ux;
                }, null, "Motor status " + Name);
                if (statusPoll.Open())
                    statusPoll.Start();
            } else {
                infoPoll = new InfoPortPoll(IPAddr, InfoFrames.Port, LocalIP, answer => {
                    Position = answer.Position;
                    Status = answer.Status;
                }, "Motor info " + Name);
                infoPoll.Open();
                infoPoll.Start();
            }
        }

        // stops the follow, the polls and the link; raises no ConnectionLost
        public void Close() {
            if (Interlocked.Exchange(ref live, null) == null)
                return;
            Follower.Stop();
            isConnected = false;
            writer.Clear();
            Shut();
        }

        public void Write(byte[] data) {
            traffic.NoteSent(data);
            try {
                lock (writeGate) {
                    if (udp != null)
                        udp.Send(data);
                    else
                        stream.Write(data, 0, data.Length);
                }
            } catch (Exception e) {
                Lose(ConnectionLossKind.SendFailed, e, live);
            }
        }

        // text sent a line at a time, each line delayMs after the one before
        public void Send(string text, int delayMs) {
            writer.Enqueue(text, delayMs);
        }

        public void CancelSend(string finalText) {
            writer.Cancel(finalText);
        }

        // a follow's splitter takes the bytes read until it is detached with null; the status
        // poll rests meanwhile
        internal void AttachFollowSplitter(StreamReplySplitter splitter) {
            if (splitter != null)
                statusPoll?.Pause();
            followSplitter = splitter;
            if (splitter == null)
                statusPoll?.Resume();
        }

        internal void NoteFollowed(FollowReply reply) {
            Position = reply.Position;
            // without the bits the info poll leaves out; over COM the Status is the Ux code, as the status poll's
            Status = Type == "COM" ? reply.Status : reply.Status & ~InfoFrames.StatusOnlyBits;
        }

        public async Task<FirmwareLoadResult> LoadFirmwareAsync(FirmwareFile file, IProgress<FirmwareLoadProgress> progress,
            CancellationToken cancel, Action<string> log) {
            statusPoll?.Pause();
            try {
                return await new FirmwareLoader(this, file, log).RunAsync(progress, cancel);
            } finally {
                statusPoll?.Resume();
            }
        }

        bool IFirmwarePort.IsConnected => isConnected;

        void IFirmwarePort.Write(string text) => Write(Encoding.ASCII.GetBytes(text));

        void IFirmwarePort.Attach(Action<byte[]> receive) => firmwareReceive = receive;

        void IFirmwarePort.Detach() => firmwareReceive = null;

        // reads the link it was started on, the link's stream or socket
        private void Read(object link) {
            var buffer = new byte[4096];
            try {
                while (true) {
                    int n = link is Socket socket ? socket.Receive(buffer) : ((Stream)link).Read(buffer, 0, buffer.Length);
                    if (n == 0 && tcp != null) {
                        Lose(ConnectionLossKind.ClosedByMotor, null, link);
                        return;
                    }
                    Received(buffer.Take(n).ToArray());
                }
            } catch (Exception e) {
                Lose(serial != null ? ConnectionLossKind.PortClosed : ConnectionLossKind.ReadFailed, e, link);
            }
        }

        private void Received(byte[] chunk) {
            traffic.NoteReceived();
            var receive = firmwareReceive;
            if (receive != null) {
                receive(chunk);
                return;
            }
            var splitter = followSplitter ?? statusPoll?.Splitter;
            if (serial != null && splitter != null)
                chunk = splitter.Take(chunk);
            unfinished += Encoding.ASCII.GetString(chunk);
            int end;
            while ((end = unfinished.IndexOfAny(LineEnds)) >= 0) {
                var line = unfinished.Substring(0, end);
                unfinished = unfinished.Substring(end + 1);
                if (line.Length == 0)
                    continue;
                var k37 = K37Answer.Match(line);
                if (k37.Success) {
                    Translation = new MotorResolution(int.Parse(k37.Groups[1].Value));
                    k37Read.Set();
                }
                try {
                    LineReceived?.Invoke(this, new MotorLineEventArgs(line, MotorLineKind.Text));
                } catch {
                    // a caller's handler that fails does not stop the reading
                }
            }
        }

        // a link that Close shut, or that was lost already, is not lost again
        private void Lose(ConnectionLossKind kind, Exception error, object link) {
            if (link == null || Interlocked.CompareExchange(ref live, null, link) != link)
                return;
            var lost = traffic.LossOf(kind, error);
            isConnected = false;
            writer.Clear();
            Follower.Lost();
            Shut();
            ConnectionLost?.Invoke(this, lost);
        }

        private void Shut() {
            infoPoll?.Dispose();
            statusPoll?.Dispose();
            try {
                serial?.Close();
                tcp?.Close();
                udp?.Close();
            } catch {
                // a port already gone has nothing left to close
            }
        }

        private static IPEndPoint Local(string localIP, int port) {
            return new IPEndPoint(string.IsNullOrEmpty(localIP) ? IPAddress.Any : IPAddress.Parse(localIP), port);
        }

        // ----------------------------------- search ---------------------------------------------

        // the motors on the serial ports, then those on the network; summary says what each port
        // and adapter gave, a line each
        public static List<ConnectionInformation> Search(out string summary) {
            var installed = ComPorts.Installed();
            var names = installed.Where(p => !p.IsBluetooth).Select(p => p.Name).ToList();
            var results = ComPorts.ProbeAll(names, ProbeSerial, ComPorts.ProbeDeadlineMs, busyPorts);
            var finds = new List<ConnectionInformation>();
            foreach (var name in names) {
                var result = results[name];
                if (ComPorts.ReplacesEarlierFind(null, result) && finds.All(f => ComPorts.ReplacesEarlierFind(f.MotorSerialNo, result)))
                    finds.Add(new ConnectionInformation { Type = "COM", COMPortNo = name, MotorSerialNo = result.Serial, Available = true });
            }

            var searched = NetworkAdapters.Searchable(NetworkAdapters.Installed());
            var heard = searched.SelectMany(a => Discover(a.Ip.ToString())).ToList();
            var motors = MotorProbes.OnePerMotor(heard, ip => NetworkAdapters.IndexOf(IPAddress.Parse(ip)),
                ip => NetworkAdapters.BestInterface(IPAddress.Parse(ip)));
            bool listening = true;
            for (int i = 0; i < motors.Count; i++) {
                var motor = motors[i];
                motor.MotorSerialNo = motor.Type == "UDP" ? AskSerialUdp(motor, ref listening) : AskSerialTcp(motor);
                motor.Available = !string.IsNullOrEmpty(motor.MotorSerialNo);
                motors[i] = motor;
            }
            finds.AddRange(motors);
            summary = ComPorts.Summary(installed, results) + Environment.NewLine
                + NetworkAdapters.Summary(searched, motors, listening);
            return finds;
        }

        // searches, and opens the motor with this serial number
        public static MotorConnection Connect(string serialNumber) {
            string summary;
            foreach (var find in Search(out summary))
                if (find.Available && find.MotorSerialNo == serialNumber) {
                    var connection = new MotorConnection(find);
                    connection.Open();
                    return connection;
                }
            throw new MotorNotFoundException(serialNumber);
        }

        // the serial number of the motor on a port, "" when none answered; throws when the port
        // can't be opened
        internal static string ProbeSerial(string portName) {
            using (var port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One)) {
                port.Open();
                port.Write(SerialQuestion, 0, SerialQuestion.Length);
                Thread.Sleep(AnswerWaitMs);
                var match = MotorProbes.SerialReply.Match(port.ReadExisting());
                return match.Success ? match.Groups["serial"].Value : "";
            }
        }

        // the motors that answer the discovery query broadcast from one local address
        private static List<ConnectionInformation> Discover(string localIP) {
            var finds = new List<ConnectionInformation>();
            try {
                using (var socket = UDPConnection.NewUdpSocket(localIP)) {
                    socket.EnableBroadcast = true;
                    socket.SendTo(DiscoveryQuery, new IPEndPoint(IPAddress.Broadcast, MotorProbes.QueryPort));
                    foreach (var reply in Datagrams(socket, SearchWaitMs))
                        if (MotorProbes.IsDiscoveryReply(reply.Key, reply.Key.Length, reply.Value)
                            && !finds.Any(f => f.IPAddr == reply.Value.Address.ToString()))
                            finds.Add(new ConnectionInformation {
                                IPAddr = reply.Value.Address.ToString(),
                                MACAddr = Utility.bytesToHex(reply.Key.Skip(24).Take(6).ToArray()),
                                LocalIP = localIP
                            });
                    for (int i = 0; i < finds.Count; i++) {
                        var find = finds[i];
                        find.Type = MotorProbes.QueryIsUdp(socket, IPAddress.Parse(find.IPAddr), AnswerWaitMs) == true ? "UDP" : "TCP";
                        finds[i] = find;
                    }
                }
            } catch {
                // an adapter that can't be searched gives what it found so far
            }
            return finds;
        }

        // the datagrams that come to a socket within the given time, with where each came from
        private static IEnumerable<KeyValuePair<byte[], IPEndPoint>> Datagrams(Socket socket, int waitMs) {
            var buffer = new byte[2048];
            var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
            int left;
            while ((left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0
                && socket.Poll(left * 1000, SelectMode.SelectRead)) {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref from);
                yield return new KeyValuePair<byte[], IPEndPoint>(buffer.Take(length).ToArray(), (IPEndPoint)from);
            }
        }

        private static string AskSerialTcp(ConnectionInformation motor) {
            try {
                using (var client = new TcpClient(Local(motor.LocalIP, 0))) {
                    if (!client.ConnectAsync(motor.IPAddr, TextPort).Wait(AnswerWaitMs))
                        return null;
                    var link = client.GetStream();
                    link.ReadTimeout = AnswerWaitMs;
                    link.Write(SerialQuestion, 0, SerialQuestion.Length);
                    var got = new List<byte>();
                    var buffer = new byte[256];
                    int n;
                    while ((n = link.Read(buffer, 0, buffer.Length)) > 0) {
                        got.AddRange(buffer.Take(n));
                        var serial = MotorProbes.SerialFromReply(got.ToArray(), (IPEndPoint)client.Client.RemoteEndPoint,
                            IPAddress.Parse(motor.IPAddr));
                        if (serial != null)
                            return serial;
                    }
                }
            } catch {
                // no answer within the wait
            }
            return null;
        }

        // a UDP motor answers to the text port of the address that asked: the UDP listener
        private static string AskSerialUdp(ConnectionInformation motor, ref bool listening) {
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try {
                listener.Bind(Local(motor.LocalIP, TextPort));
            } catch {
                listener.Close();
                listening = false;
                return null;
            }
            using (listener) {
                try {
                    listener.SendTo(SerialQuestion, new IPEndPoint(IPAddress.Parse(motor.IPAddr), TextPort));
                    foreach (var reply in Datagrams(listener, AnswerWaitMs)) {
                        var serial = MotorProbes.SerialFromReply(reply.Key, reply.Value, IPAddress.Parse(motor.IPAddr));
                        if (serial != null)
                            return serial;
                    }
                } catch {
                    // no answer within the wait
                }
            }
            return null;
        }
    }
}
