/*
 * Abstract IMeter base that stores a meter type and serial number as auto-properties and leaves
 * GetJSON to subclasses, which return a bool and a JObject through an out parameter.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.Models
{
    public abstract class HLDConnection : IMeter
    {
        public MeterType MeterType
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public abstract bool GetJSON(string command, byte[] body, string key, out JObject jsonObject);
    }
}
