using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrireRel.Communication
{
  /// <summary>
  /// The Windows COM ports, and the time-limited search that looks for a
  /// motor behind them.
  /// </summary>
  internal static class ComPorts
  {
    /// <summary>
    /// How long a search of the serial ports may take in all.
    /// </summary>
    internal const int ProbeDeadlineMs = 3000;

    /// <summary>
    /// The device map's name for a Bluetooth serial port: \Device\BthModem0,
    /// BthModem1, and so on.
    /// </summary>
    private const string BluetoothDevicePrefix = "\\Device\\BthModem";

    /// <summary>
    /// The serial ports the Windows device map lists, with Bluetooth devices
    /// marked.
    /// </summary>
    internal static List<Port> Installed()
    {
      // The device map's value names paired with their port names, in the map's order, for
      // FromDeviceMap.
      var map = new List<KeyValuePair<string, string>>();
      try
      {
        using (var key = Registry.LocalMachine.OpenSubKey(
          @"HARDWARE\DEVICEMAP\SERIALCOMM"))
          if (key != null)
            foreach (var name in key.GetValueNames())
              map.Add(new KeyValuePair<string, string>(name,
                key.GetValue(name) as string));
      }
      catch
      {
        // No map means no ports to probe, and a find that says so.
      }

      // An unreadable map leaves this empty, so the list is empty rather than an exception.
      return FromDeviceMap(map);
    }

    /// <summary>
    /// From name=value pairs in the device map's own order. A bad or repeated
    /// name is passed over rather than refused, and a Bluetooth device is
    /// marked rather than hidden.
    /// </summary>
    internal static List<Port> FromDeviceMap(
      IEnumerable<KeyValuePair<string, string>> map)
    {
      var ports = new List<Port>();
      foreach (var entry in map)
      {
        // A value such as "com3 " becomes "COM3"; anything not starting with COM and digits is
        // null and passed over.
        var name = CleanPortName(entry.Value);
        // Names compare ignoring case, so "com3" after "COM3" is a repeat and the first entry's
        // device is the one kept.
        if (name == null
          || ports.Any(p => string.Equals(p.Name, name,
            StringComparison.OrdinalIgnoreCase)))
          continue;

        ports.Add(new Port
        {
          Name = name,
          Device = entry.Key ?? "",
          IsBluetooth = IsBluetooth(entry.Key)
        });
      }
      return ports;
    }

    /// <summary>Is this a Bluetooth radio's virtual COM port?</summary>
    internal static bool IsBluetooth(string device)
    {
      return device != null
        && device.StartsWith(BluetoothDevicePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A COM port name in upper case: COM followed by one to three digits,
    /// with anything after them dropped. Null when the value does not start
    /// with such a name.
    /// </summary>
    internal static string CleanPortName(string value)
    {
      if (value == null)
        return null;

      var match = PortName.Match(value);
      // Group 1 is the name alone, so "COM12 extra" gives "COM12"; a fourth digit is dropped,
      // "COM1234" giving "COM123".
      return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }

    private static readonly Regex PortName = new Regex(
      "^\\s*(COM[0-9]{1,3})", RegexOptions.IgnoreCase);

    internal sealed class Port
    {
      public string Name;
      public string Device;
      public bool IsBluetooth;
    }

    internal enum Outcome
    {
      /// <summary>The probe came back with an answer.</summary>
      Answered,
      /// <summary>The port could not be opened.</summary>
      Unavailable,
      /// <summary>The probe did not finish within the deadline.</summary>
      TimedOut,
      /// <summary>Skipped, because an earlier search on this port has not come back.</summary>
      StillBusy
    }

    internal struct Result
    {
      public Outcome Outcome;
      // null when nothing answered
      public string Serial;
    }

    /// <summary>
    /// Runs the probe on every port at once, and no longer than the given
    /// time in all. One port that times out must not stall a port that would
    /// have answered straight away, and the user's wait is bounded by the
    /// deadline rather than by the number of silent ports.
    /// </summary>
    internal static Dictionary<string, Result> ProbeAll(IEnumerable<string> ports,
      Func<string, string> probe, int deadlineMs,
      HashSet<string> busy)
    {
      var results = new Dictionary<string, Result>(StringComparer.OrdinalIgnoreCase);
      var running = new Dictionary<string, Task<string>>(StringComparer.OrdinalIgnoreCase);

      foreach (var port in ports)
      {
        // The check and the add share one lock, so two searches can never both start a probe on
        // the same port.
        lock (busy)
        {
          if (busy.Contains(port))
          {
            // A probe from an earlier search is still running on this port.
            results[port] = new Result { Outcome = Outcome.StillBusy, Serial = null };
            continue;
          }
          busy.Add(port);
        }

        // LongRunning, because a probe can sit out its whole deadline and
        // should not hold a thread pool worker meanwhile.
        running[port] = Task.Factory.StartNew(() =>
        {
          try
          {
            return probe(port);
          }
          catch
          {
            // A probe that throws counts as a port that could not be opened.
            return null;
          }
          finally
          {
            // Runs however the probe ends, so a port is freed for the next search even after a
            // timeout, once its probe returns.
            lock (busy) busy.Remove(port);
          }
        }, CancellationToken.None, TaskCreationOptions.LongRunning,
          TaskScheduler.Default);
      }

      // WaitAll with no tasks is skipped; its exceptions are never thrown here because every probe
      // catches its own.
      if (running.Count > 0)
        try
        {
          // Returns after deadlineMs even with probes still running; those stay in busy until they
          // end.
          Task.WaitAll(running.Values.ToArray(), deadlineMs);
        }
        catch
        {
        }

      foreach (var entry in running)
      {
        // Anything not finished by now, still running or otherwise, is reported as timed out.
        if (entry.Value.Status != TaskStatus.RanToCompletion)
        {
          results[entry.Key] = new Result { Outcome = Outcome.TimedOut, Serial = null };
        }
        else if (entry.Value.Result == null)
        {
          results[entry.Key] = new Result { Outcome = Outcome.Unavailable, Serial = null };
        }
        else
        {
          results[entry.Key] = new Result { Outcome = Outcome.Answered,
            Serial = entry.Value.Result };
        }
      }
      return results;
    }

    /// <summary>
    /// Whether a port's answer is a different motor from the one found
    /// earlier. Two ports answering with the same serial are one motor found
    /// twice.
    /// </summary>
    internal static bool ReplacesEarlierFind(string earlierSerial, Result result)
    {
      if (result.Outcome != Outcome.Answered)
        return false;
      // Null and empty compare equal, so a first answer against no earlier find counts as a new
      // motor only when its serial is not empty.
      return !string.Equals(earlierSerial ?? "", result.Serial ?? "",
        StringComparison.Ordinal);
    }

    /// <summary>
    /// What the user reads about each installed port after a search.
    /// </summary>
    internal static string Summary(IEnumerable<Port> installed,
      IDictionary<string, Result> results)
    {
      var parts = new List<string>();
      foreach (var port in installed)
      {
        string verdict;
        // Bluetooth is reported first, whatever the results hold for that port.
        if (port.IsBluetooth) verdict = "skipped, Bluetooth";
        else if (!results.TryGetValue(port.Name, out var result)) verdict = "not probed";
        else if (result.Outcome == Outcome.TimedOut)
          verdict = "no answer within "
            + (ProbeDeadlineMs / 1000.0).ToString("0.#",
              System.Globalization.CultureInfo.InvariantCulture) + " s";
        else if (result.Outcome == Outcome.StillBusy)
          verdict = "skipped, still busy from an earlier search";
        else if (result.Outcome == Outcome.Unavailable)
          verdict = "couldn't be opened (in use?)";
        else
          verdict = string.IsNullOrEmpty(result.Serial)
            ? "no motor" : "motor " + result.Serial;

        parts.Add(port.Name + " (" + port.Device + "): " + verdict);
      }

      // An empty installed list gives "no COM ports" rather than an empty line.
      return parts.Count == 0 ? "no COM ports" : string.Join("; ", parts);
    }
  }
}
