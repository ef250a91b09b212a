/*
 * Builds and reads the byte packets exchanged with routers, USB dongles and gateways. The two
 * Generate overloads and GenerateSelected lay out the same routed frame: start bit plus TTL, a
 * two-byte length, a shared sequence number, a group flag with destination list, four zero bytes,
 * reply delay and a command/reply byte, followed by the user data and an additive checksum.
 * FlashGenerate builds the shorter flash-upload frame. Parse splits a received packet into header
 * fields and Data, then decodes Data into the Router, USBDongle or Gateway object chosen by the
 * command. RouterScanIgnore opens a 1.5-second window in which Parse drops scan replies.
 */
using System;
using System.Linq;
using System.Text;
using PrilaDex.Devices; //Router Class
using System.Diagnostics;
using System.Threading;
using System.Timers;
using PrilaDex.NorriTecCommPacketConfig;

namespace PrilaDex
{
    public class RFMessage
    {
        /// <summary>
        /// Display names indexed by position, with "NONE" at index 0 in both arrays.
        /// </summary>
        public static string[] SoundTypeString = { "NONE", "SPEAKER", "BUZZER" };
        public static string[] SoundSourceString = { "NONE", "WS", "WP", "WM", "WA", "WB" };

        /// <summary>
        /// Start bits sit in the high nibble of a packet's first byte; Generate adds the TTL into
        /// that same byte, and Parse reads the start bit back with a 0xF0 mask.
        /// </summary>
        public enum StartBit
        {
            USBDongleSartBit           = 0xA0,
            GatewayStartBit            = 0xB0,
            GconV1StartBit             = 0xC0,
            RouterStartBit             = 0xE0,
            RouterFlashUploadStartBit  = 0xF0
        } 

        
        /// <summary>
        /// Values written as the command byte of a flash-upload frame by FlashGenerate and read
        /// back by Parse.
        /// </summary>
        public enum FlashUploadCommand
        {
            FlashPositionRequire = 0xB3,
            FlashPositionAsk     = 0xB4,
            FlashData            = 0xB5,
            FlashDataAsk         = 0xB6,
            DataSize             = 0xF0
        }

        /// <summary>
        /// Command codes are shifted into the upper four bits of the command byte, so every value
        /// here stays within 0x00–0x0F; Parse recovers them with msg[p] &gt;&gt; 4.
        /// </summary>
        public enum Command
        {
            Reply_Router_beacon         = 0x00,  //with router
            Reply_Router_Status_Path    = 0x01,   //with usbdogle or gateway
            Router_Status               = 0x03,  //with usbdogle or gateway
            Router_Control              = 0x04,   //with usbdogle or gateway
            Router_Set_Configure        = 0x05,  //with usbdongle or gateway 
            Router_Get_Configure        = 0x06,  //with usbdongle or gateway
            //0x07 no use
            Dongle_Get_Configure        = 0x08,  //with usbdongle
            Dongle_Set_Configure        = 0x09, //with usbdongle 
            GWUSB_Get_Configure         = 0x0A, //with usbgateway
            GWUSB_Set_Configure         = 0x0B, //with usbgateway
            //0x0D no use        
            GWLAN_Get_MACfind           = 0x0E,  //with gateway
            Router_Get_Status_Path_Scan = 0x0C,    //blue version 1 router
            Router_Status_Push          = 0x0F  //router push  

        } 

        //HexSearchTool::  [StartBit Length Data???] [DestinationAddressCount  Destination ]
        //[SourceAddress] [ActionCode Reply+R.Delay] + [DataContent]

        public class NorritecPacketDataLength
        {
            //DataContent    //Destination //            //Footer             
            public const int NameSize = 20;
            public const int GroupIdSize = 2;
            public const int NodeIdSize = 2;
            public const int VersionSize = 3;
            public const int CompanyIdSize = 20;
            public const int ControlPriorityNumSize = 1;
            public const int ChannelSize = 1;
            public const int PanIdSize = 2;
            public const int TxpowerSize = 1;
            public const int TTLSize = 1;
            public const int ForwarderSize = 2;
            public const int NetworkSize = 4;
            public const int IPAddressSize = 4;
            public const int SubNetMaskAddressSize = 4;
            public const int GatewayAddressSize = 4;
            public const int MacAddressSize = 6;

            public const int PortnumberSize = 3;
            public const int MobileIDSize = 12;
            public const int IsMasterSize = 1;

            //Status content
            public const int SoundTypeSize = 1;
            public const int SoundSourceSize = 1;
            public const int LampLayerCountSize = 1;

            public const int LedOnOffStateSize = 1;
            public const int LedBlinkStateSize = 1;

            public const int LedRedDataNum = 0; //第0bit
            public const int LedOrangeDataNum = 1;//第1bit
            public const int LedGreenDataNum = 2;//第2bit
            public const int LedBlueDataNum = 3;//第3bit
            public const int LedWhiteDataNum = 4;//第4bit


            /// <summary>
            /// Byte offsets of the LED on, LED blink and sound fields in a status Data block; Parse
            /// reads the same offsets 0, 1 and 2 as literals.
            /// </summary>
            public const int LedOnProtocolDataLocation = 0;
            public const int LedBlinkProtocolDataLocation = 1;
            public const int SoundProtocolDataLocation = 2;
        }
     


        
        /// <summary>
        /// Value of the two length bytes, which is the whole packet size minus 4; Parse uses it to
        /// size Data.
        /// </summary>
        private UInt16 Length { get; set; }        //PacketLength

