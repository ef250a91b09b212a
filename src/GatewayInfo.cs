namespace PrilaDex
{
    /// <summary>
    /// Class that represents a gateway information.
    /// </summary>
    public struct GatewayInfo
    {
        #region Properties

        /// <summary>
        /// As a struct, every copy carries its own values; setting an internal member on a copy
        /// leaves the original unchanged.
        /// </summary>
        internal ushort groupId { get; set; }

        /// <summary>
        /// Gets the gateway's group ID.
        /// </summary>
        public ushort GroupId => this.groupId;

        internal string name { get; set; }

        /// <summary>
        /// Gets the gateway's name.
        /// </summary>
        public string Name => this.name;

        /// <summary>
        /// The public getter is spelled PandId; code reading this value must use that name.
        /// </summary>
        internal ushort panId { get; set; }

        /// <summary>
        /// Gets the gateway's PAN ID.
        /// </summary>
        public ushort PandId => this.panId;

        internal ushort channel { get; set; }

        /// <summary>
        /// Gets the gateway's channel.
        /// </summary>
        public ushort Channel => this.channel;

        internal int txPower { get; set; }

        /// <summary>
        /// Gets the gateway's transmit power.
        /// </summary>
        public int TxPower => this.txPower;

        /// <summary>
        /// Network addresses are kept as strings exactly as received, with no parsing or format
        /// check in this type.
        /// </summary>
        internal string ipAddress { get; set; }

        /// <summary>
        /// Gets the gateway's IP address.
        /// </summary>
        public string IpAddress => this.ipAddress;

        internal string subnetMask { get; set; }

        /// <summary>
        /// Gets the gateway's subnet mask.
        /// </summary>
        public string SubnetMask => this.subnetMask;

        internal string defaultGatewayAddress { get; set; }

        /// <summary>
        /// Gets the address of the gateway's default gateway.
        /// </summary>
        public string DefaultGatewayAddress => this.defaultGatewayAddress;

        internal string macAddress { get; set; }

        /// <summary>
        /// Gets the gateway's MAC address.
        /// </summary>
        public string MacAddress => this.macAddress;

        /// <summary>
        /// Default struct value is zero, which is not a usable listening port, so an unset value
        /// shows as zero.
        /// </summary>
        internal int tcpPortNumber { get; set; }

        /// <summary>
        /// Gets the gateway's TCP listening port.
        /// </summary>
        public int TCPPortNumber => this.tcpPortNumber;

        /// <summary>
        /// IsMaster, MasterIp and MasterPortNumber describe the master cloud server link and belong
        /// together.
        /// </summary>
        internal bool isMaster { get; set; }

        /// <summary>
        /// Indicates if gateway is master
        /// </summary>
        public bool IsMaster => this.isMaster;

        internal string masterIp { get; set; }

        /// <summary>
        /// Master cloud server IP address
        /// </summary>
        public string MasterIp => this.masterIp;

        internal int masterPortNumber { get; set; }

        /// <summary>
        /// Master cloud server port number
        /// </summary>
        public int MasterPortNumber => this.masterPortNumber;

        /// <summary>
        /// These two are plain fields rather than properties. CompanyId is exposed read-only just
        /// below.
        /// </summary>
        internal string companyId;
        /// <summary>
        /// A reference held in a struct: copies of the struct share the same ScanNode, so its node
        /// list and cursor are shared across copies.
        /// </summary>
        internal ScanNode scanNode;
        public string CompanyId => this.companyId;
        #endregion
    }
}
