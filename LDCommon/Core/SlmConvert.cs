using System;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    /// <summary>
    /// Conversions of sound level meter values.
    /// </summary>
    public partial class SlmConvert
    {
        /// <summary>
        /// A level in dB as a voltage (amplitude) ratio: 10^(dB/20).
        /// </summary>
        public static float dBToVolts(float dB)
        {
            return (float)Math.Pow(10.0, dB / 20.0);
        }
    }
}