        //HeadAddress              //// HeadAddressCount 
        private bool IsGroup { get; set; }
        /// <summary>
        /// Read from the low six bits of the address byte, so it ranges from 0 to 63.
        /// </summary>
        public UInt16 DestinationCount { get; set; }
        public UInt16[] Destination { get; set; }

        //FootAddress               //SourceNodeAddress 
        public UInt16 SourceNodeID { get; set; }
        public UInt16 SourceGroupID { get; set; }

        private UInt16 ForwarderCount { get; set; }
        private UInt16[] Forwarder { get; set; }   
 
        /// <summary>
        /// Shared by all three routed Generate methods. Each call increments it before writing, and
        /// after 0x20 it wraps to 0x00, so the values run 0x01 to 0x20, then 0x00, 0x01 and onward.
        /// </summary>
        public static byte NorritecPacketSeqNo = 0x00;
        public StartBit Stbit { get; set; }
        public Command Cmd { get; set; }
        public FlashUploadCommand FlashUploadCmd { get; set; }

        /// <summary>
        /// Reply modes fill the low four bits of the command byte, below the command code.
        /// </summary>
        public enum Reply
        {
            reply_not = 0x0, //0000
            reply_set = 0x1, //0001
            reply_netflood = 0x2,//0010
            reply_mesh = 0x3,
            reply_serial =0x4,
            reply_udp = 0x5,
            reply_beacon_start = 0x6,
            reply_beacon_end =0x7,
            reply_gv1 =0x8
        } 
        
        public Reply reply { get; set; }
        public Byte[] Data { get; set; }
        

        /// <summary>
        /// Parse fills only the object that matches Cmd; the other two keep their defaults.
        /// </summary>
        public Router router { get; set; }
        public USBDongle usbDongle { get; set; }
        public Gateway gateway { get; set; }
        /// <summary>
        /// Last byte of the packet, stored as received.
        /// </summary>
        public Byte Checksum { get; set; }

        public static byte ReceivedTimeDelay = 0x02;

        /// <summary>
        /// Builds a multi-line hex dump of the header fields, Data and checksum for debugging; the
        /// Destination lines are skipped when Destination is null.
        /// </summary>
        public override string ToString()
        {
            string result = "---------- RFMessage Print -----------\r\n";
            result = result + "Length : 0x" + Length.ToString("X4") + "\r\n";
            result = result + "IsGroup : " + IsGroup.ToString() + "\r\n";
            result = result + "DestinationCount : 0x" + DestinationCount.ToString("X4") + "\r\n";
            for (int i = 0; Destination != null && i < Destination.Length; i++)
                result = result + "Destination[" + i + "] : 0x" + Destination[i].ToString("X4") + "\r\n";
            result = result + "SourceNodeID : 0x" + SourceNodeID.ToString("X4") + "\r\n";
            result = result + "SourceGroupID : 0x" + SourceGroupID.ToString("X4") + "\r\n";
            result += "Cmd : 0x" + ((byte)Cmd).ToString("X2") + " (" + Cmd + ")" + "\r\n";
            result = result + "Data : 0x" + ByteToHexString(Data) + "\r\n";
            result = result + "Checksum : 0x" + Checksum.ToString("X2") + "\r\n";
            result += "----------------------------------------";
            return result;
        }

        /// <summary>
        /// Generate a message for all given destinations
        /// </summary>
        public static byte[] Generate(StartBit startbit, bool group, UInt16[] dests, Command cmd, Reply reply, byte replydelay, Byte[] data)
        {
            int i = 0;
            byte checksum = 0;
            // Status-path replies get the QCPCRtTTL setting; every other command gets QCPCCtTTL.
            byte TTL = 0x00;  //check the default ttl at firmware

            //TTL
            if (cmd == Command.Reply_Router_Status_Path)
                TTL = (byte)NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtTTL;
            else
                TTL = (byte)NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL;

            int destsSize = dests.Length*2;//dests = DestinationCount
            int dataSize = (data == null) ? 0 : (UInt16)data.Length;

            //including the users data
            UInt16 length = (UInt16)((destsSize + dataSize) + 12);//length to last add user data

            // Fixed part is 12 bytes: start byte, two length bytes, sequence, address byte, four
            // net-id bytes, reply delay, command byte and checksum. For example, two destinations
            // and 3 data bytes make 12 + 4 + 3 = 19 bytes.
            byte[] buffer = new byte[length];

          
            //第一个数据data>0界入栈  第二个入栈
            buffer[i] = (byte)startbit;
            // The TTL is added onto the start-bit byte rather than written on its own; the ++
            // comes after the add, so both values land in byte 0.
            buffer[i++] += TTL;

            //Length totalPacketSize exclude StartByte, LengthBytes
            buffer[i++] = (byte)(((length - 4) >> 8) & 0xff);
            // Big-endian length of the whole buffer minus 4; for the 19-byte example the two bytes
            // are 0x00 0x0F.
            buffer[i++] = (byte)((length - 4) & 0xff);

            //Norritec 连续packag增减
            NorritecPacketSeqNo++;
            // Because the increment comes before the range check, 0x00 is written only after a
            // wrap and never on the first call.
            if (NorritecPacketSeqNo > 0x20)
                NorritecPacketSeqNo = 0x00;
            buffer[i++] = NorritecPacketSeqNo ;

            byte groupBit = group ? (byte)1 : (byte)0;
            // Bit 6 carries the group flag and bits 0–5 the destination count; a group packet with
            // 3 destinations gets 0x43.
            buffer[i++] = (byte)((groupBit << 6) | (byte)(dests.Length & 0x3F));//address = DestinationCount

            //Destination  先高位 后低位
            foreach (UInt16 d in dests)
            {
                // Each destination is written high byte first, so 0x1234 becomes 0x12, 0x34.
                buffer[i++] = (byte)(d >> 8);
                buffer[i++] = (byte)d;
            }

            //Net ID and return zigbee netID from data
            //四个byte的zigbee networkid 填0
            buffer[i++] = 0;
            buffer[i++] = 0;
            buffer[i++] = 0;
            buffer[i++] = 0;

            //Reply Command
            buffer[i++] = replydelay;
            // Command goes in the high nibble and reply mode in the low nibble; Router_Status
            // (0x03) with reply_set (0x1) gives 0x31.
            buffer[i++] = (byte)(((byte)cmd << 4) | (byte)reply);

            //write user data
            if (data != null)
            {
                foreach (byte d in data)
                {
                    buffer[i++] = d;
                }
            }

            //Checksum
            for (int j = 3; j < buffer.Length - 1; j++)
                checksum += buffer[j];

            // The checksum is the byte-wise sum, wrapping modulo 256, of everything from the
            // sequence number at index 3 through the last data byte; the start and length bytes
            // are left out. After the data, i points at the final slot. For example, bytes 0x01,
            // 0xFF, 0x03 sum to 0x103 and store 0x03.
            buffer[i] = checksum;
            return buffer;
        }

