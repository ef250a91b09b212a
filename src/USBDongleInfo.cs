using System;

namespace PrilaDex
{
    /// <summary>
    /// Incapsulates information about USB dongle
    /// </summary>
    public struct USBDongleInfo
    {
        /// <summary>
        /// Fields are internal so only this assembly can fill them; callers see read-only
        /// properties. A default instance has null PortName and Name and zero for every number.
        /// </summary>
        internal string portName;
        internal UInt16 dongleId;
        internal UInt16 groupId;
        internal string name;
        internal UInt16 panId;
        internal UInt16 channel;
        internal int txPower;
        /// <summary>
        /// The scan node is kept for internal use and no property exposes it.
        /// </summary>
        internal ScanNode scanNode;

        /// <summary>
        /// Gets the port name on which USB dongle can be accessed
        /// </summary>
        public string PortName
        {
            get
            {
                return this.portName; 
            }
        }

        /// <summary>
        /// Gets the ID of the USB dongle
        /// </summary>
        public ushort DongleId
        {
            get
            {
                return this.dongleId; 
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
        /// Unlike the UInt16 fields, transmit power is a signed int, so negative values can be
        /// stored.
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
