/*
 * Talks to a gateway's HTTP service by calling Parse Server style cloud functions. RestRequest
 * builds each request to /parse/functions/<name> with fixed headers and an optional JSON body.
 * GetGatewayConfig reads the gateway settings from the JSON result into a Gateway.
 * SetGatewayConfig packs the settings into a 50-byte block and wraps it with protocol into a
 * framed RF packet. It then sends the plain fields and the packet as hex in one request and reads
 * back the stored settings. protocol also advances the sequence counter held in RFMessage, which
 * every caller shares.
 */
using PrilaDex.Devices;
using System;
using System.Diagnostics;
using System.Text;

using Newtonsoft.Json;
using RestSharp;
using System.Net;
using Newtonsoft.Json.Linq;

namespace PrilaDex.Connections
{
    class HTTPComm
    {
        private const string API_KEY = "YOUR_REST_API_KEY";
        private const string APPLICATION_ID = "YOUR_APPLICATION_ID";

        /// <summary>
        /// A new RestClient is built for every call. The body is attached only when jsonParameters
        /// is not null, so GetConfig goes out with an empty body. The response is returned as it
        /// is, and callers read its Content whatever the status code.
        /// </summary>
        private static IRestResponse RestRequest(string ipAddress, int portNumber, Method method, string functionName, string jsonParameters)
        {
            var client = new RestClient("http://" + ipAddress + ":" + portNumber + "/parse/functions/" + functionName);
            var request = new RestRequest(method);

            request.AddHeader("cache-control", "no-cache");
            request.AddHeader("x-parse-rest-api-key", API_KEY);
            request.AddHeader("x-parse-application-id", APPLICATION_ID);
            request.AddHeader("content-type", "application/json");

            if (jsonParameters != null)
                request.AddParameter("application/json", jsonParameters, ParameterType.RequestBody);

            return client.Execute(request);
        }

