using System;
using System.Linq;
using System.Xml.Serialization;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One entry of the calibration history log. Entries read again from a meter are equal (==) to
    /// the ones already logged, so the log keeps each calibration once.
    /// </summary>
    public class Calibration : IEquatable<Calibration>
    {
        public Calibration()
        {
        }

        /// <summary>
        /// An entry from a meter's calibration history. <paramref name="standardLevel"/> is the level
        /// of the calibrator the entry was made with, 0 when the meter does not record one.
        /// </summary>
        public Calibration(CalibrationType type, string preampName, string meterModel, string serialNumber, CalData2_t calData, float standardLevel)
        {
            CalibrationType = type;
            PreampName = preampName;
            MeterModel = meterModel;
            SerialNumber = serialNumber;
            PreampType = (PreampType)calData.preampType;
            CalibrationDate = calData.calibrationDate;
            CalibrationScale = calData.calibrationScale;
            CalibrationOffset = calData.calibrationOffset;
            CalibrationLevel = standardLevel;

            if (calData.bins > 0 && calData.spectralData != null)
            {
                SpectralData = calData.spectralData.Take(Math.Min(calData.bins, calData.spectralData.Length)).ToArray();
            }
        }

        #region Stored values

        public CalibrationType CalibrationType { get; set; }

        public string MeterModel { get; set; } = string.Empty;

        public string SerialNumber { get; set; } = string.Empty;

        public string PreampName { get; set; } = string.Empty;

        public PreampType PreampType { get; set; }

        /// <summary>Seconds after SlmConstants.Epoch.</summary>
        public int CalibrationDate { get; set; }

        public float CalibrationScale { get; set; }

        /// <summary>Level of the calibrator (dB).</summary>
        public float CalibrationLevel { get; set; }

        /// <summary>Offset (dB) the calibration found.</summary>
        public float CalibrationOffset { get; set; }

        /// <summary>Worked out from the other entries of the same meter and preamp.</summary>
        public float Deviation { get; set; }

        /// <summary>Band levels (dB) measured during the calibration; none for most entries.</summary>
        public float[] SpectralData { get; set; }

        #endregion

        #region Derived values (not stored)

        /// <summary>Model and serial number, e.g. "LxT 1234": the meter the entry belongs to.</summary>
        [XmlIgnore]
        public string ModelSerialKey => MeterModel + " " + SerialNumber;

        [XmlIgnore]
        public int Bins => SpectralData?.Length ?? 0;

        [XmlIgnore]
        public bool SpectralDataAvailable => Bins > 0;

        #endregion

        #region Equality

        public bool Equals(Calibration other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return CalibrationType == other.CalibrationType &&
                   CalibrationDate == other.CalibrationDate &&
                   PreampType == other.PreampType &&
                   string.Equals(MeterModel, other.MeterModel) &&
                   string.Equals(SerialNumber, other.SerialNumber) &&
                   string.Equals(PreampName, other.PreampName) &&
                   CalibrationScale.Equals(other.CalibrationScale) &&
                   CalibrationLevel.Equals(other.CalibrationLevel) &&
                   CalibrationOffset.Equals(other.CalibrationOffset);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Calibration);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)CalibrationType;
                hash = hash * 397 ^ CalibrationDate;
                hash = hash * 397 ^ (int)PreampType;
                hash = hash * 397 ^ (MeterModel?.GetHashCode() ?? 0);
                hash = hash * 397 ^ (SerialNumber?.GetHashCode() ?? 0);
                return hash;
            }
        }

        public static bool operator ==(Calibration left, Calibration right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(Calibration left, Calibration right)
        {
            return !(left == right);
        }

        #endregion
    }
}
