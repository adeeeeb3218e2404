/*
 * License kinds; None is 0, the enum's default value.
 */
namespace BrireTo.SelmeVex.G4.Core {
    public enum LicenseType {
        None,
        Eval,
        HVM,
    }
}
