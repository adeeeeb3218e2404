/*
 * Lists ldn and lden metrics, each followed by its period variants, numbered 0 to 6.
 */
using BrireTo.SelmeVex.LDCommon;

namespace BrireTo.SelmeVex.G4.Helpers {
    public enum CommunityNoiseMetric {
        ldn,
        ldnDay,
        ldnNight,
        lden,
        ldenDay,
        ldenEvening,
        ldenNight,
    }
}
