/*
 * Two property groups: Measurement is 0 and System is 1.
 */
namespace BrireTo.SelmeVex.G4.ViewModels {
    public enum PropertyType {
        Measurement,
        System,
    }
}
