/*
 * Causes for a stopped audio stream; Unknown is 0, the default.
 */
namespace BrireTo.SelmeVex.G4.Models {
    public enum AudioStreamKillCause {
        Unknown,
        SettingsChanged,
        StreamEndedNicely,
        StreamEndedBadly,
        ConnectionClosed,
    }   
}
