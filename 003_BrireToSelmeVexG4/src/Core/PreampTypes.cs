/*
 * Preamp choices numbered from 0, PRM831 first and Direct last.
 */
namespace BrireTo.SelmeVex.G4.Core {
    public enum PreampTypes {
        PRM831,
        PRM2103,
        P426A12,
        Direct,
    }
}
