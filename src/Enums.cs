/*
 * Declares three enums whose members carry explicit integer values.
 */
namespace PrilaDex
{
    /// <summary>
    /// With no zero member, default(SoundType) matches no named value.
    /// </summary>
    public enum SoundType { UNKNOWN = -1, SPEAKER = 1, BUZZER = 2 }
    public enum SoundSource { UNKNOWN = -1, NONE = 0, WS = 1, WP = 2, WM = 3, WA = 4, WB = 5 }

    public enum ScanMethod
    {
        GROUP = 0,
        ALL = 1,
    }
}
