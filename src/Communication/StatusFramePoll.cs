using System;
using System.Diagnostics;
using System.Threading;

namespace PrireRel.Communication {
    // Asks a motor for its stream status frame at a steady period through the caller's write, and
    // hands each reply to a callback. The replies come in through Splitter.
    internal sealed class StatusFramePoll : IDisposable {
        internal const int PeriodMs = 100;
        // the period while capturing is reported
        internal const int CapturePeriodMs = 1000;
        // how long Open waits for the motor to answer
        internal const int OpenWaitMs = 500;
        private const int ResendMs = 20;
        private const int StopWaitMs = 250;

        // how long one question is waited for, by Pause and by the identification in Open
        internal const int AnswerWaitMs = 200;

        private readonly Action<byte[]> write;
        private readonly Action<StreamReply> answered;
        // whether the longer CapturePeriodMs applies. Read on the worker's thread alone.
        private readonly Func<bool> capturing;
        private readonly string name;
        private readonly StreamReplySplitter splitter;

        // set by the splitter's thread, read by the caller's
        private volatile IdentifyReply identity;

        private Thread thread;
        private ManualResetEventSlim stopping;
        private bool disposed;
        private bool paused;
        private int sent;

        private readonly object gate = new object();
        private readonly object sendGate = new object();
        /// <summary>
        /// Set after each reply's callback has run; reset before each question.
        /// </summary>
        private readonly ManualResetEventSlim replied = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim identifiedSignal = new ManualResetEventSlim(false);
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// -1 while no question awaits its answer.
        /// </summary>
        private long askedAt = -1;

        internal StatusFramePoll(Action<byte[]> write, Action<StreamReply> answered, Func<bool> capturing,
            string name) {
            this.write = write;
            this.answered = answered;
            this.capturing = capturing;
            this.name = name;
            // Replied and Identified run on whatever thread feeds Splitter.
            splitter = new StreamReplySplitter(Replied, Identified);
        }

        // what the motor said it is in answer to Open's identification; null where it has not said
        internal IdentifyReply Identity {
            get { return identity; }
        }

        // takes the bytes read from the motor and passes on the replies found in them
        internal StreamReplySplitter Splitter {
            get { return splitter; }
        }

        internal int Sent {
            get { return Volatile.Read(ref sent); }
        }

        internal bool IsRunning {
            get {
                lock (gate)
                    return thread != null;
            }
        }

        internal bool IsPaused {
            get {
                lock (sendGate)
                    return paused;
            }
        }

        /// <summary>
        /// Asks for the status frame, repeating every ResendMs, until the motor answers or
        /// OpenWaitMs has passed; then asks the motor to identify itself and waits up to
        /// AnswerWaitMs for the answer.
        /// </summary>
        /// <returns>true when the motor answered and its identity shows no protocol problem</returns>
        internal bool Open() {
            var watch = Stopwatch.StartNew();
            bool watching = false;
            while (!watching && watch.ElapsedMilliseconds < OpenWaitMs) {
                // Reset before asking, so only a reply to this round ends the wait. Ask resets it
                // too, and while paused Ask sends nothing.
                replied.Reset();
                Ask();
                // Bounded by the time left, so the last wait does not overrun OpenWaitMs.
                long wait = Math.Min(ResendMs, OpenWaitMs - watch.ElapsedMilliseconds);
                watching = wait > 0 && replied.Wait((int)wait);
            }
            // A reply that lands just after the last wait timed out still counts.
            if (!watching && !replied.IsSet) {
                return false;
            }
            // Cleared first so an identity from an earlier Open cannot stand for this one.
            identity = null;
            identifiedSignal.Reset();
            // Under sendGate, so this write never interleaves with a status question from the
            // worker.
            lock (sendGate) {
                write(FollowFrames.StreamIdentify());
            }
            // Whether this wait timed out is not checked. identity then stays null, and
            // ProtocolProblem decides.
            identifiedSignal.Wait(AnswerWaitMs);
            return StreamSession.ProtocolProblem(identity) == null;
        }

