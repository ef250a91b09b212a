using LiteDB;

namespace PrilaDex
{
    /// <summary>
    /// NorriTecAPI configuration
    /// </summary>
    internal class NorriTecAPIConfig
    {
        #region Variables

        /// <summary>
        /// Control id
        /// </summary>
        public ObjectId NorriTecAPIConfigId { get; set; }

        /// <summary>
        /// Scan durantion in second (1~60s)
        /// </summary>
        /// <example>10 = 10s</example>
        public uint ScanDurationSec { get; set; } = 0;

        /// <summary>
        /// TTL when sending RF packet
        /// </summary>
        public ushort TTL { get; set; } = 8;

        /// <summary>
        /// Scan RF method
        /// </summary>
        public ScanMethod ScanMethod { get; set; } = ScanMethod.GROUP;

        /// <summary>
        /// How many times send RF packet (Number = 0: means unlimite)
        /// </summary>
        public ushort SendNumber { get; set; } = 4;
        #endregion
    }
}
