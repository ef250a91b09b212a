/*
 * Checks the RF frame codec without any device. Frames built by Generate, GenerateSelected and
 * FlashGenerate are compared byte by byte, checked against a locally computed checksum and parsed
 * back. Lamp-state decoding and the hex helpers are tested too. The static packet settings written
 * here (defaults, router TTL, controller TTL) feed the generated frames, so they are set before
 * generating.
 */
using System.Linq;
using PrilaDex;
using PrilaDex.NorriTecCommPacketConfig;
using Xunit;

namespace PrilaDex.Tests
{
    /// <summary>The frame codec, without a device.</summary>
    public class RFMessageTests
    {
        static byte Checksum(byte[] frame, int from)
        {
            // The checksum is the low byte of the sum of the bytes from index from up to, but not
            // including, the last byte; for frame {9, 1, 2, 3, x} and from 1, 1+2+3 = 6.
            return (byte)frame.Skip(from).Take(frame.Length - 1 - from).Sum(b => b);
        }

        [Fact]
        public void GeneratedFramesCarryTheLayoutThatParseReads()
        {
            // Resets the packet settings so values left by other tests do not change the bytes
            // checked below.
            Assert.True(NorriTecCommPacketConfig.NorriTecCommPacketConfig.SetQCPCDefaultValue());
            NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtTTL = 5;
            byte[] frame = RFMessage.Generate(RFMessage.StartBit.GconV1StartBit, true, new ushort[] { 0x0102, 0x0304 },
                                              RFMessage.Command.Router_Control, RFMessage.Reply.reply_set, 2, new byte[] { 0x10, 0x04, 0xff });
            // The third byte carries the total frame length minus four.
            Assert.Equal(new byte[] { 0xC3, 0, (byte)(frame.Length - 4) }, frame.Take(3));
            // The destinations 0x0102 and 0x0304 appear high byte first as 1, 2, 3, 4.
            Assert.Equal(new byte[] { 0x42, 1, 2, 3, 4, 0, 0, 0, 0, 2, 0x41, 0x10, 0x04, 0xff }, frame.Skip(4).Take(14));
            // RF frames sum their checksum from index 3 onwards.
            Assert.Equal(Checksum(frame, 3), frame.Last());

            RFMessage msg = RFMessage.Parse(RFMessage.ByteToHexString(frame));
            Assert.Equal((RFMessage.StartBit.GconV1StartBit, RFMessage.Command.Router_Control, RFMessage.Reply.reply_set),
                         (msg.Stbit, msg.Cmd, msg.reply));
            Assert.Equal(new ushort[] { 0x0102, 0x0304 }, msg.Destination);
            Assert.Equal((LEDState.ON, LEDState.OFF, LEDState.BLINK), (msg.router.LedRed, msg.router.LedOrange, msg.router.LedGreen));

            // The scan poll takes the router TTL; the first destsCount destinations are kept.
            byte[] single = RFMessage.Generate(RFMessage.StartBit.GconV1StartBit, false, (ushort)0x0506,
                                               RFMessage.Command.Reply_Router_Status_Path, RFMessage.Reply.reply_mesh, 0, null);
            // A single-destination frame carries 10 in its length byte.
            Assert.Equal(new byte[] { 0xC5, 0, 10 }, single.Take(3));
            Assert.Equal(new byte[] { 1, 5, 6 }, single.Skip(4).Take(3));
            byte[] selected = RFMessage.GenerateSelected(RFMessage.StartBit.GconV1StartBit, false, new ushort[] { 7, 8, 9 }, 2,
                                                         RFMessage.Command.Router_Control, RFMessage.Reply.reply_not, 3, new byte[] { 0, 0, 0xff, 1 });
            // destsCount 2 keeps the first two destinations, 7 and 8, and drops 9.
            Assert.Equal(new ushort[] { 7, 8 }, RFMessage.Parse(selected).Destination);
            Assert.Equal(Checksum(selected, 3), selected.Last());
        }

        [Fact]
        public void ParseDropsMeshAndNetfloodReplies()
        {
            // For these two reply kinds Parse returns null instead of a message.
            foreach (var reply in new[] { RFMessage.Reply.reply_mesh, RFMessage.Reply.reply_netflood })
                Assert.Null(RFMessage.Parse(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit, false, new ushort[] { 1 },
                                                               RFMessage.Command.Router_Status, reply, 0, new byte[] { 0, 0, 0 })));
        }

        [Fact]
        public void FlashFramesRoundTrip()
        {
            // Set before generating so the flash frame's bytes do not depend on what other tests
            // left there.
            NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL = 3;
            byte[] frame = RFMessage.FlashGenerate(RFMessage.FlashUploadCommand.FlashData, new byte[] { 9, 8, 7 });
            Assert.Equal(new byte[] { 0xF3, 0, 4, 0xB5, 9, 8, 7 }, frame.Take(7));
            // Flash frames sum their checksum from index 0, unlike RF frames.
            Assert.Equal(Checksum(frame, 0), frame.Last());
            RFMessage msg = RFMessage.Parse(frame);
            Assert.Equal((RFMessage.StartBit.RouterFlashUploadStartBit, RFMessage.FlashUploadCommand.FlashData), (msg.Stbit, msg.FlashUploadCmd));
            Assert.Equal(new byte[] { 9, 8, 7 }, msg.Data);
        }

        [Fact]
        public void LampStatesAndHexHelpers()
        {
            // A blink bit wins over the on bit of the same lamp.
            Assert.Equal(new[] { LEDState.BLINK, LEDState.ON, LEDState.OFF, LEDState.OFF, LEDState.BLINK },
                         RFMessage.ParseLEDStates(0x18, 0x11));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, RFMessage.StringToByteArray("0aFF"));
            // An odd-length hex string gives an empty array rather than a partial one.
            Assert.Empty(RFMessage.StringToByteArray("0AF"));
            Assert.Equal("0AFF", RFMessage.ByteToHexString(new byte[] { 0x0A, 0xFF }));
            // The arrays are joined in argument order.
            Assert.Equal(new byte[] { 1, 2, 3 }, RFMessage.BytesCombine(new byte[] { 1 }, new byte[] { 2, 3 }));
        }
    }
}
