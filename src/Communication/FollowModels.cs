/*
 * Streams a target to a motor 50 times a second on a background thread, through a pluggable
 * session, and reports why each stream ended. PositionFollower.Start converts the caller's options
 * into motor units and asks a FollowSession to begin. It then starts a thread whose loop, on each
 * tick, takes the next target, sends it, asks the session whether the motor ended the stream, and
 * checks how long ago the motor last answered. Stop, Lost and the loop itself race to end a run,
 * and an atomic swap of the run field lets only one of them close the session and raise Ended.
 * Targets, the source and replies cross threads through volatile and interlocked fields.
 */
namespace PrireRel.Communication
{
    using System;

    /// <summary>
    /// Base for one follow stream. Begin opens it and returns a refusal or null, Send goes out once
    /// per tick, and Check reports an end the motor announced. End sends a closing frame when one
    /// is due, and Dispose releases the session. Subclasses publish each decoded reply through
    /// Note, which feeds Last and LastAnswer.
    /// </summary>
    internal abstract class FollowSession : IDisposable
    {
        /// <summary>
        /// Ticks of the last reply's time, kept as a long so Interlocked can read and write it
        /// whole from the loop thread and any caller; it stays zero until the first Note, which
        /// puts LastAnswer in year 1.
        /// </summary>
        private long lastAnswerTicks;

        private volatile FollowReply last;

        /// <summary>
        /// Returns null when the stream started, or the reason it didn't; position receives the
        /// first value sent, in motor units, which the follower takes as its initial target.
        /// </summary>
        internal abstract FollowEndedEventArgs Begin(FollowOptions options, out int position);

        /// <summary>
        /// frame counts up from 0 once per tick, so a session can vary a frame by its number.
        /// </summary>
        internal abstract void Send(int target, int frame);

        /// <summary>
        /// Called right after each Send; null means keep going, and anything else ends the run with
        /// that reason.
        /// </summary>
        internal abstract FollowEndedEventArgs Check();

        /// <summary>
        /// PositionFollower calls this from Finish when a run ends through Stop or through the
        /// loop, but not through Lost; target is the last value sent, in motor units.
        /// </summary>
        internal abstract void End(int target);

        public abstract void Dispose();

        internal DateTime LastAnswer => new DateTime(System.Threading.Interlocked.Read(ref this.lastAnswerTicks));

        internal FollowReply Last => this.last;

        /// <summary>True once the motor has itself reported that the stream ended, so there is no closing frame left to send.</summary>
        internal bool MotorEnded { get; set; }

        /// <summary>
        /// Called by the loop when the gap since the previous tick reaches StallMs; the base does
        /// nothing.
        /// </summary>
        internal virtual void Resume()
        {
        }

        /// <summary>
        /// Milliseconds between two tick starts after which Resume runs before the next Send; with
        /// the 20 ms period this happens only when a tick runs very late.
        /// </summary>
        internal virtual int StallMs => 1000;

        /// <summary>
        /// Stores the reply and the ticks of its own At, so LastAnswer dates from when the reply
        /// arrived, not from when this is called; that is the time the follower's no-reply check
        /// measures.
        /// </summary>
        protected void Note(FollowReply reply)
        {
            this.last = reply;
            System.Threading.Interlocked.Exchange(ref this.lastAnswerTicks, reply.At.Ticks);
        }