        //only one dest
        /// <summary>
        /// Generate a message for a single destination
        /// </summary>
        public static byte[] Generate(StartBit startbit, bool group, UInt16 dests, Command cmd, Reply reply, byte replydelay, Byte[] data) 
        {
            // Same layout as the array overload with the destination count fixed at one, so the
            // packet is always 14 bytes plus the data.
            int i = 0;
            byte TTL= 0x00;

            //TTL
            if (cmd == Command.Reply_Router_Status_Path)
                TTL = (byte)NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtTTL;
            else
                TTL = (byte)NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL;

            byte checksum = 0;
            int destsSize = 2;//dests = DestinationCount
            int dataSize = (data == null) ? 0 : (UInt16)data.Length;

            //including the users data
            UInt16 length = (UInt16)((destsSize + dataSize) + 12);//length to last add user data

            byte[] buffer = new byte[length];

            //第一个数据data>0界入栈  第二个入栈
            buffer[i] = (byte)startbit;
            buffer[i++] += TTL;

            //Length totalPacketSize exclude StartByte, LengthBytes
            buffer[i++] = (byte)(((length - 4) >> 8) & 0xff);
            buffer[i++] = (byte)((length - 4) & 0xff);

            //Norritec 连续packag增减
            NorritecPacketSeqNo++;
            if (NorritecPacketSeqNo > 0x20)
                NorritecPacketSeqNo = 0x00;
            buffer[i++] = NorritecPacketSeqNo;

            byte groupBit = group ? (byte)1 : (byte)0;
            // Group flag in bit 6 with a destination count of 1, so a group packet gets 0x41 and a
            // node packet 0x01.
            buffer[i++] = (byte)((groupBit << 6) | 0x01);//address = DestinationCount
            //Destination  先高位 后低位
            buffer[i++] = (byte)(dests >> 8);
            buffer[i++] = (byte)dests;

            //Net ID and return zigbee netID from data
            //四个byte的zigbee networkid 填0
            buffer[i++] = 0;
            buffer[i++] = 0;
            buffer[i++] = 0;
            buffer[i++] = 0;

            //Reply Command
            buffer[i++] = replydelay;
            buffer[i++] = (byte)(((byte)cmd << 4) | (byte)reply);

            //write user data
            if (data != null)
            {
                foreach (byte d in data)
                {
                    buffer[i++] = d;
                }
            }
            //Checksum
            for (int j = 3; j < buffer.Length - 1; j++)
            {              
                checksum += buffer[j];
            }
            // Same wrapping sum from index 3 as the array overload.
            buffer[i] = checksum;
            return buffer;
        }


