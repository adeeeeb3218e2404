/*
 * Frequency range choices 0 to 3, with None as zero.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum FrequencyRange
    {
        None,           // 0
        F125,           // 1
        F250,           // 2
        F500            // 3        
    }
}
