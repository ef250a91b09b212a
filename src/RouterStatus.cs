namespace PrilaDex
{
    /// <summary>
    /// Class that represents a router status.
    /// </summary>
    public class RouterStatus
    {
        #region properties

        /// <summary>
        /// Gets the router red LED state status.
        /// </summary>
        public LEDState Red { get; set; } = LEDState.OFF;

        /// <summary>
        /// Gets the router orange LED state status.
        /// </summary>
        public LEDState Orange { get; set; } = LEDState.OFF;

        /// <summary>
        /// Gets the router green LED state status.
        /// </summary>
        public LEDState Green { get; set; } = LEDState.OFF;

        /// <summary>
        /// Gets the router blue LED state status.
        /// </summary>
        public LEDState Blue { get; set; } = LEDState.OFF;

        /// <summary>
        /// Gets the router white LED state status.
        /// </summary>
        public LEDState White { get; set; } = LEDState.OFF;

        /// <summary>
        /// Gets the router sound status.
        /// <para>- 0: OFF (No sound)</para>
        /// <para>- 1 to 32: Index of the current sound in playback</para>
        /// </summary>
        public ushort SoundNumber { get; set; } = 0;

        #endregion
    }
}
