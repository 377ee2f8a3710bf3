/*
 * Tests which adapter addresses are searched for motors and how the search summary is worded,
 * using addresses built by At.
 */
using System.Net;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class NetworkAdaptersTests {
        /// <summary>
        /// Builds an address on adapter eth that is up, not loopback and preferred unless an
        /// argument says otherwise.
        /// </summary>
        private static NetworkAdapters.Address At(string ip, bool up = true, bool loopback = false, bool preferred = true) {
            return new NetworkAdapters.Address { Adapter = "eth", Ip = IPAddress.Parse(ip), IsUp = up, IsLoopback = loopback, Preferred = preferred };
        }

        [Fact]
        public void OnlyUsableAddressesAreSearched() {
            var kept = NetworkAdapters.Searchable(new[] {
                At("10.0.0.1"), At("10.0.0.2", up: false), At("10.0.0.3", loopback: true), At("10.0.0.4", preferred: false),
                At("127.0.0.2"), At("::1"), new NetworkAdapters.Address { IsUp = true }
            });
            Assert.Equal("10.0.0.1", Assert.Single(kept).Ip.ToString());
        }

        [Fact]
        public void TheSummarySaysWhatEachAdapterFound() {
            // With no adapters the summary still says whether the UDP listener runs.
            Assert.Equal("no adapters up; UDP listener off", NetworkAdapters.Summary(new NetworkAdapters.Address[0], new ConnectionInformation[0], false));
            var found = new[] {
                new ConnectionInformation { MACAddr = "aa", IPAddr = "10.0.0.9", LocalIP = "10.0.0.1", Type = "TCP", MotorSerialNo = "4711" },
                new ConnectionInformation { MACAddr = "bb", IPAddr = "10.0.0.8", LocalIP = "10.0.0.1", Type = "UDP" },
                new ConnectionInformation { MACAddr = "cc", IPAddr = "10.0.0.7", LocalIP = "10.0.0.1", Type = "TCP" }
            };
            // Finds are listed under the adapter whose address matches their LocalIP, and an
            // adapter with no finds says none. A find without a serial gets a hint that depends on
            // its type, UDP or TCP.
            Assert.Equal("eth 10.0.0.1: aa at 10.0.0.9, TCP, motor 4711, bb at 10.0.0.8, UDP, no answer (a UDP motor answers only where "
                + "its Remote IP points), cc at 10.0.0.7, TCP, no answer (already connected?); eth 10.0.0.2: none; UDP listener on",
                NetworkAdapters.Summary(new[] { At("10.0.0.1"), At("10.0.0.2") }, found, true));
        }
    }
}
