namespace PrilaDex
{
    /// <summary>
    /// Mobile device information
    /// </summary>
    public struct MobileInfo
    {
        #region Properties

        /// <summary>
        /// Mobile device ID
        /// </summary>
        public string MobileId { get; set; }

        /// <summary>
        /// Mobile device password
        /// </summary>
        public string MobilePassword { get; set; }

        /// <summary>
        /// Mobile alram is enable
        /// </summary>
        public bool MobileAlarmEnable { get; set; }

        /// <summary>
        /// Mobile alarm - led red
        /// </summary>
        public bool MobileAlarmRed { get; set; }

        /// <summary>
        /// Mobile alarm - led orange
        /// </summary>
        public bool MobileAlarmOrange { get; set; }

        /// <summary>
        /// Mobile alarm - led green
        /// </summary>
        public bool MobileAlarmGreen { get; set; }

        /// <summary>
        /// Mobile alarm - led blue
        /// </summary>
        public bool MobileAlarmBlue { get; set; }

        /// <summary>
        /// Mobile alarm - led white
        /// </summary>
        public bool MobileAlarmWhite { get; set; }

        /// <summary>
        /// Mobile alarm sound
        /// </summary>
        public bool MobileAlarmSound { get; set; }

        #endregion
    }
}
