/*
 * Carries a follow stream over a serial port whose reads also carry other traffic. StreamSession
 * hands a StreamReplySplitter to its attach callback. Bytes given to the splitter's Take are cut
 * into checked frames, and their callbacks store the latest reply under a lock and signal whoever
 * waits. Begin runs a fixed handshake: a status read, an identify, a wait until in position, the
 * options frame and a first data frame. After that, Send writes data frames, Check consumes each
 * new reply to spot an end the motor chose, and End writes a closing frame unless the motor ended
 * the stream itself.
 */
namespace PrireRel.Communication
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Threading;

    /// <summary>A <c>StreamData</c>/<c>StreamReply</c> data stream over a serial port, where the answers arrive in the port's read stream among everything else.</summary>
    internal sealed class StreamSession : FollowSession
    {
        /// <summary>What gets said when there is no frame to identify it by.</summary>
        internal const string NeedsFirmware = "a CM1-C needs firmware RT3.14.11B18 or later";

        /// <summary>
        /// The Ux code for in position.
        /// </summary>
        private const int UxInPosition = 8;

        /// <summary>
        /// The only identify protocol number Begin accepts.
        /// </summary>
        private const int SupportedProtocol = 1;

        /// <summary>
        /// Pause between the status polls in WaitInPosition.
        /// </summary>
        internal const int InPositionPollMs = 50;

        /// <summary>
        /// Movement of at least this many pulses, measured from the last position that counted as
        /// moved, restarts the standing-still timer.
        /// </summary>
        internal const int StillPulses = 100;

        /// <summary>
        /// Default time the motor may stand still without becoming ready before Begin gives up.
        /// </summary>
        internal const int StillMs = 1000;

        /// <summary>
        /// Default overall limit for WaitInPosition when StartWaitMs in the options is 0 or less.
        /// </summary>
        internal const int InPositionWaitMs = 10000;

        private readonly int stillMs;

        private readonly int waitMs;

        /// <summary>
        /// Writes one frame to the port; Begin, Send, Resume and End all write through it, on
        /// whichever thread calls them.
        /// </summary>
        private readonly Action<byte[]> write;

        /// <summary>
        /// Called with the splitter when Begin starts and with null from Detach.
        /// </summary>
        private readonly Action<StreamReplySplitter> attach;

        private readonly StreamReplySplitter splitter;

        /// <summary>
        /// Guards identity, latest, latestAt and fresh, which the splitter's callbacks write and
        /// the session's callers read.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Set on every reply; Ask resets it before writing, so only a reply that arrives after the
        /// reset wakes it.
        /// </summary>
        private readonly ManualResetEventSlim answered = new ManualResetEventSlim(false);

        private readonly ManualResetEventSlim identifiedSignal = new ManualResetEventSlim(false);

        private IdentifyReply identity;

        private FollowOptions options = new FollowOptions();

        private StreamReply latest;

        private DateTime latestAt;

        /// <summary>
        /// True while latest holds a reply that neither Ask nor Check has consumed.
        /// </summary>
        private bool fresh;

        /// <summary>
        /// Lets Detach call attach(null) at most once for each attach.
        /// </summary>
        private bool attached;

        internal StreamSession(Action<byte[]> write, Action<StreamReplySplitter> attach)
            : this(write, attach, StillMs, InPositionWaitMs)
        {
        }

        /// <summary>
        /// stillMs and waitMs replace the defaults StillMs and InPositionWaitMs.
        /// </summary>
        internal StreamSession(Action<byte[]> write, Action<StreamReplySplitter> attach, int stillMs, int waitMs)
        {
            this.write = write;
            this.attach = attach;
            this.stillMs = stillMs;
            this.waitMs = waitMs;
            // The splitter's callbacks are this session's own methods, so they run on whatever
            // thread calls the splitter's Take.
            this.splitter = new StreamReplySplitter(this.Replied, this.Identified);
        }

        internal StreamReplySplitter Splitter => this.splitter;

        private void Identified(IdentifyReply reply)
        {
            lock (this.gate)
            {
                this.identity = reply;
            }

            // Signalled after the lock is released, so the waiter in Identify finds identity
            // already set.
            this.identifiedSignal.Set();
        }

        /// <summary>Runs on the read thread, where the splitter does.</summary>
        private void Replied(StreamReply reply)
        {
            lock (this.gate)
            {
                // latestAt is taken on arrival; it becomes the FollowReply's At, and so the base
                // of the follower's no-reply check.
                this.latest = reply;
                this.latestAt = DateTime.Now;
                this.fresh = true;
            }

            this.answered.Set();
        }

        internal override FollowEndedEventArgs Begin(FollowOptions o, out int position)
        {
            position = 0;
            // The options are already in motor units; they are kept for Resume, StallMs and End.
            this.options = o ?? new FollowOptions();
            // The splitter is attached before the first frame is written, so the answer to that
            // frame cannot be missed.
            this.attach(this.splitter);
            this.attached = true;

            DateTime at;
            // No answer at all to the status frame is reported as firmware without the stream
            // frames.
            StreamReply status = this.Ask(FollowFrames.StreamStatus(), out at);
            if (status == null)
            {
                return this.Refuse(FollowEnd.Unsupported, "no answer to a stream status frame: " + NeedsFirmware);
            }

            // A null identity, meaning no answer in time, also refuses here, with the firmware
            // message.
            FollowEndedEventArgs protocol = this.CheckProtocol(this.Identify());
            if (protocol != null)
            {
                return protocol;
            }

            // status goes in by reference as the first reading the wait starts from.
            FollowEndedEventArgs positioned = this.WaitInPosition(ref status);
            if (positioned != null)
            {
                return positioned;
            }

            // The options frame is written without waiting for an answer; the status read after it
            // shows, by its event and its mode, whether the options took.
            this.write(FollowFrames.StreamOptions(this.options));
            status = this.Ask(FollowFrames.StreamStatus(), out at);
            if (status == null)
            {
                return this.Refuse(FollowEnd.NoReply, "no answer after the options frame");
            }

            if (status.Event == StreamReply.EventOptionsRefused)
            {
                return this.Refuse(FollowEnd.Unsupported, "it refused the options frame (a mode it doesn't know)");
            }

            // A reply without the refusal event can still report a different mode, and that
            // refuses too.
            int mode = FollowFrames.StreamMode(this.options);
            if (status.Mode != mode)
            {
                return this.Refuse(FollowEnd.Unsupported, "the options didn't take (mode " + status.Mode + ", not " + mode + ")");
            }

            // The first value comes from the status just read; in absolute position mode it is the
            // motor's reported position.
            position = FollowSession.FirstValue(this.options, status.Position);
            // The second argument is the one Send sets on every StreamReplyEvery-th frame, and Ask
            // waits for this frame's answer.
            StreamReply first = this.Ask(FollowFrames.StreamData(position, true, false), out at);
            if (first == null)
            {
                return this.Refuse(FollowEnd.NoReply, "no answer to the first data frame");
            }

            if (first.Event == StreamReply.EventNotReady)
            {
                return this.Refuse(FollowEnd.NotReady, "it isn't enabled and in position (Ux=" + first.Ux + ")");
            }

            if (first.Event == StreamReply.EventBusy)
            {
                return this.Refuse(FollowEnd.Busy, "a bank, a move or homing is running");
            }

            if (first.State != StreamReply.StateRun)
            {
                return this.Refuse(FollowEnd.Unsupported, "the stream didn't start (state " + first.State + ", event " + first.Event + ")");
            }

            // Noting this reply gives LastAnswer a fresh time, so the follower's no-reply check
            // doesn't fire on the first tick.
            this.Note(ReplyOf(first, at));
            return null;
        }

        /// <summary>Waits until the motor reports in position with no stream running, or gives up.</summary>
        private FollowEndedEventArgs WaitInPosition(ref StreamReply reply)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // StartWaitMs from the options wins when it is above zero; otherwise the constructor's
            // waitMs applies.
            int wait = this.options.StartWaitMs > 0 ? this.options.StartWaitMs : this.waitMs;
            // movedAt starts at 0, so the still time is first counted from the start of the wait.
            long movedAt = 0;
            int where = reply.Position;
            // Ready needs both Ux in position and an idle state; either one alone keeps the
            // polling going.
            while (reply.Ux != UxInPosition || reply.State != StreamReply.StateIdle)
            {
                // A Ux of 0 keeps the wait going, but any other value that isn't UxInPosition
                // refuses at once.
                if (reply.Ux != 0 && reply.Ux != UxInPosition)
                {
                    return this.Refuse(FollowEnd.NotReady, "it isn't enabled and in position (Ux=" + reply.Ux + ")");
                }

                long now = clock.ElapsedMilliseconds;
                // Movement is measured from the last position that counted as moved, so slow creep
                // adds up: 30 pulses per poll reaches 120 on the fourth poll, which passes 100 and
                // restarts the still timer.
                if (Math.Abs(reply.Position - where) >= StillPulses)
                {
                    where = reply.Position;
                    movedAt = now;
                }
                else if (now - movedAt >= this.stillMs)
                {
                    // The message depends on which part of ready is missing: no in-position
                    // report, or an earlier stream whose state hasn't gone idle.
                    return this.Refuse(
                        FollowEnd.NotReady,
                        reply.Ux != UxInPosition
                            ? "it stood still for " + Seconds(this.stillMs) + " without reporting in position (Ux=" + reply.Ux + "); its in-position window, K55, may be too tight"
                            : "its last stream hadn't ended after it stood still for " + Seconds(this.stillMs) + " (state " + reply.State + ")");
                }

                // The overall limit applies while the motor keeps moving, which the still check
                // alone would allow without end.
                if (now >= wait)
                {
                    return this.Refuse(FollowEnd.NotReady, "it was still moving after " + Seconds(wait) + " (Ux=" + reply.Ux + ")");
                }

                Thread.Sleep(InPositionPollMs);
                // Each poll is a fresh status frame, and it also updates the caller's reply
                // through the reference.
                reply = this.Ask(FollowFrames.StreamStatus(), out _);
                if (reply == null)
                {
                    return this.Refuse(FollowEnd.NoReply, "no answer while waiting for it to be in position");
                }
            }

            return null;
        }

        private static string Seconds(int ms)
        {
            // 1500 ms gives "1.5 s" and 10000 gives "10 s", with a point as the separator whatever
            // the culture.
            return (ms / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>Asks the motor to identify itself; null when nothing answered in time.</summary>
        private IdentifyReply Identify()
        {
            lock (this.gate)
            {
                // Clearing identity and resetting the signal before writing keeps a stale identity
                // from an earlier ask from being returned.
                this.identity = null;
            }

            this.identifiedSignal.Reset();
            this.write(FollowFrames.StreamIdentify());
            if (!this.identifiedSignal.Wait(PositionFollower.AnswerWaitMs))
            {
                return null;
            }

            lock (this.gate)
            {
                return this.identity;
            }
        }

        private FollowEndedEventArgs CheckProtocol(IdentifyReply reply)
        {
            string problem = ProtocolProblem(reply);
            return problem == null ? null : this.Refuse(FollowEnd.Unsupported, problem);
        }

        /// <summary>What's wrong with an identity, or null when the session can go on.</summary>
        internal static string ProtocolProblem(IdentifyReply reply)
        {
            if (reply == null)
            {
                return "no answer to the identify frame: " + NeedsFirmware;
            }

            if (reply.Protocol != SupportedProtocol)
            {
                return "its stream frames are protocol " + reply.Protocol + ", and this software reads protocol " + SupportedProtocol + " only";
            }

            return null;
        }

        private FollowEndedEventArgs Refuse(FollowEnd reason, string text)
        {
            // Every refusal in Begin goes through here, so the splitter is detached on each failed
            // start; when the follower then disposes the session, Detach does nothing.
            this.Detach();
            return new FollowEndedEventArgs(reason, text);
        }

        internal override void Send(int target, int frame)
        {
            // frame % StreamReplyEvery == 0 sets the second argument on frames 0, 5, 10 and so on;
            // Send writes without waiting, and any answer reaches Check through Replied.
            this.write(FollowFrames.StreamData(target, frame % PositionFollower.StreamReplyEvery == 0, false));
        }

        internal override void Resume()
        {
            // Rewrites the options frame kept from Begin; the loop calls this after a gap of
            // StallMs between ticks.
            this.write(FollowFrames.StreamOptions(this.options));
        }

        internal override int StallMs
        {
            // A gap as long as the motor's own stream timeout, shorter in speed mode, restates the
            // settings.
            get => this.options.Mode == FollowMode.Speed ? FollowFrames.StreamTimeoutSpeedMs : FollowFrames.StreamTimeoutPositionMs;
        }

        internal override FollowEndedEventArgs Check()
        {
            StreamReply reply;
            DateTime at;
            lock (this.gate)
            {
                // Only a reply not yet consumed is looked at, and fresh is cleared under the same
                // lock, so Check handles each reply once.
                if (!this.fresh)
                {
                    return null;
                }

                this.fresh = false;
                reply = this.latest;
                at = this.latestAt;
            }

            this.Note(ReplyOf(reply, at));
            if (reply.State == StreamReply.StateRun)
            {
                return null;
            }

            // Any state other than StateRun means the motor closed the stream itself, so End sends
            // no closing frame.
            this.MotorEnded = true;
            // Each known event maps to a reason; an unknown event still ends the run as
            // MotorStopped, with its number in the text.
            switch (reply.Event)
            {
                case StreamReply.EventTimeout:
                    return new FollowEndedEventArgs(FollowEnd.TimedOut, "no frame reached it for its timeout");

                case StreamReply.EventFree:
                    return new FollowEndedEventArgs(FollowEnd.Alarm, "an alarm, or ')', freed it");

                case StreamReply.EventStop:
                    return new FollowEndedEventArgs(FollowEnd.MotorStopped, "']' or its stop input stopped it");

                case StreamReply.EventMode:
                    return new FollowEndedEventArgs(FollowEnd.MotorStopped, "_MOP changed its mode");

                default:
                    return new FollowEndedEventArgs(FollowEnd.MotorStopped, "the stream ended (event " + reply.Event + ")");
            }
        }

        internal override void End(int target)
        {
            try
            {
                if (!this.MotorEnded)
                {
                    // In speed mode the closing frame carries 0, otherwise the last target; the
                    // third argument is true only on this closing frame. Ask waits up to
                    // AnswerWaitMs, and its answer is ignored.
                    this.Ask(FollowFrames.StreamData(this.options.Mode == FollowMode.Speed ? 0 : target, true, true), out _);
                }
            }
            catch
            {
                // The port may already be gone.
            }

            this.Detach();
        }

        public override void Dispose()
        {
            // Dispose writes nothing to the motor; it only detaches.
            this.Detach();
        }

        private void Detach()
        {
            // Makes the later calls from Refuse, End and Dispose do nothing after the first.
            if (!this.attached)
            {
                return;
            }

            this.attached = false;
            try
            {
                this.attach(null);
            }
            catch
            {
                // The port is already closing underneath us.
            }
        }

        /// <summary>One frame's answer out of the read stream, waiting as long as <see cref="PositionFollower.AnswerWaitMs"/>; null when nothing came.</summary>
        private StreamReply Ask(byte[] frame, out DateTime at)
        {
            lock (this.gate)
            {
                // fresh and answered are both cleared before the write, so a reply that came
                // earlier is neither returned here nor handled later by Check.
                this.fresh = false;
            }

            this.answered.Reset();
            this.write(frame);
            // at stays DateTime.MinValue when nothing answers.
            at = DateTime.MinValue;
            if (!this.answered.Wait(PositionFollower.AnswerWaitMs))
            {
                return null;
            }

            lock (this.gate)
            {
                // Clearing fresh again keeps Check from treating this answer as a new one.
                this.fresh = false;
                at = this.latestAt;
                return this.latest;
            }
        }

        private static FollowReply ReplyOf(StreamReply r, DateTime at)
        {
            // The motor's Ux code fills the Status field.
            return new FollowReply(r.Position, r.Speed, r.Ux, at);
        }
    }

    /// <summary>Pulls stream frames out of a serial read stream. Bytes below 128 outside a frame pass through; bad and unknown frames are counted.</summary>
    internal sealed class StreamReplySplitter
    {
        /// <summary>
        /// Payload bytes are below this value and the check byte has it set; outside a frame, bytes
        /// at or above it are dropped unless they are a header.
        /// </summary>
        private const int HighBit = 128;

        private readonly System.Action<StreamReply> replied;

        private readonly System.Action<IdentifyReply> identified;

        /// <summary>
        /// Holds one frame, header first and check byte last, 122 bytes at most.
        /// </summary>
        private readonly byte[] frame = new byte[122];

        /// <summary>
        /// Number of bytes held from the current frame: 0 means outside a frame, and frame.Length
        /// marks a frame too long that is being skipped.
        /// </summary>
        private int count;

        internal StreamReplySplitter(System.Action<StreamReply> replied)
            : this(replied, null)
        {
        }

        internal StreamReplySplitter(System.Action<StreamReply> replied, System.Action<IdentifyReply> identified)
        {
            this.replied = replied;
            this.identified = identified;
        }

        /// <summary>
        /// Bad counts frames whose check byte is wrong, frames too long, and frames shorter than
        /// their known length that fail to parse.
        /// </summary>
        internal int Bad { get; private set; }

        /// <summary>
        /// Other counts frames with a good check byte that are left unparsed: unknown headers,
        /// identify frames with no callback, and frames at least their known length that still fail
        /// to parse.
        /// </summary>
        internal int Other { get; private set; }

        /// <summary>What is left of <paramref name="bytes"/> once the stream frames are taken out.</summary>
        internal byte[] Take(byte[] bytes)
        {
            // rest is created only when a byte passes through; otherwise the shared empty array is
            // returned.
            System.Collections.Generic.List<byte> rest = null;
            foreach (byte b in bytes)
            {
                if (this.count > 0)
                {
                    // Inside a frame, bytes below 128 are payload; storage stops at index 120, so
                    // index 121 stays free for the check byte.
                    if (b < HighBit)
                    {
                        if (this.count < this.frame.Length - 1)
                        {
                            this.frame[this.count++] = b;
                        }
                        else if (this.count == this.frame.Length - 1)
                        {
                            // The frame is too long: it is counted as bad once, and the rest of it
                            // is dropped up to its check byte.
                            this.Bad++;
                            this.count = this.frame.Length;
                        }

                        continue;
                    }
                    else if (this.count == this.frame.Length)
                    {
                        // The check byte ends the dropped frame. As outside a frame, a header
                        // starts a new one.
                        this.count = 0;
                    }
                    else
                    {
                        // A byte with the high bit set ends the frame as its check byte; count is
                        // reset first, so the next byte starts fresh whatever Finish decides.
                        this.frame[this.count++] = b;
                        int length = this.count;
                        this.count = 0;
                        // When the check fails and this byte is itself a header, it falls through
                        // and opens a new frame, so a frame cut short before its check byte
                        // doesn't take the next frame down with it.
                        if (this.Finish(length) || !FollowFrames.IsHeader(b))
                        {
                            continue;
                        }
                    }
                }

                // Outside a frame a header opens a new one, a low byte is ordinary port data kept
                // for the caller, and any other high byte is discarded.
                if (FollowFrames.IsHeader(b))
                {
                    this.frame[0] = b;
                    this.count = 1;
                }
                else if (b < HighBit)
                {
                    if (rest == null)
                    {
                        rest = new System.Collections.Generic.List<byte>(bytes.Length);
                    }

                    rest.Add(b);
                }
            }

            return rest != null ? rest.ToArray() : None;
        }

        private bool Finish(int length)
        {
            // The check byte is 128 OR'd with the Crc7 of every byte before it, header included; a
            // Crc7 of 0x35, for instance, needs a check byte of 0xB5.
            if (this.frame[length - 1] != (byte)(HighBit | FollowFrames.Crc7(this.frame, 0, length - 1)))
            {
                this.Bad++;
                return false;
            }

            // A reply header goes to the stream reply parser, an identify header goes to the
            // identify parser when a callback was given, and anything else is only counted.
            if (this.frame[0] == FollowFrames.HeaderReply)
            {
                if (FollowFrames.TryStreamReply(this.frame, 0, out StreamReply reply))
                {
                    this.replied(reply);
                }
                else
                {
                    this.Rejected(length, FollowFrames.StreamReplyLength);
                }
            }
            else if (this.frame[0] == FollowFrames.HeaderIdentifyReply && this.identified != null)
            {
                if (FollowFrames.TryIdentifyReply(this.frame, 0, out IdentifyReply reply))
                {
                    this.identified(reply);
                }
                else
                {
                    this.Rejected(length, FollowFrames.IdentifyReplyLength);
                }
            }
            else
            {
                this.Other++;
            }

            // true for any frame whose check byte was right, whether it parsed or not.
            return true;
        }

        private void Rejected(int length, int known)
        {
            // A frame shorter than its format's length counts as Bad; one at least as long that
            // still fails to parse counts as Other.
            if (length < known)
            {
                this.Bad++;
            }
            else
            {
                this.Other++;
            }
        }

        private static readonly byte[] None = new byte[0];
    }
}
