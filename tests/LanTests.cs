/*
 * Runs the library against a gateway reached over the LAN: TCP connection, the shared UDP
 * configuration link, HTTP configuration reads and writes, mobile settings, router control, and
 * repeated connect and disconnect rounds. The constructor starts the gateway for every test.
 * Effects on the gateway are checked through the lines it writes to GatewayLog, which Count
 * tallies per event name. Group 20 and router 201 are the gateway's group and router throughout.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using PrilaDex;
using PrilaDex.Devices;
using Xunit;

namespace PrilaDex.Tests
{
    /// <summary>
    /// A gateway on the LAN: the stand-in runs in its own network namespace, the tests in the
    /// library's (see test.sh).
    /// </summary>
    public class LanTests : StubTest
    {
        /// <summary>
        /// The MAC in the dash-separated decimal form that GetInfoGatewayLAN and FindMacGateways
        /// report.
        /// </summary>
        const string Mac = "170-187-204-13-238-255";

        public LanTests()
        {
            // Every test starts with the gateway already running.
            LanGateway();
        }

        void ConnectLan()
        {
            // Connecting can return before the gateway has seen the client, so the gateway's join
            // line is awaited next.
            Assert.True(NorriTecAPI.ConnectGatewayLAN(GatewayIp, GatewayPort));
            Assert.True(Until(() => GatewayLog.Contains("join {\"DeviceType\":\"pc\"}")));
            // The UDP configuration reply gives the link its group id.
            Assert.True(Until(() => NorriTecAPI.GetConnectedControllerList().Any(c => c.GroupId == 20)));
        }

        /// <summary>The number of lines the gateway stand-in wrote for one event.</summary>
        int Count(string evt)
        {
            // A line matches when it is the event name alone or the name followed by a space and
            // its payload, so a longer event name that merely starts with evt is not counted.
            return GatewayLog.Count(l => l == evt || l.StartsWith(evt + " "));
        }

        [Fact]
        public void EachRoundOfTheLinkDeliversItsMobileSettingsAndFramesOnce()
        {
            const int rounds = 6;
            // Each control goes out this many times, so the expected number of rf-down lines is
            // this value times the number of controls.
            int sends = NorriTecAPI.GetSendNumber();
            // Interval 0 keeps the rf-down lines down to the control frames alone, which the exact
            // total at the end requires.
            NorriTecAPI.SetScanInterval(0);
            NorriTecAPI.SetInfoMobile("mobile-r", "pw-r", true, true, true, true, true, true, true);
            // Deleting first lets the add succeed even when router 201 is already listed, since
            // adding a listed router is refused.
            NorriTecAPI.DeleteRouterList(201);
            Assert.True(NorriTecAPI.AddRouterListManually(201, 20));
            for (int round = 1; round <= rounds; round++)
            {
                // Each round reconnects the same gateway, so every count below must rise by
                // exactly one round's worth.
                Assert.True(NorriTecAPI.ConnectGatewayLAN(GatewayIp, GatewayPort));
                // The join shows that the link is up. The settings go out with it, and the control
                // follows while the link is new, which is when a transport upgrade would hold both back.
                Assert.True(Until(() => Count("join") >= round));
                // Reading the info checks that each new link got group 20 from the configuration
                // reply.
                Assert.Equal(20, NorriTecAPI.GetInfoGatewayLAN(GatewayIp).Result.GroupId);
                Assert.True(NorriTecAPI.ControlRoutersLED(new ushort[] { 201 }, LEDState.ON, LEDState.OFF, LEDState.ON, LEDState.OFF, LEDState.ON));
                Assert.True(Until(() => Count("set-mobile") >= round, 2000), "round " + round + ": the settings did not come");
                // Not asserted here; the exact totals are checked once after all rounds.
                Until(() => Count("rf-down") >= sends * round, 10000);
                NorriTecAPI.DisconnectGatewayLAN(GatewayIp);
                // Waiting for the gateway's disconnect line means the next round's join belongs to
                // a fresh link.
                Until(() => Count("disconnect") >= round);
            }
            // The pause gives late or duplicated lines time to appear, so the exact equality below
            // catches anything delivered twice.
            Thread.Sleep(1000);
            // With a send number of 4, for example, the expected tuple is (6, 6, 24, 6).
            Assert.Equal((rounds, rounds, sends * rounds, rounds), (Count("join"), Count("set-mobile"), Count("rf-down"), Count("disconnect")));
        }

        [Fact]
        public void FindMacGatewaysFindsTheGateway()
        {
            // FindMacGateways yields a map from MAC to IP address, and the gateway's MAC must map
            // to its address.
            Assert.Equal(GatewayIp, NorriTecAPI.FindMacGateways().Result[Mac]);
        }

        [Fact]
        public void LanGatewayConnectsReportsItsInfoAndControlsItsRouters()
        {
            WaitOutControlWindow();
            ConnectLan();
            NorriTecAPI.DeleteRouterList(201);
            Assert.True(NorriTecAPI.AddRouterListManually(201, 20));
            // The GROUP scan polls the listed routers of each connected group, which here is group
            // 20 with router 201.
            Assert.True(NorriTecAPI.SetScanMethod(ScanMethod.GROUP));
            Assert.True(NorriTecAPI.GetConnectStatusGatewayLAN(GatewayIp));
            GatewayInfo info = NorriTecAPI.GetInfoGatewayLAN(GatewayIp).Result;
            Assert.Equal(("Gateway-1", (ushort)20, GatewayIp, Mac), (info.Name, info.GroupId, info.IpAddress, info.MacAddress));
            // The configure reply leaves router 201 on the gateway's scan list, so the scan polls it.
            int sent = Count("rf-down");
            Assert.True(NorriTecAPI.SetScanInterval(1));
            Assert.True(Until(() => Count("rf-down") > sent));
            // Exactly one controller is connected, the gateway, under its address and name.
            ControllerInfo controller = Assert.Single(NorriTecAPI.GetConnectedControllerList());
            Assert.Equal((GatewayIp, "Gateway-1"), (controller.Address, controller.Name));

            ControlRouterOfGroup20();

            NorriTecAPI.DisconnectGatewayLAN(GatewayIp);
            Assert.False(NorriTecAPI.GetConnectStatusGatewayLAN(GatewayIp));
            // With no controller left the list is null rather than empty.
            Assert.Null(NorriTecAPI.GetConnectedControllerList());
        }

        [Fact]
        public void GetInfoGatewayLANOfAnAddressWithNoGatewayIsEmpty()
        {
            // PcIp is the tests' own address, where no gateway answers; the query still completes
            // and returns info with an empty IpAddress.
            Assert.Equal("", NorriTecAPI.GetInfoGatewayLAN(PcIp).Result.IpAddress);
        }

        [Fact]
        public void GatewayConfigRoundTripsOverHttp()
        {
            // The configuration is read over HTTP on the gateway's port, with no link opened by
            // the library.
            Gateway gateway = NorriTecComm.GetGatewayConfig(GatewayIp, GatewayPort);
            Assert.Equal((Mac, "Gateway-1", (ushort)20, 3000), (gateway.MacAddress, gateway.Name, gateway.GroupId, gateway.TCPPort));
            gateway.Name = "GW-Renamed";
            gateway.GroupId = 21;
            // SetGatewayConfig returns the configuration the gateway reports after the write.
            Gateway set = NorriTecComm.SetGatewayConfig(GatewayIp, GatewayPort, gateway);
            Assert.Equal(("GW-Renamed", (ushort)21), (set.Name, set.GroupId));
            Gateway again = NorriTecComm.GetGatewayConfig(GatewayIp, GatewayPort);
            // The address is untouched by the rename, and the MAC and the new name and group read
            // back unchanged.
            Assert.Equal((Mac, "GW-Renamed", (ushort)21, GatewayIp), (again.MacAddress, again.Name, again.GroupId, again.IPAddress));
            // A reply without the optional master IP leaves MasterIp null.
            gateway.MasterIp = null;
            Assert.Equal("GW-Renamed", NorriTecComm.SetGatewayConfig(GatewayIp, GatewayPort, gateway).Name);
        }

        [Fact]
        public void SetGatewayMasterReachesTheGateway()
        {
            // Replies from this link go into the queue passed here; the link opens asynchronously,
            // hence the wait for IsOpen.
            NorriTecComm comm = Comm(ConnType.GATEWAY_LAN, GatewayIp, GatewayPort, new ConcurrentQueue<RFMessage>());
            Assert.True(Until(comm.IsOpen));
            comm.SetGatewayMaster(PcIp);
            // The master address is confirmed by polling the HTTP configuration until it shows
            // PcIp.
            Assert.True(Until(() => NorriTecComm.GetGatewayConfig(GatewayIp, GatewayPort).MasterIp == PcIp));
        }

        [Fact]
        public void UdpLinkConnectsDisconnectsAndConnectsAgain()
        {
            // A null receive delegate: the instance only sends and checks the link.
            var comm = new NorriTecComm(null);
            Assert.True(comm.Connect(ConnType.GATEWAY_UDP, null, 0));
            // The instance's Disconnect and, below, the static DisconnectUDP both close the link
            // this instance reports.
            comm.Disconnect();
            Assert.False(comm.IsOpen());
            Assert.True(comm.Connect(ConnType.GATEWAY_UDP, null, 0));
            NorriTecComm.DisconnectUDP();
            Assert.False(comm.IsOpen());
            // Disconnect on a link that DisconnectUDP already closed must not throw.
            comm.Disconnect();
            // Left connected: the link is shared with NorriTecAPI.
            Assert.True(comm.Connect(ConnType.GATEWAY_UDP, null, 0));
            Assert.True(comm.IsOpen());
        }

        [Fact]
        public void GatewayConfigurationIsSetOverUdp()
        {
            // No receive delegate of its own: the UDP link is shared with NorriTecAPI.
            var comm = new NorriTecComm(null);
            Assert.True(comm.Connect(ConnType.GATEWAY_UDP, null, 0));
            // Turns the dotted address into its four bytes, the form the UDP configuration takes.
            byte[] ip = GatewayIp.Split('.').Select(byte.Parse).ToArray();
            byte[] mask = { 255, 255, 255, 0 };
            byte[] mac = { 0xAA, 0xBB, 0xCC, 0x0D, 0xEE, 0xFF };
            Assert.True(comm.GWUDPSetConfigure(new Gateway
            {
                Name = "GW-Udp", GroupId = 22, IPAddressByte = ip, SubnetMaskByte = mask, GatewayIpByte = new byte[4],
                MacAddressByte = mac, TCPPort = GatewayPort, MasterIpAddressByte = new byte[12], CompanyId = "Udp"
            }));
            // The write goes out over UDP, so the HTTP configuration is polled until the new name
            // shows.
            Assert.True(Until(() => NorriTecComm.GetGatewayConfig(GatewayIp, GatewayPort).Name == "GW-Udp"));
            Assert.True(comm.GWUDPSetConfigure("GW-Udp2", 23, ip, mask, new byte[4], mac, GatewayPort, new byte[12], 0, 0, 1));
            Assert.True(Until(() => NorriTecComm.GetGatewayConfig(GatewayIp, GatewayPort).GroupId == 23));
            // The second write applied its name as well as group 23.
            Assert.Equal("GW-Udp2", NorriTecComm.GetGatewayConfig(GatewayIp, GatewayPort).Name);
        }

        [Fact]
        public void MobileSettingsReachConnectedAndLaterConnectedGateways()
        {
            // Argument order matches MobileInfo: id, password, then the enable, red, orange,
            // green, blue, white and sound flags.
            NorriTecAPI.SetInfoMobile("mobile-1", "pw-1", true, true, false, true, false, false, true);
            MobileInfo info = NorriTecAPI.GetInfoMobile();
            Assert.Equal(("mobile-1", "pw-1", true, true, false, true, false, false, true),
                         (info.MobileId, info.MobilePassword, info.MobileAlarmEnable, info.MobileAlarmRed, info.MobileAlarmOrange,
                          info.MobileAlarmGreen, info.MobileAlarmBlue, info.MobileAlarmWhite, info.MobileAlarmSound));
            // The settings were stored before any gateway was connected, so they must go out when
            // the link comes up.
            ConnectLan();
            // The gateway receives them as JSON with every flag as the string True or False.
            Assert.True(Until(() => GatewayLog.Contains("set-mobile {\"MobileID\":\"mobile-1\",\"Password\":\"pw-1\",\"Alarm\":\"True\",\"Red\":\"True\"," +
                                                        "\"Orange\":\"False\",\"Green\":\"True\",\"Blue\":\"False\",\"White\":\"False\",\"SoundNumber\":\"True\"}")));

            // Flags left unset in the object default to false, so Alarm goes out False; the quote
            // and backslash in the password test escaping.
            NorriTecAPI.SetInfoMobile(new MobileInfo { MobileId = "mobile-2", MobilePassword = "pw\"2\\", MobileAlarmBlue = true });
            info = NorriTecAPI.GetInfoMobile();
            Assert.Equal(("mobile-2", true, false), (info.MobileId, info.MobileAlarmBlue, info.MobileAlarmEnable));
            // Settings changed while a gateway is connected reach it, with the quote and backslash
            // escaped as \" and \\ in the JSON.
            Assert.True(Until(() => GatewayLog.Contains("set-mobile {\"MobileID\":\"mobile-2\",\"Password\":\"pw\\\"2\\\\\",\"Alarm\":\"False\",\"Red\":\"False\"," +
                                                        "\"Orange\":\"False\",\"Green\":\"False\",\"Blue\":\"True\",\"White\":\"False\",\"SoundNumber\":\"False\"}")));
        }
    }
}