        /// <summary>
        /// Speed mode starts at speed 0, and absolute positioning starts where the motor already
        /// is, so it doesn't jump; otherwise the source is asked once, and a missing or throwing
        /// source gives 0.
        /// </summary>
        protected static int FirstValue(FollowOptions options, int motorPosition)
        {
            if (options.Mode == FollowMode.Speed)
            {
                return 0;
            }

            if (!options.Relative)
            {
                return motorPosition;
            }

            try
            {
                return options.Source != null ? options.Source() : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>Settings for a follow session.</summary>
    public sealed class FollowOptions
    {
        public FollowMode Mode { get; set; }

        /// <summary>
        /// SpeedCap and Acceleration are converted to motor units only when above zero; zero or
        /// negative values are passed on as given.
        /// </summary>
        public int SpeedCap { get; set; }

        public int Acceleration { get; set; }

        public int TorqueMax { get; set; }

        public int FilterMs { get; set; }

        public bool Relative { get; set; }

        /// <summary>
        /// FirstValue calls it once for the first value, and the follower then calls it every tick;
        /// Start wraps it so its results are converted to motor units.
        /// </summary>
        public Func<int> Source { get; set; }

        public int StartWaitMs { get; set; } // 0 = the default
    }

    /// <summary>A decoded reply, with when it came.</summary>
    public sealed class FollowReply
    {
        public FollowReply(int position, int speed, int status, DateTime at)
        {
            this.Position = position;
            this.Speed = speed;
            this.Status = status;
            this.At = at;
        }

        public int Position { get; }

        public int Speed { get; }

        public int Status { get; }

        public DateTime At { get; }
    }

    public sealed class FollowEndedEventArgs : EventArgs
    {
        public FollowEndedEventArgs(FollowEnd reason, string text)
        {
            this.Reason = reason;
            // A null text becomes empty, so ToString and handlers never see null.
            this.Text = text ?? string.Empty;
        }

        public FollowEnd Reason { get; }

        public string Text { get; }

        public override string ToString()
        {
            // NoReply with the text "x" prints "NoReply: x"; an empty text prints only the reason.
            return this.Reason.ToString() + (this.Text.Length > 0 ? ": " + this.Text : string.Empty);
        }
    }

    /// <summary>Sends the target to the motor in a 50 Hz loop.</summary>
    public sealed class PositionFollower
    {
        internal const int PeriodMs = 20; // 50 Hz

        /// <summary>
        /// Longest time without a reply before the loop ends the run with NoReply; with a stream
        /// session asking for a reply every StreamReplyEvery-th frame, that is about ten replies
        /// gone missing.
        /// </summary>
        internal const int NoReplyMs = 1000;

        /// <summary>
        /// How long a session waits for the answer to a single frame.
        /// </summary>
        internal const int AnswerWaitMs = 200;

        /// <summary>
        /// StreamSession asks for a reply on frames 0, 5, 10 and so on, so at 50 Hz one comes about
        /// every 100 ms.
        /// </summary>
        internal const int StreamReplyEvery = 5;

        /// <summary>
        /// How long Stop waits for the loop thread to exit before it closes the session anyway.
        /// </summary>
        private const int StopWaitMs = 250;

        /// <summary>
        /// Minimum spacing, measured by reply time, between replies forwarded to the motor
        /// connection's NoteFollowed.
        /// </summary>
        private const int PositionNoteMs = 100;

        private readonly MotorConnection motor;

        private readonly Func<FollowSession> makeSession;

        /// <summary>
        /// The live run, or null when not following; Take swaps it out atomically, so only one of
        /// the enders finishes a given run.
        /// </summary>
        private Run run;

        /// <summary>
        /// The current target in motor units; the loop reads it every tick and overwrites it with
        /// each source value.
        /// </summary>
        private int target;

        private volatile FollowReply lastReply;

        /// <summary>
        /// At of the last reply passed to the motor; it starts at DateTime.MinValue, so the first
        /// reply is always forwarded.
        /// </summary>
        private DateTime lastPositionNote;

        /// <summary>
        /// The motor's unit translation captured at Start; null makes every conversion pass the
        /// value through unchanged.
        /// </summary>
        private volatile MotorResolution units;

        /// <summary>
        /// Set at Start from the mode; it makes ToWire and FromWire use the speed conversions
        /// instead of the position ones.
        /// </summary>
        private volatile bool speedMode;

        private Func<int> source;

        /// <summary>
        /// Windows multimedia timer calls; Loop raises the system timer resolution to 1 ms so the
        /// 20 ms waits land closer to their time.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        private static extern uint timeBeginPeriod(uint ms);

        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        private static extern uint timeEndPeriod(uint ms);

        internal PositionFollower(MotorConnection motor)
            : this(motor, null)
        {
        }

        /// <summary>
        /// Serialises Start, so two callers cannot both create a session and a thread.
        /// </summary>
        private readonly object startLock = new object();

        /// <summary>
        /// makeSession, when given, replaces NewSession and lets Start skip the connected check.
        /// </summary>
        internal PositionFollower(MotorConnection motor, Func<FollowSession> makeSession)
        {
            this.motor = motor;
            this.makeSession = makeSession;
        }

        public event EventHandler<FollowEndedEventArgs> Ended;

        public bool IsFollowing => System.Threading.Volatile.Read(ref this.run) != null;

        /// <summary>The current target, in the caller's units.</summary>
        public int Target => this.FromWire(System.Threading.Volatile.Read(ref this.target));

        /// <summary>The last reply, with its position in the caller's units.</summary>
        public FollowReply LastReply
        {
            get
            {
                // Both fields are read once, so the null check and the conversion use the same
                // values even if another thread changes them.
                FollowReply reply = this.lastReply;
                MotorResolution translation = this.units;
                if (reply == null || translation == null)
                {
                    return reply;
                }

                // Only the position is converted; speed and status are passed on as the motor
                // reported them.
                return new FollowReply(translation.FromMotorPosition(reply.Position), reply.Speed, reply.Status, reply.At);
            }
        }

        /// <summary>A position, or a speed in speed mode, from the caller's units to what the motor reads.</summary>
        private int ToWire(int value)
        {
            MotorResolution u = this.units;
            if (u == null)
            {
                return value;
            }

            // In speed mode the targets are speeds, so the speed conversion applies to them.
            if (!this.speedMode)
            {
                return u.ToMotorPosition(value);
            }

            return u.ToSpeedValue(value);
        }

        /// <summary>A position, or a speed in speed mode, from what the motor reads back to the caller's units.</summary>
        private int FromWire(int value)
        {
            MotorResolution u = this.units;
            if (u == null)
            {
                return value;
            }

            if (!this.speedMode)
            {
                return u.FromMotorPosition(value);
            }

            // FromSpeedValue gives a non-integer result, which Math.Round brings to the nearest
            // whole unit, rounding ties to even, so 2.5 gives 2.
            return (int)Math.Round(u.FromSpeedValue(value));
        }

        /// <summary>A copy of the options with the rates and the source converted to what the motor reads.</summary>
        private static FollowOptions OnTheWire(FollowOptions o, MotorResolution u)
        {
            // Without a translation, the caller's own options object is used as it is, not a copy.
            if (u == null)
            {
                return o;
            }

            Func<int> now = o.Source;
            // The mode decides once, here, whether the wrapped source converts each value as a
            // speed or as a position.
            bool speed = o.Mode == FollowMode.Speed;
            return new FollowOptions
            {
                Mode = o.Mode,
                SpeedCap = o.SpeedCap > 0 ? u.ToS(o.SpeedCap) : o.SpeedCap,
                Acceleration = o.Acceleration > 0 ? u.ToA(o.Acceleration) : o.Acceleration,
                TorqueMax = o.TorqueMax,
                FilterMs = o.FilterMs,
                Relative = o.Relative,
                StartWaitMs = o.StartWaitMs,
                Source = now == null ? null : speed ? () => u.ToSpeedValue(now()) : () => u.ToMotorPosition(now()),
            };
        }

        /// <summary>True when it is now following, or already was.</summary>
        /// <param name="refused">What stopped it, or null.</param>
        public bool Start(FollowOptions options, out FollowEndedEventArgs refused)
        {
            lock (this.startLock)
            {
                refused = null;
                // Already following counts as success with no refusal, and the new options are
                // ignored.
                if (this.IsFollowing)
                {
                    return true;
                }

                if (this.makeSession == null && !this.motor.isConnected)
                {
                    refused = new FollowEndedEventArgs(FollowEnd.ConnectionLost, "not connected");
                    return false;
                }

                FollowSession session;
                int start = 0;
                // Missing options mean defaults; wire holds the same settings converted to motor
                // units, and only wire reaches the session.
                FollowOptions given = options ?? new FollowOptions();
                MotorResolution translation = this.motor != null ? this.motor.Translation : null;
                FollowOptions wire = OnTheWire(given, translation);
                try
                {
                    // A failure to build the session is reported as Unsupported, and there is no
                    // session yet to dispose.
                    session = this.makeSession != null ? this.makeSession() : this.NewSession();
                }
                catch (Exception e)
                {
                    refused = new FollowEndedEventArgs(FollowEnd.Unsupported, e.Message);
                    return false;
                }

                try
                {
                    // An exception from Begin becomes a refusal, so the session is still disposed
                    // below.
                    refused = session.Begin(wire, out start);
                }
                catch (Exception e)
                {
                    refused = new FollowEndedEventArgs(FollowEnd.Unsupported, e.Message);
                }

                if (refused != null)
                {
                    session.Dispose();
                    return false;
                }

                // Units and mode are recorded only after Begin succeeded, so a refused start
                // leaves the earlier values in place.
                this.units = translation;
                this.speedMode = wire.Mode == FollowMode.Speed;
                // start is already in motor units, because Begin received the wire options.
                System.Threading.Volatile.Write(ref this.target, start);
                System.Threading.Volatile.Write(ref this.source, wire.Source);
                // Publishes Begin's reply, if any, so LastReply has a value before the first tick.
                this.Note(session.Last);
                Run run = new Run { Session = session };
                System.Threading.Thread thread = new System.Threading.Thread(() => this.Loop(run))
                {
                    IsBackground = true,
                    Name = "Motor follow " + (this.motor != null ? this.motor.MotorSerialNo : string.Empty),
                };
                run.Thread = thread;
                // The run is published before the thread starts, so IsFollowing is true on return
                // and a Stop made during the first tick finds the run.
                System.Threading.Volatile.Write(ref this.run, run);
                thread.Start();
                return true;
            }
        }

        private FollowSession NewSession()
        {
            // A "COM" connection gets a serial stream session, which writes through FrameWrite
            // when it is set and otherwise through the connection's Write; every other type gets a
            // CsiSession on the motor's address and ports.
            if (this.motor.Type == "COM")
            {
                return new StreamSession(this.motor.FrameWrite ?? new Action<byte[]>(this.motor.Write), this.motor.AttachFollowSplitter);
            }

            return new CsiSession(this.motor.IPAddr, this.motor.DirectPort, this.motor.LocalIP);
        }

        /// <summary>Where to go now, in the caller's units.</summary>
        public void SetTarget(int pulses)
        {
            // While a source is set, the loop overwrites this value on its next tick, so it lasts
            // only until then.
            System.Threading.Volatile.Write(ref this.target, this.ToWire(pulses));
        }

        /// <summary>Where to go next, asked every tick while it follows.</summary>
        public Func<int> Source
        {
            get => System.Threading.Volatile.Read(ref this.source);
            set
            {
                // When a translation is known, the function is wrapped so each call converts its
                // result to motor units, and the getter returns that wrapper rather than the
                // function given.
                System.Threading.Volatile.Write(ref this.source, value == null || this.units == null ? value : () => this.ToWire(value()));
            }
        }

        /// <summary>
        /// Gives this tick's value in motor units and stores it as the target, so End and Target
        /// reflect what was last sent.
        /// </summary>
        private int Next()
        {
            Func<int> source = this.Source;
            if (source == null)
            {
                return System.Threading.Volatile.Read(ref this.target);
            }

            try
            {
                int value = source();
                System.Threading.Volatile.Write(ref this.target, value);
                return value;
            }
            catch
            {
                // A source threw once; holding the last target until the next tick is better than killing the follow.
                return System.Threading.Volatile.Read(ref this.target);
            }
        }

        public void Stop()
        {
            // Take claims the run atomically; if the loop or Lost already claimed it, there is
            // nothing left to do.
            Run run = this.Take(null);
            if (run == null)
            {
                return;
            }

            run.Stop.Set();
            // A source runs on the loop thread, so a Stop made from inside it would make the
            // thread join itself; that case skips the join.
            if (run.Thread != System.Threading.Thread.CurrentThread)
            {
                run.Thread.Join(StopWaitMs);
            }

            // The session is closed even if the join timed out; leave=true lets the session send
            // its closing frame with the last target.
            this.Finish(run, new FollowEndedEventArgs(FollowEnd.Stopped, string.Empty), true);
        }

        /// <summary>The port went, so there is nothing left to say goodbye on.</summary>
        internal void Lost()
        {
            Run run = this.Take(null);
            if (run == null)
            {
                return;
            }

            run.Stop.Set();
            // leave=false skips End, so no closing frame is written to a connection that is gone.
            // The thread isn't joined; it sees Stop set at its next wait and returns.
            this.Finish(run, new FollowEndedEventArgs(FollowEnd.ConnectionLost, string.Empty), false);
        }

        private Run Take(Run expected)
        {
            // Given a run, only that run can be taken, so a loop that finishes late cannot end a
            // newer run that Start installed after a Stop.
            Run run = expected ?? System.Threading.Volatile.Read(ref this.run);
            if (run == null)
            {
                return null;
            }

            // If another thread swapped the run out first, the compare fails and this caller gets
            // null.
            if (System.Threading.Interlocked.CompareExchange(ref this.run, null, run) != run)
            {
                return null;
            }

            return run;
        }

        private void Finish(Run r, FollowEndedEventArgs why, bool leave)
        {
            // Clearing the source first stops the caller's function from being used once the run
            // is over.
            System.Threading.Volatile.Write(ref this.source, null);
            if (leave)
            {
                try
                {
                    // Errors from End and from Dispose are swallowed, so Ended is still raised.
                    r.Session.End(System.Threading.Volatile.Read(ref this.target));
                }
                catch
                {
                }
            }

            try
            {
                r.Session.Dispose();
            }
            catch
            {
            }

            // Copied so that a handler removed on another thread cannot null the delegate between
            // the check and the call.
            EventHandler<FollowEndedEventArgs> ended = this.Ended;
            if (ended == null)
            {
                return;
            }

            try
            {
                ended(this, why);
            }
            catch
            {
                // An applet that fell over in its handler isn't our problem.
            }
        }

        private void Loop(Run r)
        {
            bool fast = false;
            try
            {
                // timeBeginPeriod returns 0 on success, and only then is the matching
                // timeEndPeriod owed.
                fast = timeBeginPeriod(1) == 0; // ask for a 1 ms timer
            }
            catch
            {
                // No winmm, or it refuses; the loop still runs on the ordinary timer.
            }

            try
            {
                this.Follow(r);
            }
            finally
            {
                if (fast)
                {
                    try
                    {
                        timeEndPeriod(1);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void Follow(Run r)
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // due is when the next tick should start, on the stopwatch; noted is when the previous
            // tick started; frame numbers the sends.
            long due = 0;
            long noted = 0;
            int frame = 0;
            FollowEndedEventArgs why = null;
            try
            {
                while (!r.Stop.IsSet)
                {
                    long now = stopwatch.ElapsedMilliseconds;
                    // On the first pass both now and noted are near 0, so Resume isn't called
                    // then.
                    if (now - noted >= r.Session.StallMs)
                    {
                        r.Session.Resume(); // after a long gap between ticks, restate the session's settings
                    }

                    noted = now;
                    r.Session.Send(this.Next(), frame++);
                    why = r.Session.Check();
                    this.Note(r.Session.Last);
                    if (why == null)
                    {
                        // LastAnswer comes from the reply's own time, so the run ends when no
                        // reply has come for over NoReplyMs, or none ever came, even when Check
                        // had no complaint.
                        if ((DateTime.Now - r.Session.LastAnswer).TotalMilliseconds > NoReplyMs)
                        {
                            why = new FollowEndedEventArgs(FollowEnd.NoReply, "nothing from the motor for " + NoReplyMs + " ms");
                        }
                    }

                    if (why != null)
                    {
                        break;
                    }

                    // Ticks are scheduled from the start rather than from each wake-up, so small
                    // overruns don't add up. With due at 40 and 95 ms elapsed, wait is -55; due
                    // then moves to 95 and the next tick falls due at 115.
                    due += PeriodMs;
                    long wait = due - stopwatch.ElapsedMilliseconds;
                    if (wait < 0)
                    {
                        // a late tick skips the ticks it missed rather than firing them all back to back
                        due = stopwatch.ElapsedMilliseconds;
                        wait = 0;
                    }

                    // Waiting on the stop event instead of sleeping lets Stop or Lost wake the
                    // loop at once.
                    if (r.Stop.Wait(unchecked((int)wait)))
                    {
                        return; // Stop clears the slot itself and waits for us
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from a session call becomes a NoReply end, so the run is closed
                // instead of the thread simply dying.
                why = new FollowEndedEventArgs(FollowEnd.NoReply, "the follow loop failed: " + e.Message);
            }

            // why is null when the loop found Stop already set, and Take(r) fails when Stop or
            // Lost claimed the run first; in both cases that caller does the closing.
            if (why == null || this.Take(r) == null)
            {
                return;
            }

            this.Finish(r, why, true);
        }

        /// <summary>Keeps the last reply and passes it on to the motor connection at most every 100 ms.</summary>
        private void Note(FollowReply reply)
        {
            // The loop passes the session's Last every tick, and Last changes only when a reply
            // arrives, so the reference check keeps one reply from being handled twice.
            if (reply == null || ReferenceEquals(reply, this.lastReply))
            {
                return;
            }

            this.lastReply = reply;
            // Replies stamped 0, 40, 80 and 120 ms are all kept as the last reply, but only those
            // at 0 and 120 go to the motor connection.
            if (this.motor == null || (reply.At - this.lastPositionNote).TotalMilliseconds < PositionNoteMs)
            {
                return;
            }

            this.lastPositionNote = reply.At;
            this.motor.NoteFollowed(reply);
        }

        /// <summary>
        /// One run's state: its session, its loop thread and the event that tells the loop to stop.
        /// Start makes a new Run each time, so Take can tell an old run from a new one.
        /// </summary>
        private sealed class Run
        {
            internal FollowSession Session;

            internal System.Threading.Thread Thread;

            internal readonly System.Threading.ManualResetEventSlim Stop = new System.Threading.ManualResetEventSlim(false);
        }
    }
}
