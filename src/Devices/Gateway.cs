/*
 * Holds one gateway's identity, LAN and radio settings as plain properties. RFMessage.Parse fills
 * these from gateway configure replies and MAC-find replies. IP, mask, gateway and MAC values are
 * kept both as display strings and as raw byte arrays. A private list of node ids is filled with
 * AddScanNode and then walked round-robin by repeated GetCurrentScanNodeId calls, each call
 * handing out the next id and wrapping back to the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaDex.Devices
{
    public class Gateway
    {
        public bool ConnectEnable { get; set; }
        public UInt16 GroupId { get; set; }
        public string Name { get; set; }
        public UInt16 NodeId { get; set; }
        public ConnType ConnectionType { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string GatewayIp { get; set; }
        public string MacAddress { get; set; }
        public string MacHexAddress { get; set; }
        public int HttpPort { get; set; }
        public bool IsMaster { get; set; }
        public string ComPort { get; set; }

        public int TCPPort { get; set; }
        public string SerialNumber { get; set; }
      
        public string MasterIp { get; set; }
        public UInt16 PandId { get; set; }
        public byte Channel { get; set; }
        /// <summary>
        /// Parse stores a signed dBm value here: raw bytes above 10 are read as negative, e.g. 0xF6
        /// becomes -10.
        /// </summary>
        public int Txpower { get; set; }

        //IPaddr setting
        public byte[] IPAddressByte { get; set; }
        public byte[] SubnetMaskByte { get; set; }
        public byte[] GatewayIpByte { get; set; }
        public byte[] MacAddressByte { get; set; }
        /// <summary>
        /// Parse allocates and copies 12 bytes here, while MasterIp is built from only the first
        /// four of them.
        /// </summary>
        public byte[] MasterIpAddressByte { get; set; }

        public string CompanyId { get; set; }

        #region scanlist
        private List<UInt16> ScanNodelist = new List<UInt16>();
        /// <summary>
        /// Position of the next id to hand out; Clear and Remove leave it alone, so
        /// GetCurrentScanNodeId resets it to 0 once it runs past the end.
        /// </summary>
        private int ScanNodelistIdx = 0;
        public void ClearScanNodelist()
        {
            ScanNodelist.Clear();
        }

        public void AddScanNode(UInt16 nodeId)
        {
            ScanNodelist.Add(nodeId);
        }

        public bool RemoveScanNode(UInt16 nodeId)
        {
            return ScanNodelist.Remove(nodeId);
        }

        public UInt16 GetCurrentScanNodeId()
        {
            if (ScanNodelist == null) return 0;
            if (ScanNodelist.Count == 0) return 0;
            if (ScanNodelistIdx >= ScanNodelist.Count)
            {
                ScanNodelistIdx = 0;
            }
            // Post-increment returns the current entry and advances, so with ids [5, 7] successive
            // calls return 5, 7, 5, 7.
            return ScanNodelist.ToArray()[ScanNodelistIdx++];
        }

        public int GetScanNodeCount()
        {
            return ScanNodelist.Count;
        }
        #endregion

    }
}