        /// <summary>
        /// Generate a message for the first destsCount destinations
        /// </summary>
        public static byte[] GenerateSelected(StartBit stbit, bool group, UInt16[] dests, int destsCount, Command cmd,  Reply reply, byte replydelay, Byte[] data)
        {
            // Writes only dests[0] through dests[destsCount-1], and the header count is destsCount
            // rather than dests.Length, so the array may be longer than the part that is sent.
            int i = 0;
            byte checksum = 0;
            byte TTL = 0x00;

            //TTL
            if (cmd == Command.Reply_Router_Status_Path)
                TTL = (byte)NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtTTL;
            else
                TTL = (byte)NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL;
            int destsSize = destsCount * 2;//dests = DestinationCount
            int dataSize = (data == null) ? 0 : (UInt16)data.Length;

            //including the users data
            UInt16 length = (UInt16)((destsSize + dataSize) + 12);//length to last add user data

            byte[] buffer = new byte[length];

            //dataContent size = Length
            try
            {
                //第一个数据data>0界入栈  第二个入栈
                buffer[i] = (byte)stbit;
                buffer[i++] += TTL;

                //Length totalPacketSize exclude StartByte, LengthBytes
                buffer[i++] = (byte)(((length - 4) >> 8) & 0xff);
                buffer[i++] = (byte)((length - 4) & 0xff);

                //Norritec 连续packag增减
                NorritecPacketSeqNo++;
                if (NorritecPacketSeqNo > 0x20)
                    NorritecPacketSeqNo = 0x00;
                buffer[i++] = NorritecPacketSeqNo;

                byte groupBit = group ? (byte)1 : (byte)0; 
                // With destsCount 5 and no group the address byte is 0x05; a count above 63 keeps
                // only its low six bits.
                buffer[i++] = (byte)((groupBit << 6) | (byte)(destsCount & 0x3F));//注意 先计算（） //address = DestinationCount
                
                //Destination  先高位 后低位
                for (int j = 0; j < destsCount; j++)
                {
                    buffer[i++] = (byte)(dests[j] >> 8);//addsess 2byte
                    buffer[i++] = (byte)dests[j];
                }

                //Net ID and return zigbee netID from data
                //四个byte的zigbee networkid 填0
                buffer[i++] = 0;
                buffer[i++] = 0;
                buffer[i++] = 0;
                buffer[i++] = 0;

                //Reply Command
                buffer[i++] = replydelay;
                buffer[i++] = (byte)(((byte)cmd << 4) | (byte)reply);

                //write user data
                if (data != null)
                {
                    foreach (byte d in data)
                    {
                        buffer[i++] = d;
                    }
                }

                //Checksum
                for (int j = 3; j < buffer.Length - 1; j++)
                {
                    checksum += buffer[j];
                }
                
                buffer[i] = checksum;
                return buffer;
            }
            catch (Exception e)
            {
                // Any exception while laying out the buffer, such as destsCount exceeding
                // dests.Length, is logged and turns into a null return, so callers must check for
                // null.
                Debug.WriteLine("[Error]" + e);
                return null;
            }
        }

        /// <summary>
        /// Builds a flash-upload frame: start byte 0xF0 plus TTL, two length bytes, the flash
        /// command, the data and a checksum. It uses neither the sequence number nor any
        /// destinations.
        /// </summary>
        public static byte[] FlashGenerate(FlashUploadCommand cmd, Byte[] data)
        {
            int i = 0;
            byte checksum = 0;
            byte TTL = (byte)NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL; 
            // Five fixed bytes: start, two length bytes, command and checksum. With 4 data bytes
            // the buffer is 9 bytes and the length field is 5, which counts the command byte plus
            // the data and matches the Length - 1 that Parse uses for Data.
            int size = 5;
            int dataSize = (data == null) ? 0 : (UInt16)data.Length;

            UInt16 length = (UInt16)(size + dataSize);

            byte[] buffer = new byte[length];

            //第一个数据data>0界入栈  第二个入栈
            buffer[i] = (byte)StartBit.RouterFlashUploadStartBit;
            buffer[i++] += TTL;

            //Length totalPacketSize exclude StartByte, LengthBytes
            buffer[i++] = (byte)(((length - 4) >> 8) & 0xff);
            buffer[i++] = (byte)((length - 4) & 0xff);

            buffer[i++] = (byte)cmd;

            //write user data
            if (data != null)
            {
                foreach (byte d in data)
                {
                    buffer[i++] = d;
                }
            }

            //Checksum
            for (int j = 0; j < buffer.Length - 1; j++)
                checksum += buffer[j];
            // Unlike the routed packets, this checksum sums from index 0 and so also covers the
            // start and length bytes.
            buffer[i] = checksum;

            // Writes the finished frame as space-separated hex to the debug output.
            for (int j = 0; j < buffer.Length; j++)
                System.Diagnostics.Debug.Write(String.Format("{0:X2}", buffer[j]) + " ");

            System.Diagnostics.Debug.WriteLine("");
            return buffer;
        }
        /// <summary>
        /// A malformed hex string becomes an empty array, which then fails inside the byte parser
        /// and comes back as null.
        /// </summary>
        public static RFMessage Parse(string hexString)
        {
            // Two hex characters make one byte, e.g. "B00A" becomes {0xB0, 0x0A}.
            byte[] buffer = StringToByteArray(hexString);
            return Parse(buffer);
        }

