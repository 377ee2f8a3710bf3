using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PrireRel.Communication
{
  /// <summary>
  /// The computer's network adapters, for searching for motors over the
  /// network and reporting what a search found on each.
  /// </summary>
  internal static class NetworkAdapters
  {
    // Winsock's IPPROTO_IP / IP_UNICAST_IF: binds the next socket to one
    // adapter, named by its interface index in network byte order.
    private const SocketOptionName UnicastInterface =
      (SocketOptionName)31;

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll",
      EntryPoint = "GetBestInterface")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    /// <summary>
    /// The adapters and IPV4 addresses on this computer right now.
    /// </summary>
    internal static List<Address> Installed()
    {
      var addresses = new List<Address>();
      NetworkInterface[] interfaces;
      try
      {
        interfaces = NetworkInterface.GetAllNetworkInterfaces();
      }
      catch
      {
        // No interfaces readable means an empty list, never an exception.
        return addresses;
      }

      foreach (var adapter in interfaces)
      {
        try
        {
          var properties = adapter.GetIPProperties();
          // Stays -1 when the adapter has no IPv4 properties.
          var index = -1;
          try
          {
            var v4 = properties.GetIPv4Properties();
            if (v4 != null)
              index = v4.Index;
          }
          catch
          {
          }

          foreach (var address in properties.UnicastAddresses)
          {
            if (address.Address.AddressFamily != AddressFamily.InterNetwork)
              continue;

            addresses.Add(new Address
            {
              Adapter = adapter.Name,
              Index = index,
              IsUp = adapter.OperationalStatus == OperationalStatus.Up,
              IsLoopback = adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback,
              Ip = address.Address,
              Preferred = IsPreferred(address)
            });
          }
        }
        catch
        {
        }
      }
      return addresses;
    }

    /// <summary>
    /// An address still in duplicate address detection is not yet usable.
    /// Where the state cannot be read, the address counts as usable.
    /// </summary>
    private static bool IsPreferred(UnicastIPAddressInformation unicast)
    {
      try
      {
        return unicast.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred;
      }
      catch
      {
        return true;
      }
    }

    /// <summary>
    /// The addresses a search can go out of: up, not loopback, preferred,
    /// and IPv4.
    /// </summary>
    internal static List<Address> Searchable(IEnumerable<Address> addresses)
    {
      return addresses.Where(a =>
        a.IsUp && !a.IsLoopback && a.Preferred && a.Ip != null
        && a.Ip.AddressFamily == AddressFamily.InterNetwork
        && !IPAddress.IsLoopback(a.Ip)).ToList();
    }

    /// <summary>
    /// The interface index of the adapter a local address belongs to, or -1.
    /// </summary>
    internal static int IndexOf(IPAddress local)
    {
      if (local == null) return -1;
      // Reads every adapter afresh on each call.
      var found = Installed().FirstOrDefault(a => local.Equals(a.Ip));
      return found != null ? found.Index : -1;
    }

    /// <summary>The interface index the system would send to this address through, or -1.</summary>
    internal static int BestInterface(IPAddress remote)
    {
      try
      {
        uint index;
        // The address bytes are read in machine order to give the in-memory form of the
        // network-order address the call takes.
        return GetBestInterface(BitConverter.ToUInt32(remote.GetAddressBytes(), 0),
          out index) == 0 ? (int)index : -1;
      }
      catch
      {
        return -1;
      }
    }

    /// <summary>
    /// Holds a socket's outgoing traffic on the adapter a local address
    /// belongs to, where that adapter is known.
    /// </summary>
    internal static void PinToAdapter(Socket socket, IPAddress local)
    {
      var index = IndexOf(local);
      // An unknown index of -1, or 0, leaves the socket as it was.
      if (index <= 0) return;

      try
      {
        // The index must go in network byte order for this option.
        socket.SetSocketOption(SocketOptionLevel.IP, UnicastInterface,
          IPAddress.HostToNetworkOrder(index));
      }
      catch
      {
        // A socket that cannot be pinned is left as it was.
      }
    }

    /// <summary>
    /// What a search found on each adapter, for the user to read.
    /// </summary>
    internal static string Summary(IEnumerable<Address> searched,
      IEnumerable<ConnectionInformation> probed, bool udpListening)
    {
      var motors = probed.ToList();
      var parts = new List<string>();
      foreach (var address in searched)
      {
        var local = address.Ip.ToString();
        // Motors match an adapter by the text of the local address they were found through.
        var found = motors.Where(m => m.LocalIP == local)
          .Select(Describe).ToList();
        parts.Add(address.Adapter + " " + local + ": "
          + (found.Count == 0 ? "none" : string.Join(", ", found)));
      }

      // The listener state is appended even when no adapter was searched.
      return (parts.Count == 0 ? "no adapters up" : string.Join("; ", parts))
        + "; UDP listener " + (udpListening ? "on" : "off");
    }

    /// <summary>One motor, for the findings line.</summary>
    private static string Describe(ConnectionInformation motor)
    {
      string what;
      if (!string.IsNullOrEmpty(motor.MotorSerialNo))
        what = "motor " + motor.MotorSerialNo;
      else if (motor.Type == "UDP")
        what = "no answer (a UDP motor answers only where its Remote IP points)";
      else
        what = "no answer (already connected?)";
      return motor.MACAddr + " at " + motor.IPAddr + ", " + motor.Type + ", " + what;
    }

    internal sealed class Address
    {
      public string Adapter;
      public bool IsUp;
      public bool IsLoopback;
      public IPAddress Ip;
      public int Index = -1;
      // An address still being checked for duplicates is left out while it is.
      public bool Preferred = true;
    }
  }
}
