/*
 * Drives a firmware update over an IFirmwarePort. It asks the motor what it is running, starts a
 * fresh load or resumes one the motor is already waiting for, then sends the FirmwareFile one line
 * per acknowledgement until the motor reports a flash checksum. RunAsync runs a polling loop that
 * checks the connection, cancellation and timeouts, while Receive handles bytes from the port's
 * callback; both touch the shared state only under sync. The first call to Finish fixes the
 * outcome, and every path checks result to stop.
 */
namespace PrireRel.Communication
{
    /// <summary>
    /// Immutable snapshot reported to the caller; SameAs lets RunAsync skip reports that repeat the
    /// previous one.
    /// </summary>
    public sealed class FirmwareLoadProgress
    {
        internal FirmwareLoadProgress(FirmwareLoadStage stage, int percent, bool canCancel)
        {
            Stage = stage;
            Percent = percent;
            CanCancel = canCancel;
        }

        public FirmwareLoadStage Stage { get; private set; }

        public int Percent { get; private set; }

        public bool CanCancel { get; private set; }

        internal bool SameAs(FirmwareLoadProgress other)
        {
            return other != null && other.Stage == Stage && other.Percent == Percent && other.CanCancel == CanCancel;
        }
    }

    /// <summary>
    /// Filled once by Finish, with Checksum added on success and Took set by RunAsync just before
    /// returning. LinesSent counts lines handed to the port, including the leading X.
    /// </summary>
    public sealed class FirmwareLoadResult
    {
        public FirmwareLoadOutcome Outcome { get; internal set; }

        public bool FlashTouched { get; internal set; }

        public bool Resumed { get; internal set; }

        public bool LoaderStarted { get; internal set; }

        public string Reason { get; internal set; }

        public string Checksum { get; internal set; }

        public int LinesSent { get; internal set; }

        public int LinesTotal { get; internal set; }

        public System.TimeSpan Took { get; internal set; }
    }

    internal sealed class FirmwareLoader
    {
        /// <summary>
        /// AskVersion waits for the answer to ?85. AskK20 waits for the answer to K20, asked only
        /// after a Flash Module line without the rescue banner. Load covers both the flasher and
        /// the firmware transfer.
        /// </summary>
        private enum Phase { AskVersion, AskK20, Load }

        /// <summary>
        /// A whole line of E and three digits, or failed or wrong anywhere in a line in any case,
        /// counts as a motor error.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ErrorLine = new System.Text.RegularExpressions.Regex(@"^E\d{3}$|failed|wrong", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches a complete Flash Module or ID1 :CM2v line, which is handled as a motor already
        /// waiting for a load.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Waiting = new System.Text.RegularExpressions.Regex(@"(Flash Module|ID1 :CM2v)[^\r\n]*[\r\n]");

        private static readonly System.Text.RegularExpressions.Regex K20Answer = new System.Text.RegularExpressions.Regex(@"K20\.1=[^\n]*\n");

        private static readonly System.Text.RegularExpressions.Regex RunningId = new System.Text.RegularExpressions.Regex(@"ID\d+ :CM1v[^\r\n]*[\r\n]");

        /// <summary>
        /// A version of RT and three dot-separated numbers lets the load start at once. The
        /// lookahead requires the line end, so a half-received version is not accepted.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RunningVersion = new System.Text.RegularExpressions.Regex(@"RT\d+\.\d+\.\d+\w*(?=[\r\n])");

        private readonly IFirmwarePort port;

        private readonly FirmwareFile file;

        private readonly System.Action<string> log;

        private readonly object sync = new object();

        private readonly System.Diagnostics.Stopwatch phaseTime = new System.Diagnostics.Stopwatch();

        private readonly System.Diagnostics.Stopwatch lastAnswer = new System.Diagnostics.Stopwatch();

        private readonly System.Diagnostics.Stopwatch took = new System.Diagnostics.Stopwatch();

        private string asked = "";

        /// <summary>
        /// Holds the unfinished tail of the Load-phase text until its newline arrives.
        /// </summary>
        private string lines = "";

        private Phase phase;

