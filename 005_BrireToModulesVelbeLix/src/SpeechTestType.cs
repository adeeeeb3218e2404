/*
 * Five speech test sources valued 0 to 4, so Count is 5.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum SpeechTestType
    {
        Mic,
        ExternalA,
        ExternalB,
        Noise,
        White,
        Count
    }
}
