/*
 * Runs a follow session with one motor over its direct control UDP port, sending fixed-size
 * request frames built by FollowFrames and decoding the replies with it. Begin first sends a
 * mode-0 frame to read the current position. It then resends the follow setup frame until the
 * reply shows Dynamic Position. After that, Send streams targets without waiting, and Check reads
 * whatever replies have queued and reports an alarm or a mode change. End halts the motor and
 * switches it back to mode 0. Set-up steps use the blocking Ask exchange, while Send and Check
 * never wait on the socket.
 */
namespace PrireRel.Communication
{
    internal sealed class CsiSession : FollowSession
    {
        /// <summary>
        /// Upper bound on how long Begin and BackToCml keep resending a mode-change frame; with
        /// retries ResendMs apart this allows at most about 25 resends, and fewer when answers are
        /// slow.
        /// </summary>
        internal const int ModeChangeWaitMs = 500;

        private const int ResendMs = 20;

        private readonly System.Net.Sockets.Socket socket;

        private readonly System.Net.IPEndPoint motor;

        /// <summary>
        /// Receive buffer reused by every TryReceive, so receives must not overlap; 256 bytes holds
        /// the 36-byte reply.
        /// </summary>
        private readonly byte[] buffer = new byte[256];

        /// <summary>
        /// Replaced by Begin; defaults apply until then, and a null passed to Begin also falls back
        /// to defaults.
        /// </summary>
        private FollowOptions options = new FollowOptions();

