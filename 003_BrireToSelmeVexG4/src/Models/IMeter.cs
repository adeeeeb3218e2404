/*
 * Meter contract: a type, a serial number, and GetJSON, which returns a bool and gives a JObject
 * through an out parameter.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.Models {
    public interface IMeter {
        MeterType MeterType { get; set; }
        string SerialNumber { get; set; }

        bool GetJSON(string command, byte[] body, string key, out JObject jsonObject);
    }
}
