/*
 * Meter states; RunPending is 2, so Paused through BadFileSystem are 3 to 5.
 */
namespace BrireTo.SelmeVex.G4.Core {
    public enum MeterStates {
        Stopped,
        Running,
        RunPending = Running + 1,
        Paused,
        Storing,
        BadFileSystem,
    }
}
