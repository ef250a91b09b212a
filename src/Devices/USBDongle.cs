/*
 * Holds a USB dongle's name, ids and radio settings, which RFMessage.Parse fills from dongle
 * configure replies. It also keeps a private node-id list that GetCurrentScanNodeId walks
 * round-robin, returning 0 when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace PrilaDex.Devices
{
    public class USBDongle
    {

        public UInt16 GroupId { get; set; }
        public string Name { get; set; }
        public UInt16 DongleId { get; set; }
        public UInt16 NodeId { get; set; }

        public string ComPort { get; set; }
        public UInt16 PandId { get; set; }
        public byte Channel { get; set; }
        public int Txpower { get; set; }

        private List<UInt16> ScanNodelist = new List<UInt16>();
        private int ScanNodelistIdx = 0;
        public void ClearScanNodelist()
        {
            ScanNodelist.Clear();
        }

        public void AddScanNode(UInt16 nodeId)
        {
            Debug.WriteLine("AddScanNode = " + nodeId);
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
            // Returns the entry at the saved index and then advances it; with ids [3, 4, 8] calls
            // return 3, 4, 8, 3 and so on.
            return ScanNodelist.ToArray()[ScanNodelistIdx++];
        }

        public int GetScanNodeCount()
        {
            return ScanNodelist.Count;
        }
    }
}