        internal CsiSession(string ip, int port, string localIP)
        {
            motor = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), port);
            // If the socket comes back unbound, it is bound to any local address with port 0, so
            // the system picks the port.
            socket = UDPConnection.NewUdpSocket(localIP);
            if (!socket.IsBound)
                socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0));
            try
            {
                // A failure of this control call is ignored, so the session still works where the
                // platform rejects it.
                socket.IOControl(UDPConnection.UdpConnectionReset, new byte[] { 0 }, null);
            }
            catch { }
        }

        internal override FollowEndedEventArgs Begin(FollowOptions o, out int position)
        {
            options = o ?? new FollowOptions();
            position = 0;
            // The mode-0 frame is both the probe of the port and the source of the current
            // position. No reply at all is reported as Unsupported rather than NoReply.
            var reply = Ask(Leave());
            if (reply == null)
                return new FollowEndedEventArgs(FollowEnd.Unsupported, "no answer on the direct control port (UDP " + motor.Port + ")");
            // The derived value goes back to the caller through the out parameter and is also the
            // target of the setup frame.
            position = FirstValue(options, reply.Position);
            var setup = FollowFrames.CsiFollowFrame(position, options, false);
            reply = Ask(setup);
            // The setup frame is resent every ResendMs until the reply shows Dynamic Position or
            // ModeChangeWaitMs has passed; a null reply also keeps the loop going.
            var deadline = System.DateTime.UtcNow.AddMilliseconds(ModeChangeWaitMs);
            while ((reply == null || reply.ModeDisplay != FollowFrames.ModeDynamicPosition) && System.DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(ResendMs);
                reply = Ask(setup);
            }
            // Each failure after the setup frame first tries to return the motor to mode 0. The
            // checks give NoReply, Unsupported and Alarm, in that order.
            if (reply == null)
            {
                BackToCml();
                return new FollowEndedEventArgs(FollowEnd.NoReply, "no answer to the Dynamic Position setup frame");
            }
            if (reply.ModeDisplay != FollowFrames.ModeDynamicPosition)
            {
                BackToCml();
                return new FollowEndedEventArgs(FollowEnd.Unsupported, "it shows mode " + reply.ModeDisplay + ", not Dynamic Position (5)");
            }
            if ((reply.MotorStatus & FollowFrames.CsiOverflowAlarm) != 0)
            {
                BackToCml();
                return new FollowEndedEventArgs(FollowEnd.Alarm, "the position error overflow alarm is set");
            }
            // Success is signalled by a null result, and the accepted reply is recorded as the
            // first reading.
            Note(ReplyOf(reply));
            return null;
        }

        /// <summary>
        /// Builds a follow frame for target with the options from Begin and sends it without
        /// waiting; socket errors are swallowed by the private Send.
        /// </summary>
        internal override void Send(int target, int frame)
        {
            Send(FollowFrames.CsiFollowFrame(target, options, false));
        }

        internal override FollowEndedEventArgs Check()
        {
            // Takes every queued reply and keeps the one with the newest CPU time, since UDP may
            // reorder datagrams. When nothing has arrived, null is returned and nothing is
            // reported.
            var reply = Newest(Drain(), null);
            if (reply == null)
                return null;
            Note(ReplyOf(reply));
            // The alarm is checked before the mode, so a reply showing both reports Alarm. Only a
            // mode change sets MotorEnded, which makes End skip its halt.
            if ((reply.MotorStatus & FollowFrames.CsiOverflowAlarm) != 0)
                return new FollowEndedEventArgs(FollowEnd.Alarm, "the position error overflow alarm: the motor lagged past K56 and is freed");
            if (reply.ModeDisplay != FollowFrames.ModeDynamicPosition)
            {
                MotorEnded = true;
                return new FollowEndedEventArgs(FollowEnd.MotorStopped, "it left Dynamic Position (it shows mode " + reply.ModeDisplay + ")");
            }
            return null;
        }

        internal override void End(int target)
        {
            // When the motor has already left follow mode, nothing is sent. Otherwise one halt
            // frame goes out with the given target, then the motor is switched back to mode 0, and
            // all exceptions are swallowed.
            if (MotorEnded)
                return;
            try
            {
                Ask(FollowFrames.CsiFollowFrame(target, options, true));
                BackToCml();
            }
            catch { }
        }

        private void BackToCml()
        {
            // Resends the mode-0 frame until a reply shows mode 0 or ModeChangeWaitMs has passed.
            // It returns silently either way, so callers cannot tell whether the switch took.
            var deadline = System.DateTime.UtcNow.AddMilliseconds(ModeChangeWaitMs);
            while (true)
            {
                var reply = Ask(Leave());
                if (reply != null && reply.ModeDisplay == FollowFrames.ModeCml)
                    return;
                if (System.DateTime.UtcNow >= deadline)
                    return;
                System.Threading.Thread.Sleep(ResendMs);
            }
        }

        public override void Dispose()
        {
            try
            {
                // After closing, later sends throw ObjectDisposedException, which the private Send
                // swallows.
                socket.Close();
            }
            catch { }
        }

        private static byte[] Leave()
        {
            return FollowFrames.CsiFrame(0, 0, 0, 0, 0, 0, FollowFrames.ModeCml);
        }

        private void Send(byte[] frame)
        {
            try
            {
                socket.SendTo(frame, frame.Length, System.Net.Sockets.SocketFlags.None, motor);
            }
            catch (System.Net.Sockets.SocketException) { }
            catch (System.ObjectDisposedException) { }
        }

        /// <summary>
        /// Set-up call: discard stale replies, send one frame, wait up to
        /// PositionFollower.AnswerWaitMs for an answer.
        /// </summary>
        private CsiReply Ask(byte[] frame)
        {
            // Stale datagrams are dropped first so that the reply returned belongs to this frame.
            Drain();
            Send(frame);
            var deadline = System.DateTime.UtcNow.AddMilliseconds(PositionFollower.AnswerWaitMs);
            while (true)
            {
                var left = (int)(deadline - System.DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                    return null;
                CsiReply reply;
                // Poll takes microseconds, hence left * 1000. A readable datagram that TryReceive
                // rejects (wrong sender or too short) keeps the loop waiting until the deadline.
                if (socket.Poll(left * 1000, System.Net.Sockets.SelectMode.SelectRead) && TryReceive(out reply))
                    return reply;
            }
        }

        /// <summary>
        /// Empty the socket, every datagram kept in arrival order.
        /// </summary>
        private System.Collections.Generic.List<CsiReply> Drain()
        {
            // Datagrams that fail TryReceive are still consumed, so the loop ends once the socket
            // is empty.
            var replies = new System.Collections.Generic.List<CsiReply>();
            while (socket.Available > 0)
            {
                CsiReply reply;
                if (TryReceive(out reply))
                    replies.Add(reply);
            }
            return replies;
        }

        /// <summary>The datagram with the newest ctime in serial order - not the last one received.</summary>
        private static CsiReply Newest(System.Collections.Generic.List<CsiReply> replies, CsiReply best)
        {
            foreach (var reply in replies)
            {
                // Comparing the difference keeps the order right when the CPU time counter wraps,
                // under C#'s default unchecked arithmetic: with best 2147483647 and reply
                // -2147483648 the difference wraps to 1, so the later reply wins.
                if (best == null || reply.CpuTime - best.CpuTime > 0)
                    best = reply;
            }
            return best;
        }

        private bool TryReceive(out CsiReply reply)
        {
            reply = null;
            System.Net.EndPoint from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
            int length;
            try
            {
                length = socket.ReceiveFrom(buffer, ref from);
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
            // a spoofed datagram from another address has no place in the data path
            if (!((System.Net.IPEndPoint)from).Address.Equals(motor.Address))
                return false;
            // Decoding fails for any datagram shorter than the 36-byte reply.
            return FollowFrames.TryCsiReply(buffer, length, out reply);
        }

        private static FollowReply ReplyOf(CsiReply r)
        {
            // Stamped with the local clock at decode time, not with the motor's CPU time.
            return new FollowReply(r.Position, r.Speed, r.MotorStatus, System.DateTime.Now);
        }
    }
}
