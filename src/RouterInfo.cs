using LiteDB;

namespace PrilaDex
{
    /// <summary>
    /// Class that represents a router information.
    /// </summary>
    public class RouterInfo
    {
        #region properties

        /// <summary>
        /// LiteDB document id for this record; kept internal so callers only read the public
        /// getters.
        /// </summary>
        internal ObjectId RouterInfoId { get; set; }

        /// <summary>
        /// Each internal lowercase member is the writable backing for the public read-only property
        /// of the same name beneath it.
        /// </summary>
        internal ushort nodeId { get; set; } = 0;

        /// <summary>
        /// Gets the router node's ID.
        /// </summary>
        public ushort NodeId => nodeId;

        internal ushort groupId { get; set; } = 0;

        /// <summary>
        /// Gets the router group's ID.
        /// </summary>
        public ushort GroupId => groupId;

        internal string name { get; set; } = null;

        /// <summary>
        /// Gets the router's name.
        /// </summary>
        public string Name => name;

        internal ushort panId { get; set; } = 0;

        /// <summary>
        /// Gets the router's PAN ID.
        /// </summary>
        public ushort PanId => panId;

        internal ushort channel { get; set; } = 0;

        /// <summary>
        /// Gets the router's channel.
        /// </summary>
        public ushort Channel => channel;

        /// <summary>
        /// Minus one marks a transmit power that has not been read yet, since zero could be a real
        /// setting.
        /// </summary>
        internal int txPower { get; set; } = -1;

        /// <summary>
        /// Gets the router's transmit power.
        /// </summary>
        public int TxPower => txPower;

        /// <summary>
        /// UNKNOWN stays until the router reports its sound settings.
        /// </summary>
        internal SoundType soundType { get; set; } = SoundType.UNKNOWN;

        /// <summary>
        /// Gets the router's sound type.
        /// </summary>
        public SoundType SoundType => soundType;

        internal SoundSource soundSource { get; set; } = SoundSource.UNKNOWN;

        /// <summary>
        /// Gets the router's sound source.
        /// </summary>
        public SoundSource SoundSource => soundSource;

        /// <summary>
        /// Zero means no lamp layer count has been set yet.
        /// </summary>
        internal ushort lampLayerCount { get; set; } = 0;

        /// <summary>
        /// Gets the Router's lamp layer count.
        /// </summary>
        public ushort LampLayerCount => lampLayerCount;
        
        #endregion
    }
}
