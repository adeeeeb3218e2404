/*
 * Connection kinds; Offline is value 0 and so the default.
 */
namespace BrireTo.SelmeVex.G4.Core {
    public enum ConnectionTypes {
        Offline,
        Direct,
        USB,
        TCPIP,
        Serial,
        Analog,
    }
}