        private bool resumed;

        private bool flashTouched;

        private bool loadingFirmware;

        private int nextRecord;

        /// <summary>
        /// Milliseconds into AskVersion at which a running firmware ID line first appeared; -1
        /// until then.
        /// </summary>
        private long idLineAt = -1;

        private FirmwareLoadResult result;

        /// <summary>
        /// Timeouts in milliseconds: AnswerTimeoutMs between lines during Load, AskTimeoutMs for
        /// the ?85 answer, VersionLineMs after an ID line, AskK20Ms for the K20 answer, and PollMs
        /// as the loop period.
        /// </summary>
        internal int AnswerTimeoutMs = 10000;

        internal int AskTimeoutMs = 3000;

        internal int VersionLineMs = 500;

        internal int AskK20Ms = 1000;

        internal int PollMs = 20;

        internal FirmwareLoader(IFirmwarePort port, FirmwareFile file, System.Action<string> log)
        {
            this.port = port;
            this.file = file;
            this.log = log;
        }

        internal async System.Threading.Tasks.Task<FirmwareLoadResult> RunAsync(System.IProgress<FirmwareLoadProgress> progress, System.Threading.CancellationToken cancel)
        {
            // Without a connection, nothing is attached or sent.
            if (!port.IsConnected)
                return new FirmwareLoadResult { Outcome = FirmwareLoadOutcome.NotConnected, LinesTotal = file.Lines.Count };
            took.Start();
            // From here Receive can run at any time, so every state change, including the first
            // question, is made under sync.
            port.Attach(this.Receive);
            try
            {
                lock (sync)
                {
                    Log("Update started: " + file.Lines.Count + " lines, " + Describe(file.Flasher));
                    Ask(Phase.AskVersion, "?85\r");
                }
                FirmwareLoadProgress reported = null;
                while (true)
                {
                    FirmwareLoadProgress now;
                    lock (sync)
                    {
                        // Each pass checks loss of connection, then cancellation, then timeouts.
                        // Each acts only while no outcome is set, so an outcome already set by
                        // Receive is kept.
                        if (result == null && !port.IsConnected)
                            Finish(FirmwareLoadOutcome.Lost, "the connection to the motor was lost");
                        if (result == null && cancel.IsCancellationRequested && !flashTouched)
                            Cancel();
                        if (result == null)
                            CheckTimeout();
                        if (result != null)
                            break;
                        now = Progress();
                    }
                    // Progress is built under the lock but reported outside it, and only when the
                    // stage, percent or cancel flag has changed.
                    if (progress != null && !now.SameAs(reported))
                    {
                        progress.Report(now);
                        reported = now;
                    }
                    await System.Threading.Tasks.Task.Delay(PollMs);
                }
            }
            finally
            {
                // Detaching in finally stops callbacks even if the loop throws. result is set
                // here, because the loop breaks only after an outcome exists.
                port.Detach();
            }
            result.Took = took.Elapsed;
            return result;
        }

        private FirmwareLoadProgress Progress()
        {
            var stage = phase == Phase.Load ? (flashTouched ? FirmwareLoadStage.WritingFlash : FirmwareLoadStage.LoadingFlasher) : FirmwareLoadStage.Asking;
            // 100L keeps the product in long for large files; for example, 250 of 1000 lines gives
            // 25. Max(1, ...) avoids dividing by zero.
            var percent = (int)(100L * nextRecord / System.Math.Max(1, file.Lines.Count));
            return new FirmwareLoadProgress(stage, percent, !flashTouched);
        }

        private static string Describe(FlasherKind kind)
        {
            switch (kind)
            {
                case FlasherKind.IG3FLASH:
                    return "flasher IG3FLASH (an interrupted load can be loaded again)";
                case FlasherKind.IG3SWAPA:
                    return "flasher IG3SWAPA (an interrupted load may need the hardware flash programmer)";
                default:
                    return "flasher not recognised";
            }
        }

