/*
 * Meter model choices numbered from 0, starting with Model831C.
 */
namespace BrireTo.SelmeVex.G4.Views {
    public enum MeterModelTypes {
        Model831C,
        Model831,
        ModelLxT,
        ModelLxTSE,
        ModelHVM200,
        ModelHVM100,
    }
}
