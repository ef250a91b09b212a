/*
 * Uses NorriTecComm directly over serial links to a dongle, a gateway and a router, sending
 * configuration, polling, lamp, sound, beacon and flash-upload frames. Every parsed reply lands in
 * the replies queue that Open hands to Comm. Take waits for replies of one command, returns them
 * and empties the queue, so each step reads only replies to its own request. Sources turns the
 * taken replies into sorted source node ids, which shows which routers answered. In the dongle's
 * mesh routers 101 and 102 are in group 10, router 10 in group 30 and router 201 in group 20.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using PrilaDex;
using PrilaDex.Devices;
using Xunit;

namespace PrilaDex.Tests
{
    /// <summary>NorriTecComm used directly on a serial link, as callers do.</summary>
    public class SerialCommTests : StubTest
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own empty queue.
        /// </summary>
        readonly ConcurrentQueue<RFMessage> replies = new ConcurrentQueue<RFMessage>();

        NorriTecComm Open(string mode, ConnType type)
        {
            // Every link is opened at 115200 baud.
            return Comm(type, Serial(mode), 115200, replies);
        }

        RFMessage[] Take(int count, RFMessage.Command cmd)
        {
            // Not asserted; if fewer replies arrive within 3 s, Take returns what it has and the
            // caller's count checks fail.
            Until(() => replies.Count(m => m.Cmd == cmd) >= count, 3000);
            RFMessage[] taken = replies.Where(m => m.Cmd == cmd).ToArray();
            // Clearing drops replies of every command, including any not yet taken.
            replies.Clear();
            return taken;
        }

        ushort[] Sources(int count, RFMessage.Command cmd)
        {
            // Sorted, so the order of arrival does not matter.
            return Take(count, cmd).Select(m => m.SourceNodeID).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DongleConfigurationIsReadAndSet()
        {
            NorriTecComm comm = Open("dongle", ConnType.USB_DONGLE);
            comm.DongleGetConfigure(0, 1);
            Assert.Equal("Dongle-1", Assert.Single(Take(1, RFMessage.Command.Dongle_Get_Configure)).usbDongle.Name);

            // Refused are group 0xffff and a name over twenty characters, so neither sends a
            // frame.
            Assert.False(comm.DongleSetConfigure("Renamed", 0xffff, 0x2222, 15, -2, 0, 3));
            Assert.False(comm.DongleSetConfigure("A name of more than twenty", 11, 0x2222, 15, -2, 0, 3));
            Assert.True(comm.DongleSetConfigure("Renamed", 11, 0x2222, 15, -2, 0, 3));
            // The sleep lets all three replies to this set arrive before Take clears the queue;
            // any that came later would show up in the next Take.
            Thread.Sleep(1500);
            RFMessage[] set = Take(3, RFMessage.Command.Dongle_Set_Configure);
            Assert.Equal(3, set.Length);
            USBDongle dongle = set[0].usbDongle;
            Assert.Equal(("Renamed", (ushort)11, (ushort)0x2222, (byte)15, -2), (dongle.Name, dongle.GroupId, dongle.PandId, dongle.Channel, dongle.Txpower));

            // The object overload draws a single reply.
            Assert.True(comm.DongleSetConfigure(new USBDongle { Name = "Second", GroupId = 12, PandId = 0x3333, Channel = 16, Txpower = 4 }));
            Assert.Equal("Second", Assert.Single(Take(1, RFMessage.Command.Dongle_Set_Configure)).usbDongle.Name);
            comm.DongleGetConfigure();
            Assert.Equal(12, Assert.Single(Take(1, RFMessage.Command.Dongle_Get_Configure)).usbDongle.GroupId);
        }

        [Fact]
        public void GatewayConfigurationIsReadAndSetByFrames()
        {
            NorriTecComm comm = Open("gateway", ConnType.GATEWAY_COM);
            comm.GWUSBGetConfigure(0, 1);
            Gateway gateway = Assert.Single(Take(1, RFMessage.Command.GWUSB_Get_Configure)).gateway;
            Assert.Equal(("Gateway-1", (ushort)20, "255.255.255.0", 3000), (gateway.Name, gateway.GroupId, gateway.SubnetMask, gateway.TCPPort));

            gateway.Name = "Gateway-Renamed";
            gateway.CompanyId = "Other";
            gateway.IsMaster = true;
            // Changes made on the read object go back whole, so the MAC comes back unchanged.
            Assert.True(comm.GWUSBSetConfigure(gateway));
            Gateway changed = Assert.Single(Take(1, RFMessage.Command.GWUSB_Set_Configure)).gateway;
            Assert.Equal(("Gateway-Renamed", "Other", true, gateway.MacAddress), (changed.Name, changed.CompanyId, changed.IsMaster, changed.MacAddress));

            byte[] mac = { 2, 0, 0, 0, 0, 9 };
            // A name over ten characters is refused.
            Assert.False(comm.GWUSBSetConfigure("Longer than ten", 21, new byte[4], new byte[4], new byte[4], mac, 3001, new byte[12], 0, 0, 1));
            Assert.True(comm.GWUSBSetConfigure("GW-Short", 21, new byte[] { 10, 0, 0, 7 }, new byte[] { 255, 0, 0, 0 }, new byte[] { 10, 0, 0, 1 }, mac, 3001, new byte[12], 0, 0, 1));
            changed = Assert.Single(Take(1, RFMessage.Command.GWUSB_Set_Configure)).gateway;
            // The MAC bytes {2,0,0,0,0,9} read back as "2-0-0-0-0-9", and this overload leaves
            // IsMaster false.
            Assert.Equal(("GW-Short", (ushort)21, "10.0.0.7", "2-0-0-0-0-9", 3001, false),
                         (changed.Name, changed.GroupId, changed.IPAddress, changed.MacAddress, changed.TCPPort, changed.IsMaster));
        }

        [Fact]
        public void RouterConfigurationOverItsOwnPort()
        {
            NorriTecComm comm = Open("router", ConnType.ROUTER_FOR_SETTING);
            comm.RouterGetConfigure(new ushort[] { 300 });
            Router router = Assert.Single(Take(1, RFMessage.Command.Router_Get_Configure)).router;
            Assert.Equal(("Bench-Tower", (ushort)300, SoundType.SPEAKER, SoundSource.WP), (router.Name, router.NodeId, router.SoundType, router.SoundSource));

            router.NodeId = 301;
            router.Name = "Renamed-Tower";
            // The router is addressed by its old id 300 while the object carries the new id 301;
            // the last of three replies is checked.
            comm.RouterSetConfigure(300, router);
            router = Take(3, RFMessage.Command.Router_Set_Configure).Last().router;
            Assert.Equal(((ushort)301, "Renamed-Tower", (byte)8), (router.NodeId, router.Name, router.TTL));

            // A name over its 10 bytes is refused, as in the other overload, not written over the channel.
            comm.RouterSetConfigure(301, 302, 32, SoundType.BUZZER, SoundSource.WA, 4, Encoding.ASCII.GetBytes("Longer than ten"), 13, 0x3333, -3, 7, 0, 1);
            comm.RouterSetConfigure(301, 302, 32, SoundType.BUZZER, SoundSource.WA, 4, Encoding.ASCII.GetBytes("Short"), 13, 0x3333, -3, 7, 0, 1);
            router = Assert.Single(Take(1, RFMessage.Command.Router_Set_Configure)).router;
            Assert.Equal(((ushort)302, (ushort)32, SoundType.BUZZER, "Short", (byte)13, -3, (byte)7),
                         (router.NodeId, router.GroupId, router.SoundType, router.Name, router.Channel, router.TxPower, router.TTL));
            // Read back under the new node id 302.
            comm.RouterGetConfigure(new ushort[] { 302 }, 0, 1);
            Assert.Equal("Short", Assert.Single(Take(1, RFMessage.Command.Router_Get_Configure)).router.Name);
        }

        [Fact]
        public void RouterConfigurationOverTheMesh()
        {
            NorriTecComm comm = Open("dongle", ConnType.USB_DONGLE);
            // The Net call addresses routers by node id.
            comm.RouterGetConfigureNet(new ushort[] { 101 });
            Assert.Equal("Tower-101", Assert.Single(Take(1, RFMessage.Command.Router_Get_Configure)).router.Name);
            comm.RouterGetConfigureGroup(new ushort[] { 10 }, 0, 1);
            Assert.Equal(new ushort[] { 101, 102 }, Sources(2, RFMessage.Command.Router_Get_Configure));
            // Here 10 is router 10's node id, not group 10, so router 10 and router 201 answer.
            comm.RouterGetConfigureNet(new ushort[] { 10, 201 }, 0, 1);
            Assert.Equal(new ushort[] { 10, 201 }, Sources(2, RFMessage.Command.Router_Get_Configure));
        }

        [Fact]
        public void RouterPollingAnswersTheAddressedRouters()
        {
            WaitOutControlWindow();
            NorriTecComm comm = Open("dongle", ConnType.USB_DONGLE);
            comm.RouterGetStatus(new ushort[] { 101 }, 0, 1);
            Assert.Equal(new ushort[] { 101 }, Sources(1, RFMessage.Command.Router_Status));
            comm.RouterGetStatusGroup(new ushort[] { 10 }, 0, 1);
            Assert.Equal(new ushort[] { 101, 102 }, Sources(2, RFMessage.Command.Router_Status));
            comm.RouterGetStatusIncludingPath(new ushort[] { 102 }, 0, 1);
            Assert.Equal(new ushort[] { 102 }, Sources(1, RFMessage.Command.Router_Get_Status_Path_Scan));
            // Group 30 contains only router 10.
            comm.RouterGetStatusIncludingPathGroup(new ushort[] { 30 }, 0, 1);
            Assert.Equal(new ushort[] { 10 }, Sources(1, RFMessage.Command.Router_Get_Status_Path_Scan));
            // Router 201 answers for 20.
            comm.RouterGetStatusIncludingPathRouter(20, 0, 1);
            Assert.Equal(new ushort[] { 201 }, Sources(1, RFMessage.Command.Router_Get_Status_Path_Scan));
            // The group scan draws a reply from all four routers.
            comm.RouterGetStatusIncludeongPathGroupScan(0, 1);
            Assert.Equal(new ushort[] { 10, 101, 102, 201 }, Sources(4, RFMessage.Command.Router_Get_Status_Path_Scan));
            // This request's reply comes as Reply_Router_Status_Path and carries the router's full
            // info.
            comm.RouterGetStatusIncludingPathNodeId(201, 0, 1);
            Router router = Assert.Single(Take(1, RFMessage.Command.Reply_Router_Status_Path)).router;
            Assert.Equal(((ushort)201, (ushort)20, "Tower-201", "1.2.3"), (router.NodeId, router.GroupId, router.Name, router.version));
        }

        [Fact]
        public void LampFramesSwitchTheAddressedRouters()
        {
            NorriTecComm comm = Open("dongle", ConnType.USB_DONGLE);
            comm.LedControl(true, 0, new ushort[] { 101 }, LEDState.ON, LEDState.BLINK, LEDState.OFF, LEDState.OFF, LEDState.OFF, 1);
            Router router = Assert.Single(Take(1, RFMessage.Command.Router_Control)).router;
            Assert.Equal((LEDState.ON, LEDState.BLINK, LEDState.OFF), (router.LedRed, router.LedOrange, router.LedGreen));

            ControlSent(1.6);
            // destsCount 2 keeps routers 101 and 102 and leaves out 10; lamps not set in the
            // object come back OFF.
            comm.SelectedLedControl(new ushort[] { 101, 102, 10 }, 2, new Router { LedGreen = LEDState.ON, LedBlue = LEDState.BLINK, ControlPriorityNum = 3 });
            RFMessage[] selected = Take(2, RFMessage.Command.Router_Control);
            Assert.Equal(new ushort[] { 101, 102 }, selected.Select(m => m.SourceNodeID).OrderBy(n => n));
            Assert.All(selected, m => Assert.Equal((LEDState.OFF, LEDState.ON, LEDState.BLINK), (m.router.LedRed, m.router.LedGreen, m.router.LedBlue)));

            // Group 30 reaches router 10 alone.
            comm.LedControlGroup(new ushort[] { 30 }, 0, LEDState.OFF, LEDState.OFF, LEDState.OFF, LEDState.OFF, LEDState.BLINK, 1);
            RFMessage group = Assert.Single(Take(1, RFMessage.Command.Router_Control));
            Assert.Equal(((ushort)10, LEDState.BLINK), (group.SourceNodeID, group.router.LedWhite));
        }

        [Fact]
        public void SoundFramesPlayOnTheAddressedRouters()
        {
            NorriTecComm comm = Open("dongle", ConnType.USB_DONGLE);
            comm.SoundControl(new ushort[] { 101 }, 4, 0, 1);
            Assert.Equal(4, Assert.Single(Take(1, RFMessage.Command.Router_Control)).router.PlayingSoundNumber);
            ControlSent(1.6);
            // The object overload takes the sound number from the Router.
            comm.SoundControl(new ushort[] { 102 }, new Router { PlayingSoundNumber = 5 });
            Assert.Equal(5, Assert.Single(Take(1, RFMessage.Command.Router_Control)).router.PlayingSoundNumber);

            // Group 10 holds routers 101 and 102; router 10 is in group 30 and stays silent.
            comm.SoundControlGroup(new ushort[] { 10 }, 2, 0, 1);
            RFMessage[] group = Take(2, RFMessage.Command.Router_Control);
            Assert.Equal(new ushort[] { 101, 102 }, group.Select(m => m.SourceNodeID).OrderBy(n => n));
            Assert.All(group, m => Assert.Equal(2, m.router.PlayingSoundNumber));
            comm.RouterGetStatus(new ushort[] { 10 }, 0, 1);
            // Polling router 10 shows sound 0, confirming it stayed silent.
            Assert.Equal(0, Assert.Single(Take(1, RFMessage.Command.Router_Status)).router.PlayingSoundNumber);
        }

        [Fact]
        public void BeaconIsAnsweredUntilStoppedAndSkipsTheBlackList()
        {
            WaitOutControlWindow();
            NorriTecComm comm = Open("dongle", ConnType.USB_DONGLE);
            comm.RouterBeaconStart(65535, 1);
            // The started beacon draws path-scan replies from all four routers.
            Assert.Equal(new ushort[] { 10, 101, 102, 201 }, Sources(4, RFMessage.Command.Router_Get_Status_Path_Scan));

            comm.RouterBeaconStop(101, 1);
            comm.RouterBeaconStop(new ushort[] { 102 });
            // With 101 and 102 stopped and router 10 blacklisted, only router 201 answers.
            comm.RouterBeaconStartWithBlackList(new ushort[] { 10 }, 1);
            Assert.Equal(new ushort[] { 201 }, Sources(1, RFMessage.Command.Router_Get_Status_Path_Scan));

            comm.RouterBeaconStop(201);
            comm.RouterBeaconStop(10);
            Thread.Sleep(300);
            comm.RouterBeaconStart(65535, 1);
            Thread.Sleep(1000);
            // Once every router has been stopped, a new start draws no reply within a second.
            Assert.Empty(replies);
        }

        [Fact]
        public void SoundIsUploadedToTheRoutersFlash()
        {
            NorriTecComm comm = Open("router", ConnType.ROUTER_FOR_FLASH_UPLOAD);
            comm.RouterFlashPosition(1, 2, 1);
            Assert.True(Until(() => replies.Any(m => m.FlashUploadCmd == RFMessage.FlashUploadCommand.FlashPositionAsk)));
            // The position request is answered with a FlashPositionAsk.
            Assert.Equal(new byte[] { 8 }, replies.Single().Data);

            byte[] chunk = Enumerable.Range(0, 10).Select(i => (byte)i).ToArray();
            comm.RouterFlashDataSend(chunk, 1);
            comm.RouterFlashDataSend(chunk, 1);
            // Each chunk is answered with its own FlashDataAsk.
            Assert.True(Until(() => replies.Count(m => m.FlashUploadCmd == RFMessage.FlashUploadCommand.FlashDataAsk) == 2));
            // After two 10-byte chunks, the last ask's data ends in 20, the bytes sent so far.
            Assert.Equal(new byte[] { 8, 0, 0, 20 }, replies.Last().Data);
        }
    }
}