        /// <summary>
        /// Returns null for netflood or mesh replies, for scan replies while RouterScanStop is set,
        /// and for a packet that cannot be read, whose exception is logged.
        /// </summary>
        public static RFMessage Parse(byte[] msg)
        {
            int p = 0;
            int i;
            // Scratch buffer for the 20-byte router name in the status-path case.
            byte[] tempbyte = new byte[20];


            LEDState[] state;
            RFMessage rfmsg = new RFMessage();
            // All three device objects exist before decoding starts, so every returned message has
            // non-null router, usbDongle and gateway.
            rfmsg.router = new Router();     //Router is class   including LED and ipAddress
            rfmsg.usbDongle = new USBDongle();
            rfmsg.gateway = new Gateway();

            try
            {
                // The low four bits (the TTL) are masked off to get the start bit.
                rfmsg.Stbit = (StartBit)(msg[p++] & 0xF0);
                if (rfmsg.Stbit == StartBit.RouterFlashUploadStartBit)
                {
                    // Flash frames carry no addressing: the length, the command byte, then Length
                    // - 1 data bytes and the checksum.
                    rfmsg.Length = (UInt16)((msg[p++] << 8) | msg[p++]);
                    rfmsg.FlashUploadCmd = (FlashUploadCommand)msg[p++];
                    
                    //need length -1 because exclude flashCommandbyte
                    rfmsg.Data = new byte[rfmsg.Length-1];
                    for (int j = 0; j < rfmsg.Data.Length; j++)
                        rfmsg.Data[j] = msg[p++];

                    rfmsg.Checksum = msg[p];
                    return rfmsg;
                }
                // Routed packet: a two-byte big-endian length follows the start byte.
                rfmsg.Length = (UInt16)((msg[p++] << 8) | msg[p++]); 
                // Skips the sequence-number byte at index 3.
                p++;
                // True only when the top two bits of the address byte are 01; the low six bits
                // give the destination count.
                rfmsg.IsGroup = (msg[p] >> 6) == 1;
                rfmsg.DestinationCount = (UInt16)(msg[p++] & 0x3F);
                rfmsg.Destination = new UInt16[rfmsg.DestinationCount];
                for (i = 0; i < rfmsg.Destination.Length; i++)
                {
                    rfmsg.Destination[i] = (UInt16)((msg[p++] << 8) | msg[p++]);
                }
                // Source node and group ids follow the destinations, each high byte first.
                rfmsg.SourceNodeID = (UInt16)((msg[p++] << 8) | msg[p++]);
                rfmsg.SourceGroupID = (UInt16)((msg[p++] << 8) | msg[p++]);

                //Norritec seqno
                p++;

                // One more byte has just been skipped; the command byte now splits into command
                // (high nibble) and reply mode (low nibble), so 0x31 reads as Router_Status with
                // reply_set.
                rfmsg.Cmd = (Command)(msg[p] >> 4);              
                rfmsg.reply = (Reply)(msg[p] & 0x0F);
                p++;

                //Reply is reply_netfloow or reply_mesh
                rfmsg.Data = new byte[rfmsg.Length - p + 3];          //Length simply last checksum data length    (m_Length = initLoc+2!!)
                // Data runs from just after the command byte to just before the checksum. With one
                // destination the command byte is at index 12 and p is 13, so Data holds Length -
                // 10 bytes. For Length 0x14 that is 10 bytes at indices 13–22, the checksum is at
                // 23, and the packet is Length + 4 = 24 bytes.
                for (i = 0; i < rfmsg.Data.Length; i++)
                {
                    rfmsg.Data[i] = msg[p++];
                }
                rfmsg.Checksum = msg[p];

                // This check runs only after Data has been copied, but before any device object is
                // filled.
                if (rfmsg.reply == Reply.reply_netflood || rfmsg.reply == Reply.reply_mesh)
                {
                    return null;
                }
                // Each command branch reads Data from offset 0 using its own fixed layout.
                // Commands without a case, such as Reply_Router_beacon, return the message with
                // only the header and Data filled.
                switch (rfmsg.Cmd) //Command
                {
                    case Command.GWLAN_Get_MACfind:
                        {
                            i = 0;
                            // Data layout is 4 IP bytes, 6 MAC bytes and a 3-byte port, 13 bytes
                            // in all; IP octets are written in decimal, e.g. 192.168.0.10.
                            rfmsg.gateway.IPAddress = rfmsg.Data[i] + "." + rfmsg.Data[i + 1] + "." + rfmsg.Data[i + 2] + "." + rfmsg.Data[i + 3]; 
                            i = i + 4;
                            // The MAC is kept twice: here as lowercase two-digit hex (0x0A gives
                            // "0a"), and in MacAddress as decimal (0x0A gives "10").
                            rfmsg.gateway.MacHexAddress = rfmsg.Data[i].ToString("x").PadLeft(2, '0') + "-" + rfmsg.Data[i + 1].ToString("x").PadLeft(2, '0') + "-" + rfmsg.Data[i + 2].ToString("x").PadLeft(2, '0') + "-" + rfmsg.Data[i + 3].ToString("x").PadLeft(2, '0') + "-" + rfmsg.Data[i + 4].ToString("x").PadLeft(2, '0') + "-" + (rfmsg.Data[i + 5]).ToString("x").PadLeft(2, '0');//Convert as 16hex
                            rfmsg.gateway.MacAddress = rfmsg.Data[i].ToString() + "-" + rfmsg.Data[i + 1].ToString() + "-" + rfmsg.Data[i + 2].ToString() + "-" + rfmsg.Data[i + 3].ToString() + "-" + rfmsg.Data[i + 4].ToString() + "-" + (rfmsg.Data[i + 5]).ToString();
                            i = i + 6;
                            // Three-byte big-endian port; the bytes 0x00 0x1F 0x90 give 8080.
                            rfmsg.gateway.TCPPort = rfmsg.Data[i] << 16 | rfmsg.Data[i + 1] << 8 | rfmsg.Data[i + 2];
                            i = i + 3;
                        }
                        break;
                    case Command.GWUSB_Get_Configure:
                    case Command.GWUSB_Set_Configure:
                        {
                            // The byte arrays and NodeId are set before the size check, so a short
                            // reply still yields zero-filled arrays and the source node id.
                            rfmsg.gateway.IPAddressByte = new byte[4];
                            rfmsg.gateway.SubnetMaskByte = new byte[4];
                            rfmsg.gateway.GatewayIpByte = new byte[4];
                            rfmsg.gateway.MacAddressByte = new byte[6];
                            rfmsg.gateway.MasterIpAddressByte = new byte[12];

                            i = 0;
                            rfmsg.gateway.NodeId = rfmsg.SourceNodeID;

                            // Replies with fewer than 50 Data bytes stop here, leaving the
                            // remaining gateway fields at their defaults.
                            if (rfmsg.Data.Length < 50)
                            {
                                break;
                            }

                            // Full layout: name 20, group 2, IP 4, mask 4, gateway 4, MAC 6, port
                            // 3, master field 12, master flag 1, channel 1, PAN id 2, Tx power 1,
                            // company id 20, 80 bytes in all; a read past the end of Data throws
                            // and ends in the catch. The name is decoded with Encoding.Default,
                            // then NULs are removed and whitespace trimmed.
                            rfmsg.gateway.Name = Encoding.Default.GetString(rfmsg.Data, i, 20).Replace("\0", "").Trim(); //Name[20]
                            i = i + 20;

                            rfmsg.gateway.GroupId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;

                            rfmsg.gateway.IPAddress = rfmsg.Data[i].ToString() + "." + rfmsg.Data[i + 1].ToString() + "." + rfmsg.Data[i + 2].ToString() + "." + rfmsg.Data[i + 3].ToString();
                            Debug.WriteLine(rfmsg.gateway.IPAddress);
                            for (int j = 0; j < 4; j++)
                                rfmsg.gateway.IPAddressByte[j] = rfmsg.Data[i + j];
                            i = i + 4;

                            rfmsg.gateway.SubnetMask = rfmsg.Data[i].ToString() + "." + rfmsg.Data[i + 1].ToString() + "." + rfmsg.Data[i + 2].ToString() + "." + rfmsg.Data[i + 3].ToString();
                            for (int j = 0; j < 4; j++)
                                rfmsg.gateway.SubnetMaskByte[j] = rfmsg.Data[i + j];
                            i = i + 4;

                            rfmsg.gateway.GatewayIp = rfmsg.Data[i].ToString() + "." + rfmsg.Data[i + 1].ToString() + "." + rfmsg.Data[i + 2].ToString() + "." + rfmsg.Data[i + 3].ToString();
                            for (int j = 0; j < 4; j++)
                                rfmsg.gateway.GatewayIpByte[j] = rfmsg.Data[i + j];
                            i = i + 4;

                            rfmsg.gateway.MacAddress = rfmsg.Data[i].ToString() + "-" + rfmsg.Data[i + 1].ToString() + "-" + rfmsg.Data[i + 2].ToString() + "-" + rfmsg.Data[i + 3].ToString() + "-" + rfmsg.Data[i + 4].ToString() + "-" + (rfmsg.Data[i + 5]).ToString();
                            for (int j = 0; j < 6; j++)
                                rfmsg.gateway.MacAddressByte[j] = rfmsg.Data[i + j];
                            i = i + 6;

                            rfmsg.gateway.TCPPort = rfmsg.Data[i] << 16 | rfmsg.Data[i + 1] << 8 | rfmsg.Data[i + 2];
                            i = i + 3;

                            // The MasterIp text is built from the first four of the twelve bytes,
                            // while MasterIpAddressByte keeps all twelve.
                            rfmsg.gateway.MasterIp = rfmsg.Data[i].ToString() + "." + rfmsg.Data[i + 1].ToString() + "." + rfmsg.Data[i + 2].ToString() + "." + rfmsg.Data[i + 3].ToString();
                            for (int j = 0; j < 12; j++)
                                rfmsg.gateway.MasterIpAddressByte[j] = rfmsg.Data[i + j];
                            i = i + 12;

                            rfmsg.gateway.IsMaster = false;
                            // Any non-zero flag byte marks the gateway as master.
                            if (rfmsg.Data[i] != 0)
                                rfmsg.gateway.IsMaster = true;
                            i = i + 1;

                            rfmsg.gateway.Channel = rfmsg.Data[i];
                            i = i + 1;

                            rfmsg.gateway.PandId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;

                            // Raw power bytes above 10 are read as signed: 0xF6 (246) becomes 246
                            // - 256 = -10 dBm, while 0 to 10 stay positive.
                            rfmsg.gateway.Txpower = rfmsg.Data[i];// Power(dbm) +10 to -40db display//short power
                            if (rfmsg.gateway.Txpower > 10)
                                rfmsg.gateway.Txpower = rfmsg.gateway.Txpower - 0x100;//-246
                            i = i + 1;

                            // The company id is decoded like the name: 20 bytes, NULs removed,
                            // whitespace trimmed.
                            rfmsg.gateway.CompanyId = Encoding.Default.GetString(rfmsg.Data, i, 20).Replace("\0", "").Trim(); //Name[20]
                            i = i + 20;
                        }
                        break;
                    case Command.Dongle_Get_Configure:
                    case Command.Dongle_Set_Configure:
                        {
                            i = 0;
                            // The dongle id comes from the packet header. Data holds name 20,
                            // group 2, channel 1, PAN id 2 and Tx power 1, 26 bytes in all.
                            rfmsg.usbDongle.NodeId = rfmsg.SourceNodeID;
                            rfmsg.usbDongle.Name = Encoding.Default.GetString(rfmsg.Data, i, 20).Replace("\0", "").Trim(); //Name[20]
                            i = i + 20;
                            rfmsg.usbDongle.GroupId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;
                            rfmsg.usbDongle.Channel = rfmsg.Data[i];
                            i = i + 1;
                            rfmsg.usbDongle.PandId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;
                            rfmsg.usbDongle.Txpower = rfmsg.Data[i];// Power(dbm) +10 to -40db display//short power
                            // Same signed conversion as for the gateway: 0xEC (236) becomes -20.
                            if (rfmsg.usbDongle.Txpower > 10)
                                rfmsg.usbDongle.Txpower = rfmsg.usbDongle.Txpower - 0x100;//-246
                            i = i + 1;
                        }
                        break;
                    case Command.Router_Set_Configure:
                    case Command.Router_Get_Configure:
                        {
                            i = 0;
                            // Unlike the other router branches, node and group ids here come from
                            // Data rather than the header. The layout is 32 bytes: ids 2+2, sound
                            // type, sound source, lamp layers, name 20, channel, PAN id 2, Tx
                            // power and TTL, with sound bytes cast directly to their enums.
                            rfmsg.router.NodeId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;
                            rfmsg.router.GroupId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;
                            rfmsg.router.SoundType = (SoundType)rfmsg.Data[i];
                            i = i + 1;
                            rfmsg.router.SoundSource = (SoundSource)rfmsg.Data[i];
                            i = i + 1;
                            rfmsg.router.LampLayerCount = rfmsg.Data[i];
                            i = i + 1;
                            rfmsg.router.Name = Encoding.Default.GetString(rfmsg.Data, i, 20).Replace("\0", "").Trim(); //Name[20]
                            i = i + 20;
                            rfmsg.router.Channel = rfmsg.Data[i];
                            i = i + 1;
                            rfmsg.router.PandId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;
                            rfmsg.router.TxPower = rfmsg.Data[i];// Power(dbm) +10 to -40db display//short power
                            if (rfmsg.router.TxPower > 10)
                                rfmsg.router.TxPower = rfmsg.router.TxPower - 0x100;//-246
                            i = i + 1;
                            rfmsg.router.TTL = rfmsg.Data[i];
                            i = i + 1;
                        }
                        break;
                    case Command.Router_Status:         //with led info
                    case Command.Router_Control:        //with led info
                    case Command.Router_Status_Push: //with led info push control only
                        {
                            i = 0;
                            // Byte 0 holds the LED on bits and byte 1 the blink bits, both decoded
                            // by ParseLEDStates; byte 2 is the playing sound number.
                            state = ParseLEDStates(rfmsg.Data[i], rfmsg.Data[i + 1]);
                            i = 2;
                            // Every status, control or push reply resets the router's alive count
                            // to the configured QCPCRtAliveCnt value.
                            rfmsg.router.AliveCount = NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtAliveCnt;
                            rfmsg.router.LedRed = state[0];
                            rfmsg.router.LedOrange = state[1];
                            rfmsg.router.LedGreen = state[2];
                            rfmsg.router.LedBlue = state[3];
                            rfmsg.router.LedWhite = state[4];
                            // Sound numbers above 5 are stored as 0, so 3 stays 3 and 9 becomes 0.
                            if(rfmsg.Data[i] <=5) //SoundRouterLayer5 is max 
                                rfmsg.router.PlayingSoundNumber = rfmsg.Data[i];
                            else
                                rfmsg.router.PlayingSoundNumber = 0;
                            i = i + 1;
                            
                        }
                        break;
                    case Command.Reply_Router_Status_Path:     //only reply with 
                    case Command.Router_Get_Status_Path_Scan:
                        {
                            // Path replies take node and group ids from the header. They carry a
                            // 37-byte Data block: LED on and blink, sound number, type, source,
                            // lamp layers, name 20, version 3, forwarder 2, priority, channel, PAN
                            // id 2, Tx power and TTL. Unlike the status branch, the sound number
                            // here is stored without the limit of 5.
                            rfmsg.router.forwarder = new UInt16[2];
                            i = 0;
                            rfmsg.router.NodeId = rfmsg.SourceNodeID;
                            rfmsg.router.GroupId = rfmsg.SourceGroupID;
                            rfmsg.router.AliveCount = NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtAliveCnt;

                            state = ParseLEDStates(rfmsg.Data[i], rfmsg.Data[i + 1]);
                            rfmsg.router.LedRed = state[0];
                            rfmsg.router.LedOrange = state[1];
                            rfmsg.router.LedGreen = state[2];
                            rfmsg.router.LedBlue = state[3];
                            rfmsg.router.LedWhite = state[4];
                            i = 2;
                            rfmsg.router.PlayingSoundNumber = rfmsg.Data[i];
                            i = i + 1;

                            // Enum.Parse receives the byte's decimal text, such as "2", and
                            // returns the enum value with that number; ToUpper leaves digits
                            // unchanged.
                            rfmsg.router.SoundType = (SoundType)Enum.Parse(typeof(SoundType), rfmsg.Data[i].ToString().ToUpper());  //byte to enum but sounttype is uppercase
                            i = i + 1;
                            rfmsg.router.SoundSource = (SoundSource)Enum.Parse(typeof(SoundSource), rfmsg.Data[i].ToString().ToUpper());
                            i = i + 1;
                            rfmsg.router.LampLayerCount = rfmsg.Data[i];
                            i = i + 1;

                            // The name is copied into tempbyte and has its NULs removed but is not
                            // trimmed, so any spaces remain.
                            for (int k = 0; k < 20; k++)
                                tempbyte[k] = rfmsg.Data[i + k];
                            rfmsg.router.Name = Encoding.Default.GetString(tempbyte).Replace("\0", "");//填充namebuffer
                            i = i + 20;
                            // Three bytes printed in decimal and joined with dots; for example, 1,
                            // 4, 0 gives "1.4.0".
                            rfmsg.router.version = rfmsg.Data[i] + "." + rfmsg.Data[i + 1] + "." + rfmsg.Data[i + 2]; //version 3byte                       
                            i = i + 3;
                            // The forwarder pair records the sending node first and the two-byte
                            // id taken from Data second.
                            rfmsg.router.forwarder[0] = rfmsg.SourceNodeID;
                            rfmsg.router.forwarder[1] = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);
                            i = i + 2;

                            rfmsg.router.ControlPriorityNum = rfmsg.Data[i];
                            i = i + 1;
                            rfmsg.router.Channel = rfmsg.Data[i];
                            i = i + 1;
                            rfmsg.router.PandId = (UInt16)(rfmsg.Data[i] << 8 | rfmsg.Data[i + 1]);//Pan id
                            i = i + 2;

                            rfmsg.router.TxPower = rfmsg.Data[i];// Power(dbm) +10 to -40db display//short power
                            if (rfmsg.router.TxPower > 10)
                                rfmsg.router.TxPower = rfmsg.router.TxPower - 0x100;//-246
                            i = i + 1;
                            rfmsg.router.TTL = rfmsg.Data[i];
                            i = i + 1;
                        }
                        break;
                }

                //Stop route_scan and ignore scanlist 
                if (RouterScanStop && (rfmsg.Cmd == Command.Reply_Router_Status_Path || rfmsg.Cmd == Command.Router_Get_Status_Path_Scan))
                {
                    // The flag is checked after decoding, so a scan reply is fully parsed even
                    // when it is then discarded.
                    return null; //route_scan Stop
                }

                return rfmsg;
            }
            catch (System.Exception exp)
            {
                // Out-of-range reads from a short packet or a short Data block land here.
                Debug.WriteLine("[Error] packet error!" + exp);
            }

