/*
 * Drives NorriTecAPI over serial links to a USB dongle in group 10 and a serial gateway in group
 * 20, each created by Serial with an optional configuration such as a router name. The tests cover
 * connecting and disconnecting with the controller list, router search and manual list editing,
 * lamp and sound control with their status events, periodic scanning, and TTL and send number
 * persisting in routers.db. Control tests go through ConnectDongleToControl, which lists the
 * target router afresh and calls ControlSent before any control is sent.
 */
using System.Linq;
using System.Threading;
using LiteDB;
using PrilaDex;
using Xunit;

namespace PrilaDex.Tests
{
    /// <summary>NorriTecAPI through a USB dongle or a gateway on a serial port.</summary>
    public class SerialApiTests : StubTest
    {
        /// <summary>
        /// The config string goes to Serial; a group id of 10 in the info shows the dongle's
        /// configuration reply arrived.
        /// </summary>
        string ConnectDongle(string config = "")
        {
            string port = Serial("dongle", config);
            Assert.True(NorriTecAPI.ConnectUSBDongle(port));
            Assert.Equal(10, NorriTecAPI.GetInfoUSBDongle(port).Result.GroupId);
            return port;
        }

        /// <summary>Connects the dongle, lists the router in group 10 afresh and opens a control window.</summary>
        void ConnectDongleToControl(ushort nodeId)
        {
            ConnectDongle();
            // Delete before add, because adding an already listed router is refused.
            NorriTecAPI.DeleteRouterList(nodeId);
            NorriTecAPI.AddRouterListManually(nodeId, 10);
            ControlSent();
        }

        [Fact]
        public void DongleConnectsReportsItsInfoAndDisconnects()
        {
            string port = ConnectDongle();
            Assert.True(NorriTecAPI.GetConnectStatusUSBDongle(port));
            USBDongleInfo info = NorriTecAPI.GetInfoUSBDongle(port).Result;
            // The info reports the port path as PortName.
            Assert.Equal(("Dongle-1", port, 4660, 11, -4), (info.Name, info.PortName, info.PandId, info.Channel, info.TxPower));
            ControllerInfo controller = Assert.Single(NorriTecAPI.GetConnectedControllerList());
            Assert.Equal((port, "Dongle-1", (ushort)10), (controller.Address, controller.Name, controller.GroupId));

            NorriTecAPI.DisconnectUSBDongle(port);
            Assert.False(NorriTecAPI.GetConnectStatusUSBDongle(port));
            // After disconnecting, the info query returns info with an empty PortName.
            Assert.Equal("", NorriTecAPI.GetInfoUSBDongle(port).Result.PortName);
            Assert.Null(NorriTecAPI.GetConnectedControllerList());

            ConnectDongle();
            // DisconnectAndClearAllConnection also leaves no controller, and the list is null.
            NorriTecAPI.DisconnectAndClearAllConnection();
            Assert.Null(NorriTecAPI.GetConnectedControllerList());
        }

        [Fact]
        public void PortThatDoesNotExistIsRefused()
        {
            // Both connect calls refuse a missing port, and the gateway info for it has an empty
            // IpAddress.
            Assert.False(NorriTecAPI.ConnectUSBDongle("/tmp/prila-no-such-port"));
            Assert.False(NorriTecAPI.ConnectGatewayUSB("/tmp/prila-no-such-port"));
            Assert.Equal("", NorriTecAPI.GetInfoGatewayUSB("/tmp/prila-no-such-port").Result.IpAddress);
        }