        internal void Start() {
            ManualResetEventSlim stop;
            lock (gate) {
                // As in InfoPortPoll: nothing after Dispose or while a worker runs.
                if (disposed || thread != null)
                    return;
                stop = new ManualResetEventSlim(false);
                var worker = new Thread(() => Loop(stop)) {
                    IsBackground = true,
                    Name = name
                };
                stopping = stop;
                thread = worker;
                worker.Start();
            }
        }

        // wait is as in InfoPortPoll.Stop. The write belongs to the caller and is not touched here.
        internal void Stop(bool wait) {
            Thread worker;
            ManualResetEventSlim stop;
            lock (gate) {
                worker = thread;
                stop = stopping;
                thread = null;
                stopping = null;
            }
            if (worker == null) {
                return;
            }
            stop.Set();
            // Same as InfoPortPoll.Stop: a worker never joins itself, and the join gives up after
            // StopWaitMs.
            if (wait && worker != Thread.CurrentThread) {
                try {
                    worker.Join(StopWaitMs);
                } catch {
                }
            }
        }

        // stops the questions until Resume; a question still awaiting its answer is given up to
        // AnswerWaitMs from when it was asked, so the caller's next write follows the reply
        internal void Pause() {
            long asked;
            lock (sendGate) {
                // Once paused is set under sendGate, Ask sends nothing more, so no question starts
                // after Pause returns.
                paused = true;
                asked = askedAt;
            }
            if (asked < 0) {
                return;
            }
            // If asked at 1000 ms and now at 1150 ms, up to 50 ms more is waited. Past 200 ms
            // nothing is waited.
            long remaining = AnswerWaitMs - (clock.ElapsedMilliseconds - asked);
            if (remaining > 0)
                replied.Wait((int)remaining);
        }

        internal void Resume() {
            lock (sendGate) {
                // Questions resume at the worker's next beat; none is sent here.
                paused = false;
            }
        }

        public void Dispose() {
            lock (gate) {
                // No socket to close here; the write is the caller's.
                disposed = true;
            }
            Stop(true);
        }

        private void Loop(ManualResetEventSlim stop) {
            var watch = Stopwatch.StartNew();
            long due = 0;
            while (!stop.IsSet) {
                try {
                    // The period is chosen each beat, so a change in capturing takes effect at the
                    // next one.
                    due += Capturing() ? CapturePeriodMs : PeriodMs;
                    Ask();
                } catch {
                    // an error does not stop the polling
                }
                // As in InfoPortPoll: when behind, the beat restarts from now.
                long wait = due - watch.ElapsedMilliseconds;
                if (wait < 0) {
                    due = watch.ElapsedMilliseconds;
                    wait = 0;
                }
                if (stop.Wait((int)wait)) {
                    return;
                }
            }
        }

        private bool Capturing() {
            var capturing = this.capturing;
            if (capturing == null) {
                return false;
            }
            try {
                return capturing();
            } catch {
                // an error in the hook only means the shorter period for a while
                return false;
            }
        }

        private void Ask() {
            lock (sendGate) {
                // Skipped questions still keep the beat, and Sent does not count them.
                if (paused) {
                    return;
                }
                // Set before the write. Replied takes sendGate too, so a reply is handled only
                // after this block and then clears askedAt.
                askedAt = clock.ElapsedMilliseconds;
                replied.Reset();
                write(FollowFrames.StreamStatus());
            }
            Interlocked.Increment(ref sent);
        }

        private void Identified(IdentifyReply reply) {
            // Written before the signal, so Open reads it once woken.
            identity = reply;
            identifiedSignal.Set();
        }

        private void Replied(StreamReply reply) {
            lock (sendGate) {
                // Cleared before the callback so Pause stops waiting for this question.
                askedAt = -1;
            }
            var handler = answered;
            if (handler != null) {
                try {
                    handler(reply);
                } catch {
                }
            }
            // Set only after the callback, so a Pause or Open woken here comes after it.
            replied.Set();
        }
    }
}