        private void Receive(byte[] data)
        {
            lock (sync)
            {
                if (result != null || data == null || data.Length == 0)
                    return;
                // Before Load, all text is appended to asked and the whole buffer is matched
                // again, since an answer can arrive in several chunks. During Load, the text is
                // cut at each newline, trimmed, and non-empty lines are handled in order. Once a
                // line sets an outcome, the remaining lines are left unread.
                var text = System.Text.Encoding.ASCII.GetString(data);
                if (phase != Phase.Load)
                {
                    asked += text;
                    Answered();
                    return;
                }
                lines += text;
                int newline;
                while (result == null && (newline = lines.IndexOf('\n')) >= 0)
                {
                    var message = lines.Substring(0, newline).Trim();
                    lines = lines.Substring(newline + 1);
                    if (message.Length > 0)
                        HandleAnswer(message);
                }
            }
        }

        private void Ask(Phase next, string question)
        {
            // Starting a phase clears the previous answer and ID time and restarts the phase clock
            // before the question goes out.
            phase = next;
            asked = "";
            idLineAt = -1;
            phaseTime.Restart();
            Write(question);
        }

        private void Answered()
        {
            if (phase == Phase.AskVersion)
            {
                // The waiting check comes first, so a motor that prints both a waiting line and a
                // version is resumed rather than freshly loaded. A Flash Module line without the
                // rescue banner leads to K20, whose answer or timeout ends in a resume either way.
                if (Waiting.IsMatch(asked))
                {
                    resumed = true;
                    if (asked.Contains(FirmwareFile.RescueBanner))
                        Resume("the rescue image");
                    else if (asked.Contains("ID1 :CM2v"))
                        Resume("an older firmware's Flash Module");
                    else
                        Ask(Phase.AskK20, "K20\r");
                    return;
                }
                if (RunningVersion.IsMatch(asked))
                {
                    Load();
                    return;
                }
                // An ID line without a version only starts a VersionLineMs wait in CheckTimeout,
                // and the first ID line fixes that time.
                if (idLineAt < 0 && RunningId.IsMatch(asked))
                    idLineAt = phaseTime.ElapsedMilliseconds;
            }
            else if (phase == Phase.AskK20)
            {
                if (K20Answer.IsMatch(asked))
                    Resume("its firmware's Flash Module");
                else if (asked.Contains(FirmwareFile.RescueBanner))
                    Resume("the rescue image");
            }
        }

        private void Resume(string where)
        {
            Log("The motor is waiting for a load in " + where + ": loading it again");
            Load();
        }

        private void Load()
        {
            // The motor's answer is logged, with whitespace collapsed to single spaces, only for a
            // fresh load from AskVersion. Either way, the same !100 command starts the transfer,
            // and lastAnswer restarts so that its timeout counts from here.
            if (phase == Phase.AskVersion && !resumed)
                Log("Motor: " + System.Text.RegularExpressions.Regex.Replace(asked.Trim(), @"\s+", " "));
            phase = Phase.Load;
            lines = "";
            lastAnswer.Restart();
            Log("Loading the flasher");
            Write("!100\r\n");
        }

        private void HandleAnswer(string message)
        {
            lastAnswer.Restart();
            // The error test comes first, so a line ending in A or B that also contains failed
            // still fails. A line ending in A, or containing DownLoad ready, asks for the next
            // line. B marks the switch to firmware writing, and after that a line ending in ]
            // carries the checksum in brackets; a ] line before any B is only logged.
            if (ErrorLine.IsMatch(message))
            {
                Fail("the motor reported \"" + message + "\"");
            }
            else if (message.Contains("DownLoad ready") || message.EndsWith("A", System.StringComparison.Ordinal))
            {
                SendNext();
            }
            else if (message.EndsWith("B", System.StringComparison.Ordinal))
            {
                if (!loadingFirmware)
                    Log("Writing the firmware");
                loadingFirmware = true;
                SendNext();
            }
            else if (loadingFirmware && message.EndsWith("]", System.StringComparison.Ordinal))
            {
                var checksum = System.Text.RegularExpressions.Regex.Match(message, @"\[(.*?)\]").Groups[1].Value;
                Log("Flash checksum " + checksum + ": the update is complete");
                Finish(FirmwareLoadOutcome.Loaded, null);
                // Finish created result on the line above, so the checksum can be added to it.
                result.Checksum = checksum;
            }
            else
            {
                Log("Motor: " + message);
            }
        }