        [Fact]
        public void SerialGatewayConnectsReportsItsInfoAndControlsItsRouters()
        {
            WaitOutControlWindow();
            // The configuration names router 201 so the scan below can be recognised by the name
            // it brings back.
            string port = Serial("gateway", ConfigWithRouterName(201, "Scanned-Gateway"));
            Assert.True(NorriTecAPI.ConnectGatewayUSB(port));
            Assert.True(NorriTecAPI.GetConnectStatusGatewayUSB(port));
            // The gateway reports group 20 only after its configuration reply, so this is polled.
            Assert.True(Until(() => NorriTecAPI.GetConnectedControllerList().Any(c => c.GroupId == 20)));
            NorriTecAPI.DeleteRouterList(201);
            Assert.True(NorriTecAPI.AddRouterListManually(201, 20));
            Assert.True(NorriTecAPI.SetScanMethod(ScanMethod.GROUP));
            GatewayInfo info = NorriTecAPI.GetInfoGatewayUSB(port).Result;
            Assert.Equal(("Gateway-1", (ushort)20, "170-187-204-13-238-255", 3000, "PrilaDex"),
                         (info.Name, info.GroupId, info.MacAddress, info.TCPPortNumber, info.CompanyId));
            // The configure reply leaves router 201 on the gateway's scan list, so the scan brings its name.
            Assert.True(NorriTecAPI.SetScanInterval(1));
            // The name matches only once a scan reply has updated the router's info.
            Assert.True(Until(() => NorriTecAPI.GetInfoRouter(201).Name == "Scanned-Gateway"));

            ControlRouterOfGroup20();

            NorriTecAPI.DisconnectGatewayUSB(port);
            Assert.False(NorriTecAPI.GetConnectStatusGatewayUSB(port));
        }

        [Fact]
        public void SearchRoutersListsTheMeshAndTheListCanBeEdited()
        {
            ConnectDongle();
            WaitOutControlWindow();
            NorriTecAPI.SearchRouters();
            // Search replies arrive over time, so the test waits until all four routers are
            // listed.
            Assert.True(Until(() => new ushort[] { 101, 102, 10, 201 }.All(NorriTecAPI.GetAllRouterList().ContainsKey)));
            // Node id 10 is a router in group 30, distinct from the dongle's group 10.
            Assert.Equal(30, NorriTecAPI.GetGroupIdFromRouterList(10));
            RouterInfo router = NorriTecAPI.GetInfoRouter(102);
            Assert.Equal(("Tower-102", (ushort)10, SoundType.BUZZER, SoundSource.NONE, (ushort)3),
                         (router.Name, router.GroupId, router.SoundType, router.SoundSource, router.LampLayerCount));

            // Refused are node id 0, group 0, and router 101, which the search has already listed.
            Assert.False(NorriTecAPI.AddRouterListManually(0, 10));
            Assert.False(NorriTecAPI.AddRouterListManually(600, 0));
            Assert.False(NorriTecAPI.AddRouterListManually(101, 10));
            Assert.True(NorriTecAPI.AddRouterListManually(600, 10));
            Assert.Equal(10, NorriTecAPI.GetAllRouterList()[600]);
            Assert.True(NorriTecAPI.DeleteRouterList(600));
            // A second delete of the same router fails, and an unlisted router reports group 0.
            Assert.False(NorriTecAPI.DeleteRouterList(600));
            Assert.Equal(0, NorriTecAPI.GetGroupIdFromRouterList(600));
        }

        [Fact]
        public void ControlRoutersLEDSwitchesTheLamps()
        {
            ConnectDongleToControl(101);
            // Router 999 is not listed, so the control is refused.
            Assert.False(NorriTecAPI.ControlRoutersLED(new ushort[] { 999 }, LEDState.ON, LEDState.ON, LEDState.ON, LEDState.ON, LEDState.ON));
            Assert.True(NorriTecAPI.ControlRoutersLED(new ushort[] { 101 }, LEDState.ON, LEDState.OFF, LEDState.BLINK, LEDState.OFF, LEDState.ON));
            // EventFor waits for a status event of router 101 matching the condition.
            Assert.True(EventFor(101, s => s.Red == LEDState.ON && s.Green == LEDState.BLINK && s.White == LEDState.ON));
            RouterStatus status = NorriTecAPI.GetStatusRouter(101);
            Assert.Equal((LEDState.ON, LEDState.OFF, LEDState.BLINK, LEDState.OFF, LEDState.ON),
                         (status.Red, status.Orange, status.Green, status.Blue, status.White));
            // The repeats report the same state, and an unchanged state raises no event.
            Thread.Sleep(1500);
            // Exactly one event for router 101 in total.
            Assert.Single(Events, e => e.node == 101);
        }