        /// <summary>
        /// Expects a body of the form {"result": {...}} holding the gateway fields. Only a
        /// JsonReaderException from a body that is not JSON is caught and turned into null. Any
        /// other failure, such as a missing field or a non-numeric port or group id, is thrown to
        /// the caller.
        /// </summary>
        public static Gateway GetGatewayConfig(string ipAddress, int portNumber)
        {
            IRestResponse response = RestRequest(ipAddress, portNumber, Method.POST, "GetConfig", null);

            string body = response.Content;
            try
            {
                JObject json = JObject.Parse(body);

                Gateway gw = new Gateway();
                var result = json["result"];


                if (((JValue)result["IPAddress"]).ToString() != null)
                {
                    gw.IPAddress = ((JValue)result["IPAddress"]).ToString();

                }
                else
                    gw.IPAddress = "";

                if (((JValue)result["SubnetMask"]).ToString() != null)
                    gw.SubnetMask = ((JValue)result["SubnetMask"]).ToString();
                else
                    gw.SubnetMask = "";

                if (((JValue)result["GatewayIp"]).ToString() != null)
                    gw.GatewayIp = ((JValue)result["GatewayIp"]).ToString();
                else
                    gw.GatewayIp = "";

                if (((JValue)result["MacAddress"]).ToString() != null)
                {
                    // The MAC arrives as colon-separated hex octets and is stored as
                    // dash-separated decimal: "0A:1B:FF:00:01:02" becomes "10-27-255-0-1-2", the
                    // form SetGatewayConfig splits on '-'. Fewer than six parts throws.
                    string[] macString = ((JValue)result["MacAddress"]).ToString().Split(':');
                    gw.MacAddress = Convert.ToInt16(macString[0], 16).ToString() + "-"
                                                   + Convert.ToInt16(macString[1], 16).ToString() + "-"
                                                   + Convert.ToInt16(macString[2], 16).ToString() + "-"
                                                   + Convert.ToInt16(macString[3], 16).ToString() + "-"
                                                   + Convert.ToInt16(macString[4], 16).ToString() + "-"
                                                   + Convert.ToInt16(macString[5], 16).ToString();
                }
                else
                    gw.MacAddress = "";

                if (((JValue)result["TCPPort"]).ToString() != null)
                    gw.TCPPort = Convert.ToUInt16(((JValue)result["TCPPort"]).ToString());
                else
                    gw.TCPPort = 0;


                if (((JValue)result["Name"]).ToString() != null)
                    gw.Name = ((JValue)result["Name"]).ToString();
                else
                    gw.Name = "";

                if (((JValue)result["GroupId"]).ToString() != null)
                    gw.GroupId = Convert.ToUInt16(((JValue)result["GroupId"]).ToString());
                else
                    gw.GroupId = 0;

                // MasterIp is optional. A missing key makes the cast yield null and ToString
                // throw, this inner catch swallows that, and MasterIp stays unset.
                try
                {
                    if (((JValue)result["MasterIp"]).ToString() != null)
                        gw.MasterIp = ((JValue)result["MasterIp"]).ToString();
                }
                catch
                {

                }

                // HttpPort and the connection type are fixed here and are not read from the
                // response.
                gw.HttpPort = 80;
                gw.ConnectionType = ConnType.GATEWAY_LAN;

                return gw;
            }
            catch (JsonReaderException e)
            {
                Debug.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// The gateway gets the settings twice in one request: as separate JSON fields and as a
        /// hex-encoded packet built by protocol. A null Name, IPAddress, SubnetMask, GatewayIp or
        /// MacAddress throws before anything is sent. The reply is parsed as in GetGatewayConfig,
        /// and a body that is not JSON gives null.
        /// </summary>
        public static Gateway SetGatewayConfig(string ipAddress, int portNumber, Gateway gw)
        {
            int pos = 0;
            // Block layout: the name from byte 0, the group id big-endian at bytes 10-11, then
            // from byte 12 the IP (4), subnet (4), gateway (4), MAC (6), TCP port (3) and master
            // IP (4), ending at byte 36. The remaining bytes stay zero.
            byte[] data = new byte[50];
            byte[] nameBytes = Encoding.Default.GetBytes(gw.Name);
            for (int i = 0; i < data.Length; i++)
                data[i] = 0x00;
            // Name bytes use the system default encoding. Bytes 10 and 11 are written afterwards,
            // so they always hold the group id, and a name longer than 50 bytes throws.
            for (int x = 0; x < nameBytes.Length; x++)
                data[x] = nameBytes[x];
            // Group id 258 (0x0102) is stored as 0x01, 0x02.
            data[10] = (byte)(gw.GroupId >> 8);
            data[11] = (byte)(gw.GroupId);
            pos += 12;

            // Each address must have four dot-separated decimal parts in 0..255. Otherwise the
            // indexing or Convert.ToByte throws before anything is sent.
            string[] ip = gw.IPAddress.Split('.');
            string[] subnet = gw.SubnetMask.Split('.');
            string[] gateway = gw.GatewayIp.Split('.');
            // The MAC is expected as six decimal octets separated by dashes, the form produced by
            // GetGatewayConfig.
            string[] mac = gw.MacAddress.Split('-');
            // MasterIp is optional; without one the master IP bytes stay zero.
            string[] master = (gw.MasterIp ?? "0.0.0.0").Split('.');
            string[] serial = new string[] { "" };
            if (gw.SerialNumber != null)
                serial = gw.SerialNumber.Split('-');

            //IP
            data[pos] = Convert.ToByte(ip[0].ToString());
            data[pos + 1] = Convert.ToByte(ip[1].ToString());
            data[pos + 2] = Convert.ToByte(ip[2].ToString());
            data[pos + 3] = Convert.ToByte(ip[3].ToString());
            pos += 4;
            //Subnet
            data[pos] = Convert.ToByte(subnet[0].ToString());
            data[pos + 1] = Convert.ToByte(subnet[1].ToString());
            data[pos + 2] = Convert.ToByte(subnet[2].ToString());
            data[pos + 3] = Convert.ToByte(subnet[3].ToString());
            pos += 4;
            //Gateway
            data[pos] = Convert.ToByte(gateway[0].ToString());
            data[pos + 1] = Convert.ToByte(gateway[1].ToString());
            data[pos + 2] = Convert.ToByte(gateway[2].ToString());
            data[pos + 3] = Convert.ToByte(gateway[3].ToString());
            pos += 4;
            //MAC Address
            data[pos] = Convert.ToByte(mac[0].ToString());
            data[pos + 1] = Convert.ToByte(mac[1].ToString());
            data[pos + 2] = Convert.ToByte(mac[2].ToString());
            data[pos + 3] = Convert.ToByte(mac[3].ToString());
            data[pos + 4] = Convert.ToByte(mac[4].ToString());
            data[pos + 5] = Convert.ToByte(mac[5].ToString());
            pos += 6;
            //TCP Port
            data[pos] = (byte)((gw.TCPPort & 0xff0000) >> 16);
            data[pos + 1] = (byte)((gw.TCPPort & 0x00ff00) >> 8);
            data[pos + 2] = (byte)(gw.TCPPort & 0x0000ff);
            pos += 3;
            //MasterIp

            data[pos] = Convert.ToByte(master[0].ToString());
            data[pos + 1] = Convert.ToByte(master[1].ToString());
            data[pos + 2] = Convert.ToByte(master[2].ToString());
            data[pos + 3] = Convert.ToByte(master[3].ToString());

            // pos was not advanced past the master IP, so this fill covers bytes 37 to 45.
            for (int i = 0; i < 9; i++)
                data[pos + i + 4] =  0x00;
            // Uses one zero destination and the set-configure command with a serial reply. With 50
            // data bytes the packet is 64 bytes long.
            byte[] payload = protocol(RFMessage.StartBit.GatewayStartBit, false,
                                                    new UInt16[1], RFMessage.Command.GWUSB_Set_Configure,
                                                    RFMessage.Reply.reply_serial, 0, data);
            // A field is added only when it is set (a non-null string or a non-zero number), and
            // each is followed by a comma. Message is always appended last, so the object stays
            // well-formed. Only Name is escaped, through JsonConvert.ToString; the other strings
            // are inserted raw, and GroupId and TCPPort go out as quoted strings.
            string SetConfigData = "{";

            if (gw.IPAddress != null)
                SetConfigData += "\"IPAddress\": \"" + gw.IPAddress + "\",";
            if (gw.SubnetMask != null)
                SetConfigData += "\"SubnetMask\": \"" + gw.SubnetMask + "\",";
            if (gw.GatewayIp != null)
                SetConfigData += "\"GatewayIp\": \"" + gw.GatewayIp + "\",";
            if (gw.Name != null)
                SetConfigData += "\"Name\": " + JsonConvert.ToString(gw.Name) + ",";
            if (gw.GroupId != 0)
                SetConfigData += "\"GroupId\": \"" + gw.GroupId.ToString() + "\",";
            if (gw.MasterIp != null)
                SetConfigData += "\"MasterIp\": \"" + gw.MasterIp + "\",";
            if (gw.TCPPort != 0)
                SetConfigData += "\"TCPPort\": \"" + gw.TCPPort.ToString() + "\",";

            // The packet bytes become uppercase hex with BitConverter's dashes removed: 0x02, 0xAB
            // becomes "02AB".
            SetConfigData += "\"Message\": \"" + BitConverter.ToString(payload).Replace("-", "") + "\"";
            SetConfigData += "}";
            Debug.WriteLine(SetConfigData);

            var response = RestRequest(ipAddress, portNumber, Method.POST, "SetConfig",  SetConfigData);
            string body = response.Content;

            Debug.WriteLine("content.ToString()" + body.ToString());
            try
            {



                JObject json = JObject.Parse(body.ToString());
                Gateway updated = new Gateway();
                Debug.WriteLine(body);
                var result = json["result"];



                if (((JValue)result["IPAddress"]).ToString() != null)
                    updated.IPAddress = ((JValue)result["IPAddress"]).ToString();
                updated.SubnetMask = ((JValue)result["SubnetMask"]).ToString();
                updated.GatewayIp = ((JValue)result["GatewayIp"]).ToString();
                updated.Name = ((JValue)result["Name"]).ToString();
                // Unlike GetGatewayConfig, these fields get no defaults, so a missing key throws
                // to the caller. Only MasterIp is read with ?., so a missing MasterIp becomes
                // null.
                updated.GroupId = Convert.ToUInt16(((JValue)result["GroupId"]).ToString());
                updated.TCPPort = Convert.ToUInt16(((JValue)result["TCPPort"]).ToString());
                updated.MasterIp = ((JValue)result["MasterIp"])?.ToString();

                Debug.WriteLine("Gateway IPAddress : " + updated.IPAddress);
                Debug.WriteLine("Gateway SubnetMask : " + updated.SubnetMask);
                Debug.WriteLine("Gateway GatewayIp : " + updated.GatewayIp);
                Debug.WriteLine("Gateway Name : " + updated.Name);
                Debug.WriteLine("Gateway GroupId : " + updated.GroupId);
                Debug.WriteLine("Gateway MasterIp : " + updated.MasterIp);
                Debug.WriteLine("Gateway tcpport : " + updated.TCPPort);
                return updated;
            }
            catch (JsonReaderException e)
            {
                Debug.WriteLine(e);
                return null;
            }
        }

        /// <summary>
        /// Frame: a start byte, two big-endian length bytes holding the total minus 4, a sequence
        /// byte, a mode/destination-count byte, two bytes per destination, five auxiliary bytes, a
        /// command/reply byte, the data and a checksum byte. The fixed part is 12 bytes. For one
        /// destination and 50 data bytes: 2 + 50 + 12 = 64 bytes, and the length field holds 60
        /// (0x00, 0x3C).
        /// </summary>
        public static byte[] protocol(
          RFMessage.StartBit         startbit,
          bool      group,
           UInt16[] dests,
      RFMessage.Command cmd,
       RFMessage.Reply reply,
                  byte           replydelay,
                  byte[]        data)
        {
            int pos = 0;
            byte checksum = 0;

            int destsize = (UInt16)((UInt16)dests.Length * 2);
            UInt16 datasize = (data == null ? (UInt16)0 : (UInt16)data.Length);

            UInt16 totlen = (UInt16)(destsize + datasize + 12);
            byte[] payload = new byte[totlen];

            payload[pos++] = (byte)startbit;
            payload[pos++] = (byte)((totlen - 4) >> 8);
            payload[pos++] = (byte)((totlen - 4) & 0xff);

            // The counter is incremented before use and reset to 0 once it passes 32, so every
            // packet carries a value from 0 to 32, and 32 is followed by 0.
            RFMessage.NorritecPacketSeqNo++;
            if (RFMessage.NorritecPacketSeqNo > 32)
                RFMessage.NorritecPacketSeqNo = 0;

            Debug.WriteLine("NorritecPacketSeqNo = " + RFMessage.NorritecPacketSeqNo);
            payload[pos++] = RFMessage.NorritecPacketSeqNo;

            // Bit 6 is the group flag and bits 0-5 hold the destination count masked to six bits.
            // One destination with group true gives 0x41.
            byte modedest = (byte)((group ? 1 : 0) << 6 |
                    (dests.Length & 0x3f));

            payload[pos++] = modedest;

            foreach (UInt16 u in dests)
            {
                payload[pos++] = (byte)(u >> 8);
                payload[pos++] = (byte)(u);
            }

            // 보조 메시지(반복,주파수, replydelay)
            payload[pos++] = 0;
            payload[pos++] = 0;
            payload[pos++] = 0;
            payload[pos++] = 0;
            payload[pos++] = replydelay;

            // The command goes in the high nibble and the reply type in the low nibble.
            payload[pos++] = (byte)((byte)cmd << 4 | (byte)reply);

            if (data != null)
            {
                foreach (byte b in data)
                {
                    payload[pos++] = b;
                }
            }

            // Adds every byte from the sequence byte at index 3 up to the one before the checksum.
            // The sum is kept in a byte, so only its low 8 bits remain, and the start and length
            // bytes are left out.
            for (int i = 3; i < payload.Length - 1; i++)
                checksum += payload[i];

            // pos has reached the last index here, which was left free for the checksum.
            payload[pos] = checksum;
            return payload;
        }
    }
}
