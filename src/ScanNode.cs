using System.Collections.Generic;

namespace PrilaDex
{
    /// <summary>
    /// Node scan settings
    /// </summary>
    internal class ScanNode
    {
        /// <summary>
        /// Clear all scan node list
        /// </summary>
        /// <returns>Clear result</returns>
        public bool ClearScanNodelist()
        {
            // False tells the caller there was no list to clear, not that it was already empty.
            if (this.ScanNodelist != null)
            {
                this.ScanNodelist.Clear();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Add scan node
        /// </summary>
        /// <param name="nodeId">Scan node id</param>
        /// <returns>Add node result</returns>
        public bool AddScanNode(ushort nodeId)
        {
            // Keeps the list free of duplicates so each node is polled once per cycle. This method
            // assumes the list is not null, unlike the clear and count methods.
            if (!this.ScanNodelist.Contains(nodeId))
            {
                this.ScanNodelist.Add(nodeId);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Remove scan node
        /// </summary>
        /// <param name="nodeId">Scan node id</param>
        /// <returns>Remove result</returns>
        public bool RemoveScanNode(ushort nodeId)
        {
            if (this.ScanNodelist.Contains(nodeId)) return this.ScanNodelist.Remove(nodeId);
            else return false;
        }

        /// <summary>
        /// Get current scan node id
        /// </summary>
        /// <returns>0: No list or Err, >0: current scan node id</returns>
        public ushort GetCurrentScanNodeId()
        {
            // Zero doubles as the "nothing to scan" signal, so node id 0 cannot be told apart from
            // an empty or missing list.
            if (ScanNodelist == null) return 0;      // ScanNodelist not exist
            else if (ScanNodelist.Count == 0) return 0;   // No scan node in list

            // The cursor can sit past the end after removals or after the last node was returned;
            // wrapping here keeps the index in range before reading.
            if (this.ScanNodelistIdx >= ScanNodelist.Count) // Reach to the end of list
            {
                ScanNodelistIdx = 0;         // Start point
            }
            // Returns the node at the cursor, then advances it, so repeated calls cycle through
            // the list. With nodes {5, 9}, calls return 5, 9, 5. The cursor is not moved by add or
            // remove, so a shrinking list is caught by the wrap check above.
            return ScanNodelist.ToArray()[ScanNodelistIdx++];
        }

        /// <summary>
        /// Get how many nodes in scan list
        /// </summary>
        /// <returns>Number of node in list</returns>
        public int GetScanNodeCount()
        {
            if (ScanNodelist != null) return ScanNodelist.Count;
            else return 0;
        }

        #region variables
        /// <summary>
        /// List saves nodes that need to scan
        /// </summary>
        internal List<ushort> ScanNodelist = new List<ushort>();

        /// <summary>
        /// Represent index of current scan node in the list
        /// </summary>
        internal int ScanNodelistIdx = 0;

        #endregion
    }
}