            return null;
        }

        //Unique command continuously Send to ten packets but want stop routerscan 
        public static bool RouterScanStop = false ;
        /// <summary>
        /// Created on the first RouterScanIgnore call and reused afterwards; its Elapsed handler
        /// clears RouterScanStop.
        /// </summary>
        public static System.Timers.Timer timer;

        /// <summary>
        /// Opens or extends a 1.5-second window in which Parse discards scan replies. A call made
        /// while the timer runs restarts it, so the window ends 1.5 s after the last call.
        /// </summary>
        public static void RouterScanIgnore()
        {
            RouterScanStop = true;
            if (timer == null)
            {
                timer = new System.Timers.Timer();
                timer.Interval = 1500;                  //1.5秒間RouterScan応答データ破棄
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            }
            // 计时器是否已经开始
            if (timer.Enabled) //重新计时
            {
                timer.Stop();
                timer.Start();
            }
            else
            {
                timer.Start(); //开始计时
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread once the interval passes; it ends the ignore window and
        /// stops the timer so it fires once per RouterScanIgnore call.
        /// </summary>
        private static void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RouterScanStop = false;
            timer.Stop();
        }

        /// <summary>
        /// Turns the LED on byte and blink byte into five states, ordered red, orange, green, blue,
        /// white, using bits 4 down to 0. A set on bit gives state 1, otherwise 0, and a set blink
        /// bit replaces either with BLINK. For example, on 0x14 with blink 0x04 gives red 1, green
        /// BLINK and the rest 0.
        /// </summary>
        public static LEDState[] ParseLEDStates(byte ledOnOff, byte ledBlink)
        {
            LEDState[] states = new LEDState[5];

            states[0] = (LEDState)((ledOnOff & 0x10) == 0x10 ? 0x01 : 0x00);
            states[1] = (LEDState)((ledOnOff & 0x08) == 0x08 ? 0x01 : 0x00);
            states[2] = (LEDState)((ledOnOff & 0x04) == 0x04 ? 0x01 : 0x00);
            states[3] = (LEDState)((ledOnOff & 0x02) == 0x02 ? 0x01 : 0x00);
            states[4] = (LEDState)((ledOnOff & 0x01) == 0x01 ? 0x01 : 0x00);

            states[0] = (ledBlink & 0x10) == 0x10 ? LEDState.BLINK : states[0];
            states[1] = (ledBlink & 0x08) == 0x08 ? LEDState.BLINK : states[1];
            states[2] = (ledBlink & 0x04) == 0x04 ? LEDState.BLINK : states[2];
            states[3] = (ledBlink & 0x02) == 0x02 ? LEDState.BLINK : states[3];
            states[4] = (ledBlink & 0x01) == 0x01 ? LEDState.BLINK : states[4];

            return states;
        }

        #region Helper Function
        /// <summary>
        /// Reads the string as pairs of hex digits starting at even offsets, so "0aFF" gives {0x0A,
        /// 0xFF}. An odd length, a non-hex character or a null string throws inside the try and
        /// yields an empty array.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            byte[] bytes;
            try
            {
                bytes = Enumerable.Range(0, hex.Length)
                                 .Where(x => x % 2 == 0)
                                 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                                 .ToArray();

            }
            catch
            {
                bytes = new byte[0];
            }


            return bytes;
        }
        /// <summary>
        /// Produces uppercase hex without separators, so {0x0A, 0xFF} becomes "0AFF".
        /// </summary>
        public static string ByteToHexString(byte[] arr)
        {
            return BitConverter.ToString(arr).Replace("-", "");
        }

        /// <summary>
        /// Returns a new array holding a followed by b; neither input is changed.
        /// </summary>
        public static byte[] BytesCombine(byte[] a, byte[] b)
        {
            byte[] d = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, d, 0, a.Length);
            Buffer.BlockCopy(b, 0, d, a.Length, b.Length);
            return d;
        }
        #endregion

    }



    
}