        [Fact]
        public void ControlRoutersSoundPlaysTheSound()
        {
            ConnectDongleToControl(102);
            Assert.True(NorriTecAPI.ControlRoutersSound(new ushort[] { 102 }, 3));
            Assert.True(EventFor(102, s => s.SoundNumber == 3));
            Assert.Equal(3, NorriTecAPI.GetStatusRouter(102).SoundNumber);
        }

        [Fact]
        public void AControlSentWhileAnotherRepeatsReplacesIt()
        {
            ConnectDongleToControl(102);
            Assert.True(NorriTecAPI.ControlRoutersLED(new ushort[] { 102 }, LEDState.ON, LEDState.ON, LEDState.ON, LEDState.ON, LEDState.ON));
            Thread.Sleep(100);
            // Sent 100 ms into the first control's repeats; after 1.5 s the status shows this
            // second control, not the first.
            Assert.True(NorriTecAPI.ControlRoutersLED(new ushort[] { 102 }, LEDState.OFF, LEDState.OFF, LEDState.OFF, LEDState.OFF, LEDState.BLINK));
            Thread.Sleep(1500);
            Assert.Equal((LEDState.OFF, LEDState.BLINK), (NorriTecAPI.GetStatusRouter(102).Red, NorriTecAPI.GetStatusRouter(102).White));
            Assert.True(NorriTecAPI.ControlRoutersSound(new ushort[] { 102 }, 2));
            Thread.Sleep(100);
            // The same holds for sound: the later sound 4 replaces sound 2.
            Assert.True(NorriTecAPI.ControlRoutersSound(new ushort[] { 102 }, 4));
            Thread.Sleep(1500);
            Assert.Equal(4, NorriTecAPI.GetStatusRouter(102).SoundNumber);
        }

        [Theory]
        [InlineData(ScanMethod.GROUP)]
        [InlineData(ScanMethod.ALL)]
        public void PeriodicScanBringsStateAndInfoOfAListedRouter(ScanMethod method)
        {
            WaitOutControlWindow();
            // The name includes the method, so each run checks a name that only its own scan can
            // bring.
            string port = ConnectDongle(ConfigWithRouterName(102, "Scanned-" + method));
            NorriTecAPI.DeleteRouterList(102);
            Assert.True(NorriTecAPI.AddRouterListManually(102, 10));
            // A configure reply after the router was listed leaves it on the dongle's scan list.
            Assert.Equal(10, NorriTecAPI.GetInfoUSBDongle(port).Result.GroupId);
            Assert.True(NorriTecAPI.SetScanMethod(method));
            Assert.True(NorriTecAPI.SetScanInterval(1));
            // 1u because the scan interval is unsigned.
            Assert.Equal((method, 1u), (NorriTecAPI.GetScanMethod(), NorriTecAPI.GetScanInterval()));
            // The ALL method polls one listed router a second, whatever its group.
            Assert.True(EventFor(102, s => s.Red == LEDState.OFF, 10000));
            Assert.True(Until(() => NorriTecAPI.GetInfoRouter(102).Name == "Scanned-" + method));
            Assert.Equal(3, NorriTecAPI.GetInfoRouter(102).LampLayerCount);
        }

        [Fact]
        public void TTLAndSendNumberPersistInTheDatabase()
        {
            try
            {
                Assert.True(NorriTecAPI.SetTTL(5));
                Assert.True(NorriTecAPI.SetSendNumber(2));
                Assert.Equal((5, 2), (NorriTecAPI.GetTTL(), NorriTecAPI.GetSendNumber()));
                using (var db = new LiteDatabase("routers.db"))
                {
                    // The apiConfig collection holds a single document with both values.
                    BsonDocument config = db.GetCollection("apiConfig").FindAll().Single();
                    Assert.Equal((5, 2), (config["TTL"].AsInt32, config["SendNumber"].AsInt32));
                }
            }
            finally
            {
                // Puts back TTL 8 and send number 4 even when an assertion fails, since the values
                // persist in the database beyond this test.
                NorriTecAPI.SetTTL(8);
                NorriTecAPI.SetSendNumber(4);
            }
        }
    }
}
