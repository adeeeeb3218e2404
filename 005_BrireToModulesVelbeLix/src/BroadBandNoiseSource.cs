/*
 * Three noise sources valued 0 to 2, with Count (3) as their number.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum BroadBandNoiseSource
    {
        WhiteNoise,
        ExternalA,
        ExternalB,
        Count
    }
}