        private void SendNext()
        {
            // After the last line nothing more is sent, and completion then depends on the
            // checksum line or the answer timeout. Lines go out in order, starting with the X line
            // at index 0.
            if (nextRecord >= file.Lines.Count)
                return;
            // Sending the flasher's S7 record starts the flasher. From then on cancellation is
            // ignored and failures report FailedAfterFlash instead of FailedBeforeFlash.
            if (nextRecord == file.FlasherEnd)
            {
                flashTouched = true;
                Log("The flasher has started: the motor's flash is being written. Don't switch the motor off");
            }
            // nextRecord advances before Write runs, so a failed write still counts that line as
            // sent.
            Write(file.Lines[nextRecord++] + "\r\n");
        }

        private void Write(string text)
        {
            try
            {
                port.Write(text);
            }
            catch (System.Exception e)
            {
                // Any exception from the port ends the load through Fail, and RunAsync sees the
                // outcome on its next pass.
                Fail("Contours couldn't write to the motor (" + e.Message + ")");
            }
        }

        private void CheckTimeout()
        {
            long waited = phaseTime.ElapsedMilliseconds;
            if (phase == Phase.AskVersion)
            {
                // For example, with the default 500 ms VersionLineMs, an ID line at 120 ms starts
                // the load once more than 620 ms have passed. Without an ID line, after
                // AskTimeoutMs any non-blank answer still leads to a load, and only silence ends
                // with NoAnswer.
                if (idLineAt >= 0 && waited > idLineAt + VersionLineMs)
                    Load();
                else if (waited > AskTimeoutMs)
                {
                    if (asked.Trim().Length == 0)
                        Finish(FirmwareLoadOutcome.NoAnswer, "the motor didn't answer ?85 in " + (AskTimeoutMs / 1000) + " s");
                    else
                        Load();
                }
            }
            else if (phase == Phase.AskK20)
            {
                // No K20 answer within AskK20Ms is taken as the rescue image.
                if (waited > AskK20Ms)
                    Resume("the rescue image");
            }
            else if (lastAnswer.ElapsedMilliseconds > AnswerTimeoutMs)
            {
                // Each handled line restarts lastAnswer, so this fires only after AnswerTimeoutMs
                // pass without any complete line.
                Fail("no answer from the motor for " + (AnswerTimeoutMs / 1000) + " s");
            }
        }

        private void Cancel()
        {
            // RunAsync calls this only while flashTouched is false. The log text tells apart three
            // cases: nothing sent, a resumed load left waiting, and an unchanged flash.
            Log(phase != Phase.Load ? "Cancelled: nothing was loaded" : (resumed ? "Cancelled before the flasher started: the motor is still waiting for a load" : "Cancelled before the flasher started: the motor's flash wasn't changed"));
            Finish(FirmwareLoadOutcome.Cancelled, "cancelled");
        }

        private void Fail(string reason)
        {
            // Only the first outcome counts, and the outcome records whether the flasher had
            // started.
            if (result != null)
                return;
            Log("Stopped: " + reason + ", after line " + nextRecord + " of " + file.Lines.Count);
            Finish(flashTouched ? FirmwareLoadOutcome.FailedAfterFlash : FirmwareLoadOutcome.FailedBeforeFlash, reason);
        }

        private void Finish(FirmwareLoadOutcome outcome, string reason)
        {
            if (result != null)
                return;
            result = new FirmwareLoadResult { Outcome = outcome, FlashTouched = flashTouched, Resumed = resumed, LoaderStarted = phase == Phase.Load, Reason = reason, LinesSent = nextRecord, LinesTotal = file.Lines.Count };
        }

        private void Log(string text)
        {
            if (log == null)
                return;
            try
            {
                // Exceptions from the log callback are swallowed, so logging cannot break the
                // load.
                log(text);
            }
            catch { }
        }
    }
}
