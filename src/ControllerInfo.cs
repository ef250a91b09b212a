using System;

namespace PrilaDex
{
    /// <summary>
    /// Incapsulates information about controller
    /// </summary>
    public struct ControllerInfo
    {
        /// <summary>
        /// Being a struct, every assignment copies the record, and setting a field on one copy
        /// leaves the others unchanged.
        /// </summary>
        internal string address;
        internal UInt16 groupId;
        internal string name;
        internal UInt16 panId;
        internal UInt16 channel;
        internal int txPower;
        /// <summary>
        /// Held for internal use only, with no public getter.
        /// </summary>
        internal ScanNode scanNode;

        /// <summary>
        /// Gets the SMAC address of found controller
        /// </summary>
        public string Address
        {
            get
            {
                return this.address; 
            }
        }

        /// <summary>
        /// Gets the group ID to which controller belongs to
        /// </summary>
        public ushort GroupId
        {
            get
            {
                return this.groupId; 
            }
        }

        /// <summary>
        /// Gets the name of the controller
        /// </summary>
        public string Name
        {
            get
            {
                return this.name; 
            }
        }

        /// <summary>
        /// Gets the PAN ID of the netwrok on which controller is located
        /// </summary>
        public UInt16 PandId
        {
            // The property is spelled PandId, so callers must use that name.
            get
            {
                return this.panId; 
            }
        }

        /// <summary>
        /// Gets the radio channel
        /// </summary>
        public UInt16 Channel
        {
            get
            {
                return this.channel; 
            }
        }


        /// <summary>
        /// This is signed, unlike the other numeric fields, so it can hold negative values.
        /// </summary>
        public int TxPower
        {
            get
            {
                return this.txPower;
            }
        }
    }
}
