/*
 * Event handler delegate that takes a sender and a TimeUpdateEventArgs.
 */
namespace BrireTo.SelmeVex.G4.Utilities {
    public delegate void TimeUpdates(object sender, TimeUpdateEventArgs e);
}
