/*
 * Holds the details of one connection as a mutable struct: its type, addresses, serial port, motor
 * serial number, local IP and availability. Assigning it copies it, so changing a copy leaves the
 * original unchanged.
 */
using System;
using System.Net.Sockets;

namespace PrireRel.Communication {
    public struct ConnectionInformation {
        public string Type { get; set; }
        public string IPAddr { get; set; }
        public string MACAddr { get; set; }
        public string COMPortNo { get; set; }
        public bool Available { get; set; }
        public string MotorSerialNo { get; set; }
        public string LocalIP { get; set; }
    }
}
