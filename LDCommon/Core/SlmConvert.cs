using System;
using BrireTo.SelmeVex.LDCommon.Legacy;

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

        /// <summary>
        /// The meter type of a model name as the meter reports it (sModel): "831C" before "831",
        /// "LxT2"/"LxTII" before "LxT"; otherwise the name of a MeterType, else Unknown.
        /// </summary>
        public static MeterType GetMeterTypeFromModel(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return MeterType.Unknown;
            }
            string m = model.Trim();
            if (m.Contains("831C"))
            {
                return MeterType.M831C;
            }
            if (m.Contains("831"))
            {
                return MeterType.M831;
            }
            if (m.Contains("LxT2") || m.Contains("LxTII"))
            {
                return MeterType.LxTII;
            }
            if (m.Contains("LxT"))
            {
                return MeterType.LxT;
            }
            if (Enum.TryParse(m, true, out MeterType type) && Enum.IsDefined(typeof(MeterType), type) && !int.TryParse(m, out _))
            {
                return type;
            }
            return MeterType.Unknown;
        }
    }
}
