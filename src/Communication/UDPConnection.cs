using System.Net;
using System.Net.Sockets;

namespace PrireRel.Communication {
    // The UDP sockets the library talks to motors through.
    internal static class UDPConnection {
        // SIO_UDP_CONNRESET: with it off, an ICMP port unreachable does not fail the next receive
        internal const int UdpConnectionReset = unchecked((int)0x9800000C);

        // an IPv4 UDP socket bound to localIP on a free port and held on its adapter; left unbound
        // when localIP is not an address, for the caller to bind
        internal static Socket NewUdpSocket(string localIP) {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPAddress local;
            if (IPAddress.TryParse(localIP, out local)) {
                socket.Bind(new IPEndPoint(local, 0));
                NetworkAdapters.PinToAdapter(socket, local);
            }
            return socket;
        }
    }
}
