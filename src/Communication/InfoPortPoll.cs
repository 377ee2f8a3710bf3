using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PrireRel.Communication {
    // Polls a motor's info port over UDP at a steady period, on a socket of its own, and hands
    // each answer newer than the last one handed on to a callback.
    internal sealed class InfoPortPoll : IDisposable {
        internal const int PeriodMs = 100;
        // how long Open waits for the motor to answer
        internal const int OpenWaitMs = 500;
        // how often Open repeats the question until the motor answers
        private const int ResendMs = 20;
        private const int StopWaitMs = 250;

        // how long an answer that is not newer on the motor's clock is still refused
        internal const int RestartMs = 1000;

        private readonly Socket socket;
        private readonly IPEndPoint motor;
        // called from the worker's thread with each answer that Newer accepts
        private readonly Action<InfoAnswer> answered;
        private readonly string name;
        /// <summary>
        /// A datagram longer than this fails ReceiveFrom with a SocketException, which TryReceive
        /// treats as no answer.
        /// </summary>
        private readonly byte[] buffer = new byte[256];
        private readonly object gate = new object();
        /// <summary>
        /// Newer's clock for RestartMs. Loop keeps its own clock for the beat.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();

        private Thread thread;
        private ManualResetEventSlim stopping;
        private bool disposed;
        private byte echo;
        private bool handedAny;
        private int lastCpu;
        private long lastHandedMs;
        private int sent;

        internal InfoPortPoll(string ip, int port, string localIP, Action<InfoAnswer> answered, string name) {
            motor = new IPEndPoint(IPAddress.Parse(ip), port);
            this.answered = answered;
            this.name = name;
            socket = UDPConnection.NewUdpSocket(localIP);
            // left unbound, the socket is bound to any local address
            if (!socket.IsBound)
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            try {
                socket.IOControl(UDPConnection.UdpConnectionReset, new byte[] { 0 }, null);
            } catch {
                // not worth stopping the polling for
            }
        }

        // how many queries have been sent
        internal int Sent {
            get { return Volatile.Read(ref sent); }
        }

        internal bool IsRunning {
            get {
                lock (gate)
                    return thread != null;
            }
        }

        /// <summary>
        /// Asks the motor, repeating every ResendMs, until it answers or OpenWaitMs has passed.
        /// </summary>
        /// <returns>whether an answer came within OpenWaitMs</returns>
        internal bool Open() {
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < OpenWaitMs) {
                // An absolute deadline on timer: 20 ms for this question, but never past
                // OpenWaitMs. At 490 ms elapsed it is 500.
                int wait = (int)Math.Min(timer.ElapsedMilliseconds + ResendMs, OpenWaitMs);
                Ask();
                // Each pass sends a fresh question with the next echo byte. An answer that Newer
                // accepts ends Open and is also handed to the callback.
                if (Receive(timer, wait, null))
                    return true;
            }
            return false;
        }

        internal void Start() {
            ManualResetEventSlim stop;
            lock (gate) {
                // After Dispose, or while a worker runs, Start does nothing.
                if (disposed || thread != null)
                    return;
                // The first answer after a start is accepted whatever its tick.
                handedAny = false;
                stop = new ManualResetEventSlim(false);
                var worker = new Thread(() => Loop(stop)) {
                    IsBackground = true,
                    Name = name
                };
                // stopping and thread are set together under gate, so Stop finds both or neither.
                stopping = stop;
                thread = worker;
                worker.Start();
            }
        }

        // with wait, the worker is joined for at most StopWaitMs, and never from the worker itself
        internal void Stop(bool wait) {
            Thread worker;
            ManualResetEventSlim stop;
            lock (gate) {
                worker = thread;
                stop = stopping;
                // Cleared under the lock, so a second Stop, or one racing Dispose, finds nothing
                // and returns. A Start after this may create a new worker while this one is still
                // finishing.
                thread = null;
                stopping = null;
            }
            if (worker == null)
                return;
            stop.Set();
            // A worker cannot wait for its own end, so a Stop made from the answered callback only
            // signals.
            if (wait && worker != Thread.CurrentThread) {
                try {
                    // After StopWaitMs the worker may still be running; it ends at its next stop
                    // check.
                    worker.Join(StopWaitMs);
                } catch {
                }
            }
        }

        public void Dispose() {
            lock (gate) {
                // Set before Stop, so a Start racing this one cannot begin a new worker.
                disposed = true;
            }
            Stop(true);
            try {
                // Closing the socket makes a pending call on the worker throw
                // ObjectDisposedException, which ends Loop.
                socket.Close();
            } catch {
            }
        }

        private void Loop(ManualResetEventSlim stop) {
            var clock = Stopwatch.StartNew();
            // due is the absolute schedule on this clock: 100, 200, 300 ms and so on.
            long due = 0;
            while (!stop.IsSet) {
                due += PeriodMs;
                try {
                    // When the send fails, no answer is awaited and the pass only waits for the
                    // beat.
                    if (Ask())
                        Receive(clock, due, stop);
                } catch (ObjectDisposedException) {
                    break;
                } catch {
                    // a send or receive error does not stop the polling
                }
                // when behind, the beat starts again from now rather than catching up
                long wait = due - clock.ElapsedMilliseconds;
                if (wait < 0) {
                    // With due at 200 and the pass ending at 260, due becomes 260 and the next
                    // beat 360.
                    due = clock.ElapsedMilliseconds;
                    wait = 0;
                }
                // Returns at once when Stop signals.
                if (stop.Wait((int)wait))
                    return;
            }
        }

        // one question with the next echo byte; false when the send fails
        private bool Ask() {
            // The echo byte wraps from 255 to 0.
            var query = InfoFrames.Query(++echo);
            try {
                socket.SendTo(query, query.Length, SocketFlags.None, motor);
            } catch (SocketException) {
                return false;
            }
            // Counted only when the send did not throw.
            Interlocked.Increment(ref sent);
            return true;
        }

        // takes answers until `until` on the given clock; without a stop event it returns after the
        // first answer handed on. Reports whether any answer was handed on.
        private bool Receive(Stopwatch clock, long until, ManualResetEventSlim stop) {
            bool any = false;
            while (stop == null || !stop.IsSet) {
                long wait = until - clock.ElapsedMilliseconds;
                // Poll takes microseconds.
                if (wait <= 0 || !socket.Poll((int)wait * 1000, SelectMode.SelectRead))
                    break;
                InfoAnswer answer;
                // A refused or foreign datagram is dropped, and waiting goes on until the
                // deadline.
                if (!TryReceive(out answer) || !Newer(answer))
                    continue;
                any = true;
                Hand(answer);
                // Open's single wait ends here. Loop keeps taking answers until its beat.
                if (stop == null)
                    break;
            }
            return any;
        }

        // datagrams from any address other than the motor's are ignored
        private bool TryReceive(out InfoAnswer answer) {
            answer = null;
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try {
                length = socket.ReceiveFrom(buffer, ref from);
            } catch (SocketException) {
                return false;
            }
            // Only the address is compared, not the port.
            if (!((IPEndPoint)from).Address.Equals(motor.Address))
                return false;
            return InfoFrames.TryAnswer(buffer, length, out answer);
        }

        // An answer is refused when its tick on the motor's clock is not ahead of the last one handed
        // on (compared as a signed 32 bit difference, so a wrapped tick still counts as ahead), unless
        // RestartMs has passed since then on this clock.
        private bool Newer(InfoAnswer answer) {
            long now = clock.ElapsedMilliseconds;
            // With lastCpu at int.MaxValue, an answer at int.MinValue differs by 1 in unchecked
            // arithmetic and counts as ahead. An equal tick is a repeat and is refused.
            if (handedAny && answer.CpuTime - lastCpu <= 0 && now - lastHandedMs < RestartMs)
                return false;
            // State changes only on acceptance, so RestartMs counts from the last answer handed
            // on.
            handedAny = true;
            lastCpu = answer.CpuTime;
            lastHandedMs = now;
            return true;
        }

        // a failing callback does not stop the polling
        private void Hand(InfoAnswer answer) {
            var handler = answered;
            if (handler == null)
                return;
            try {
                // During Open this runs on the thread that called Open, not on the worker.
                handler(answer);
            } catch {
            }
        }
    }
}
