using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

namespace PrireRel.Communication
{
  /// <summary>
  /// Sends text to a device one line at a time on a background thread, with
  /// a gap after each line, and a line never split. Pacing is between the
  /// lines of one writer.
  /// </summary>
  internal sealed class PacedWriter
  {
    private readonly object gate = new object();
    private readonly Stopwatch clock = Stopwatch.StartNew();

    private readonly Action<string> send;
    private readonly Action<string, int> progress;
    private readonly Func<string> threadName;

    private readonly Queue<Job> waiting = new Queue<Job>();
    private Job current;
    private Thread thread;
    private double lastSentMs = double.MinValue;
    private int lastDelayMs;

    /// <param name="send">Writes one line to the device.</param>
    /// <param name="progress">The line as sent, and the percentage of its text sent so far.</param>
    /// <param name="threadName">The name for the sending thread.</param>
    internal PacedWriter(Action<string> send, Action<string, int> progress,
      Func<string> threadName)
    {
      this.send = send;
      this.progress = progress;
      this.threadName = threadName;
    }

    /// <summary>Whether anything is still going out.</summary>
    internal bool Busy
    {
      get { lock (gate) return thread != null; }
    }

    /// <summary>
    /// Queues text whose lines each get the given gap: after one the next
    /// comes no sooner than the given milliseconds, a zero going back to back.
    /// </summary>
    internal void Enqueue(string text, int delayMs)
    {
      if (string.IsNullOrEmpty(text))
        return;

      lock (gate)
      {
        waiting.Enqueue(new Job
        {
          Text = text,
          // A negative gap counts as none.
          DelayMs = Math.Max(0, delayMs)
        });

        if (thread != null)
          return;

        // A thread is started only when none runs; Run clears it under the same lock, so a queued
        // job is never left without a thread.
        thread = new Thread(Run) { IsBackground = true, Name = threadName() };
        thread.Start();
      }
    }

    /// <summary>
    /// Drops everything still waiting and the unsent rest of the current
    /// text, so a command that had to be stopped still ends on a whole line.
    /// <paramref name="finalText"/> is sent in place of that rest.
    /// </summary>
    internal void Cancel(string finalText)
    {
      lock (gate)
      {
        waiting.Clear();
        // Only the unsent part is replaced: current.Sent characters have already gone out and stay
        // counted.
        if (current != null)
          current.Text = current.Text.Substring(0, current.Sent)
            + (finalText ?? string.Empty);
      }
    }

    /// <summary>Drops everything not yet sent, for a link lost outright.</summary>
    internal void Clear()
    {
      lock (gate)
      {
        waiting.Clear();
        current = null;
      }
    }

    private void Run()
    {
      // A gap of 2 ms asked for from the default 15.6 ms timer is 16 ms, and
      // that rounding was the whole of the jitter. Sleep cannot land exactly
      // even at 1 ms, so the spin finishes each wait.
      bool raised = false;
      try
      {
        raised = timeBeginPeriod(1) == 0;
      }
      catch
      {
      }

      try
      {
        while (true)
        {
          Job job;
          lock (gate)
          {
            if (current == null)
            {
              if (waiting.Count == 0)
              {
                thread = null;
                return;
              }
              // A job stays current until its last line goes, so Cancel can still reach its unsent
              // text.
              current = waiting.Dequeue();
            }
            job = current;
          }

          // Waits outside the lock, so Enqueue, Cancel and Clear never block on the gap.
          WaitUntil(lastSentMs + lastDelayMs);

          string sending;
          int percent;
          lock (gate)
          {
            // Clear or a finished job may have replaced current during the wait; the loop starts
            // over without sending.
            if (!ReferenceEquals(current, job))
              continue;
            if (job.Sent >= job.Text.Length)
            {
              current = null;
              continue;
            }

            var eol = job.Text.IndexOf('\r', job.Sent);
            // A line runs through its carriage return; text with no carriage return left goes as
            // one line.
            var end = eol >= 0 ? eol + 1 : job.Text.Length;
            sending = job.Text.Substring(job.Sent, end - job.Sent);
            job.Sent = end;

            var finished = job.Sent >= job.Text.Length;
            // The share of the job's text sent after this line, e.g. 5 of 20 characters gives 25.
            percent = finished
              ? 100
              : (int)Math.Round(100.0 * job.Sent / job.Text.Length);
            if (finished)
              current = null;
          }

          try
          {
            send(sending);
          }
          catch
          {
            // A line that failed to go out is not retried.
          }

          // Stamped after the send, so the gap runs from the end of one line to the next.
          lastSentMs = clock.Elapsed.TotalMilliseconds;
          lastDelayMs = job.DelayMs;

          try
          {
            progress(sending, percent);
          }
          catch
          {
          }
        }
      }
      finally
      {
        // The period is ended only if this thread raised it, keeping begin and end calls paired.
        if (raised)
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

    private void WaitUntil(double ms)
    {
      while (true)
      {
        var remaining = ms - clock.Elapsed.TotalMilliseconds;
        if (remaining <= 0)
          return;
        // A safety margin of about a millisecond for Sleep's overshoot, and
        // the spin after it lands where the period was asked for.
        Thread.Sleep(remaining > 2 ? (int)(remaining - 1) : 0);
      }
    }

    private sealed class Job
    {
      internal string Text;
      internal int DelayMs;
      internal int Sent;
    }

    // winmm's system clock resolution, so that a gap between lines is
    // one millisecond rather than Sleep's 15.6 ms rounding.
    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint ms);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint ms);
  }
}
