/*
 * Checks and converts data while a legacy audit is imported. Validators decide whether equipment
 * records and integer arrays hold usable values. Converters turn legacy date strings into second
 * counts from SlmConstants.Epoch and reshape flat legacy arrays into two-dimensional ones. New
 * record ids come from GetNewId, which advances the shared KeyBase counter and puts KeyToken in
 * the top 16 bits. The converters swallow parse and indexing failures, falling back to the current
 * time or leaving unfilled cells at zero, and disposal releases AUDitDS and AUDitDB once.
 */
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SelmeVex.LDCommon.Core;
using System;
using System.Data.OleDb;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        /// <summary>
        /// True as soon as any value exceeds baseLimit, so the loop stops at the first hit; an
        /// empty array gives false, e.g. {0, 0, 3} with the default limit gives true at k = 2.
        /// </summary>
        private bool ValidateIntValues(int[] values, int baseLimit = 0)
        {
            bool result = false;
            for (int k = 0; (k < values.Length) && (result == false); k++)
            {
                result |= values[k] > baseLimit;
            }
            return result;
        }

        private bool ValidateMeter(SlmInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber);
        }

        private bool ValidatePreamp(PreampInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber);
        }

        private bool ValidateMastoid(MastoidInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber);
        }

        /// <summary>
        /// Besides the three text fields, the microphone's Response must pass IsValidResponseArray.
        /// </summary>
        private bool ValidateMicrophone(MicrophoneInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber) &&
                   IsValidResponseArray(equip.Response);
        }

        private bool ValidateCalibrator(CalibratorInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber);
        }

        private bool ValidateAudiometer(AudiometerInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber);
        }

        /// <summary>
        /// Earphones carry a left and a right serial number, and both must be non-blank.
        /// </summary>
        private bool ValidateEarphone(EarphoneInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumberL) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumberR);
        }

        private bool ValidateVibrator(VibratorInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber);
        }

        private bool ValidateSpeaker(SpeakerInfo equip)
        {
            return !string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(equip.Model) &&
                   !string.IsNullOrWhiteSpace(equip.SerialNumber);
        }

        private enum ReceiverSetKey
        {
            /// <summary>
            /// Invalid is the first member, so a default or unassigned ReceiverSetKey reads as
            /// Invalid.
            /// </summary>
            Invalid,
            MastCoupMic,
            MastCoup,
            CoupMic,
            CoupOnly,
            MicOnly
        }

        private long GetNewId() { return GetNewId(KeyToken); }
        /// <summary>
        /// Each call through this or the parameterless overload advances the shared KeyBase before
        /// building the id, so ids from one token stay distinct.
        /// </summary>
        private long GetNewId(long keyToken)
        {
            long xlb = ++KeyBase;
            return GetNewId(keyToken, xlb);
        }

        private long GetNewId(long keyToken, long keyBase)
        {
            long xlmask = 0xFFFF;
            // Clears the top 16 bits of keyBase and puts keyToken there; bits of keyToken above 15
            // shift out of the long, e.g. keyToken 3, keyBase 5 gives 0x0003000000000005.
            return (keyBase & (~(xlmask << 48))) | (keyToken << 48);
        }

        private long GetUnixTimestamp() { return GetUnixTimestamp(DateTime.UtcNow); }
        private long GetUnixTimestamp(DateTime dt)
        {
            // Local or unspecified DateTime values are taken as local time and converted to UTC;
            // the integer division drops any fraction of a second.
            return (dt.ToUniversalTime() - SlmConstants.Epoch).Ticks / TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Gives a five-digit string from 10000 to 99999, as the upper bound of Next is exclusive.
        /// </summary>
        private string GetRandomSerialNumber() { return Rand.Next(10000, 100000).ToString(); }

        private long ConvertLegacyAuditDate(string legacyDate)
        {
            // If the string has fewer than three parts, the result stays the current time.
            long result = GetUnixTimestamp();
            DateTime dt = DateTime.Now;
            char[] tkns = new char[] { '-', '/' };
            // Parts are read as year, month, day, split on '-' or '/', so "2019-7-4" and
            // "2019/07/04" both give local midnight of 4 July 2019.
            string[] strs = legacyDate.Split(tkns);
            if (strs.Length >= 3)
            {
                int.TryParse(strs[0], out int yr);
                // Unparsable or out-of-range parts fall back to 1970, month 1 or day 1. A due date
                // may lie in a later year, up to the last one a DateTime holds.
                yr = (yr < 1970 || yr > DateTime.MaxValue.Year) ? 1970 : yr;
                int.TryParse(strs[1], out int mo);
                mo = (mo <= 0 || mo > 12) ? 1 : mo;
                int.TryParse(strs[2], out int da);
                da = (da <= 0 || da >= 32) ? 1 : da;
                // A day that passes the 1..31 check can still be invalid for the month, e.g.
                // "2019/02/30"; the constructor then throws, dt keeps DateTime.Now and the current
                // time is returned.
                try { dt = new DateTime(yr, mo, da); }
                catch (Exception) { }
                result = GetUnixTimestamp(dt);
            }
            return result;
        }

        private int[,] ConvertLegacyTestResults(int[] legacyResults, int dim1, int dim2)
        {
            int[,] results = new int[dim1, dim2];
            try {
                for (int i = 0; i < dim1; i++)
                {
                    for (int j = 0; j < dim2; j++)
                    {
                        // The legacy array is row-major, so with dim2 = 4 the cell i = 1, j = 2 is
                        // read from index 6.
                        int oldIndex = ((i * dim2) + j);
                        // The output cell is moved through _testTypeMap and _transTypeMap rather
                        // than kept at [i, j].
                        int indexTest = _testTypeMap[i];
                        int indexTrans = _transTypeMap[j];
                        switch (legacyResults[oldIndex])
                        {
                            // Legacy -1 becomes 6, 1 becomes 5, and 0, 99 or any other code
                            // becomes 0.
                            case -1:
                                results[indexTest, indexTrans] = 6;
                                continue;
                            case 1:
                                results[indexTest, indexTrans] = 5;
                                continue;
                            case 0:
                            case 99:
                            default:
                                results[indexTest, indexTrans] = 0;
                                continue;
                        }
                    }
                }
            }
            catch (Exception) { }
            return results;
        }

        private float[,] ConvertLegacyFftData(float[] legacyFftData, int dim1, int dim2)
        {
            float[,] results = new float[dim1, dim2];
            try {
                for (int i = 0; i < dim1; i++)
                {
                    for (int j = 0; j < dim2; j++)
                    {
                        int oldIndex = ((i * dim2) + j);
                        // Unlike the test results, FFT values keep their position and value; a
                        // failure again returns the partly filled array.
                        results[i, j] = legacyFftData[oldIndex];
                    }
                }
            }
            catch (Exception) { }
            return results;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The isDisposed guard makes repeated calls, including the finalizer's, do nothing
            // after the first.
            if (!isDisposed)
            {
                if (AUDitDS != null) { AUDitDS.Dispose(); AUDitDS = null; }
                if (AUDitDB != null) { AUDitDB.Dispose(); AUDitDB = null; }
                isDisposed = true;
            }
        }

        ~AuditImport() { Dispose(false); }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}
