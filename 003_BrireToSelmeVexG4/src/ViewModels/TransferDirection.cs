/*
 * Transfer direction: ToMeter is 0, the default, and ToPc is 1.
 */
namespace BrireTo.SelmeVex.G4.ViewModels {
    public enum TransferDirection {
        ToMeter,
        ToPc,
    }
}
