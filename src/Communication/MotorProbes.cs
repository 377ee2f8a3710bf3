using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace PrireRel.Communication
{
  /// <summary>
  /// The queries that probe a motor on the network, and what counts as its
  /// answer.
  /// </summary>
  internal static class MotorProbes
  {
    /// <summary>
    /// The UDP port a motor is queried on and answers from.
    /// </summary>
    internal const int QueryPort = 30718;

    /// <summary>
    /// The type byte of a motor's configuration reply.
    /// </summary>
    internal const byte ConfigurationReply = 247;

    /// <summary>
    /// Whether a datagram from the motor's QueryPort is its configuration
    /// reply. Type, length and port are the whole test.
    /// </summary>
    internal static bool IsDiscoveryReply(byte[] data, int length, IPEndPoint from)
    {
      // Checks length before reading data[3], so a short datagram never indexes past its data.
      return from != null
        && from.Port == QueryPort
        && length >= 30
        && data[3] == ConfigurationReply;
    }

    /// <summary>
    /// Whether a datagram is a reply of at least 33 bytes that is neither a
    /// configuration reply nor an info answer.
    /// </summary>
    internal static bool IsTransportReply(byte[] data, int length)
    {
      // At least 33 bytes, so byte 32 read by QueryIsUdp is inside the reply.
      return length >= 33 && data[3] != ConfigurationReply && data[3] != InfoFrames.AnswerId;
    }

    /// <summary>
    /// Asks the motor at a known address whether it is a UDP unit, and waits
    /// the given time for its answer. Null when no answer came.
    /// </summary>
    internal static bool? QueryIsUdp(Socket socket, IPAddress motor, int timeoutMs)
    {
      // A four-byte query whose type byte is 248.
      var packet = new byte[] { 0, 0, 0, 248 };
      socket.SendTo(packet, packet.Length, SocketFlags.None,
        new IPEndPoint(motor, QueryPort));

      var buffer = new byte[2048];
      var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
      // Polls Available every 10 ms instead of blocking, so the wait ends at the deadline even
      // with no traffic.
      while (DateTime.UtcNow < deadline)
      {
        if (socket.Available == 0)
        {
          System.Threading.Thread.Sleep(10);
          continue;
        }

        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        int length;
        try
        {
          length = socket.ReceiveFrom(buffer, ref remote);
        }
        catch (SocketException ex)
        {
          // ICMP port unreachable surfaces this way; keep listening.
          if (ex.SocketErrorCode == SocketError.ConnectionReset) continue;
          return null;
        }

        // Datagrams from any other address are passed over, not treated as an answer.
        if (!motor.Equals(((IPEndPoint)remote).Address)) continue;
        if (!IsTransportReply(buffer, length)) continue;

        // Byte 32 of the reply tells whether the motor is a UDP unit.
        return buffer[32] == 0xCC;
      }

      // Null means no matching reply before the deadline, distinct from a false answer.
      return null;
    }

    /// <summary>
    /// The motor serial number a reply from the queried motor carries, or
    /// null.
    /// </summary>
    internal static string SerialFromReply(byte[] data, IPEndPoint from, IPAddress motor)
    {
      if (data == null || from == null || motor == null
        || !motor.Equals(from.Address))
        return null;

      // Null bytes are removed first so a padded reply still matches as one string.
      var match = SerialReply.Match(
        Encoding.ASCII.GetString(data).Replace("\0", ""));
      // One to nine digits between "K1014.1=" and a carriage return; the first such match wins.
      return match.Success ? match.Groups["serial"].Value : null;
    }

    internal static readonly Regex SerialReply = new Regex(
      "K1014\\.1=(?<serial>[0-9]{1,9})\\r");

    /// <summary>
    /// One find per MAC address. Where a motor was found through several
    /// adapters, the find whose local address is on the adapter the system
    /// would route to the motor through is kept; <paramref name="indexOfLocal"/>
    /// names a local address's interface index.
    /// </summary>
    internal static List<ConnectionInformation> OnePerMotor(
      IList<ConnectionInformation> finds, Func<string, int> indexOfLocal,
      Func<string, int> bestIndexFor)
    {
      var result = new List<ConnectionInformation>();
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      for (var i = 0; i < finds.Count; i++)
      {
        var mac = finds[i].MACAddr ?? "";
        // A missing MAC counts as the empty string, so all finds without one collapse into a
        // single find.
        if (!seen.Add(mac)) continue;

        var copies = new List<ConnectionInformation>();
        // Starts at i, because earlier finds with this MAC would already have been seen.
        for (var j = i; j < finds.Count; j++)
          if (string.Equals(finds[j].MACAddr ?? "", mac, StringComparison.OrdinalIgnoreCase))
            copies.Add(finds[j]);

        // The first find stays chosen when no copy's local address is on the best route.
        var chosen = copies[0];
        if (copies.Count > 1)
        {
          // The route the operating system itself picks for this motor is
          // the adapter to hold the connection over.
          var preferred = bestIndexFor(copies[0].IPAddr);
          if (preferred >= 0)
            foreach (var copy in copies)
              if (indexOfLocal(copy.LocalIP) == preferred)
              {
                chosen = copy;
                break;
              }
        }

        result.Add(chosen);
      }

      return result;
    }
  }
}
