/*
 * Imports linearity results from a legacy calibration record for the left and right sides of each
 * allowed transducer and records their pass/fail codes. The entry method scans the five legacy
 * transducer columns of the linearity row. For each side whose data reports a frequency above
 * zero, it asks the single-item overload for a row. That overload expands the measured SPL array
 * with ExpandLinearitySplArray and converts it to hearing levels with
 * ConvertMeasuredSplToHearingLevel. It then validates both arrays, copies the scalar settings, and
 * returns null on rejection.
 */
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.Modules.VelbeLix.Common;
using BrireTo.Modules.VelbeLix.DataAccess;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;

namespace BrireTo.Modules.VelbeLix
{
    partial class AuditImport
    {
        /// <summary>
        /// Left status is packed into the low byte and right status into the second byte of
        /// testResults[testSelectedIdx, transducerType], as 0x05 for passed and 0x06 for failed.
        /// </summary>
        private void AddLinearityResults(AudCalContext db, TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            LinearityResult item = null;
            int j = 0;
            int i = (int)LegacyTestType.Linearity; //transducer row number
            int transducerType = 0;
            int testSelectedIdx = (int)TestType.Linearity; //Linearity
            long date = GetUnixTimestamp();
            int idx = 0;

            j = 0;
            for (; j < 5; j++)
            {
                // The legacy status array has five entries per row, so row i, column j is index i
                // * 5 + j.
                idx = i * 5 + j;

                //Linearity is currently only used by TDH-permanent in all rows.
                if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
                {
                    transducerType = _transTypeMap[j];
                    // A legacy transducer missing from _transReceiverSetMap still gets its row,
                    // just without TransducerId and ReceiverSetId.
                    bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                    //save Linearity result for TDH-permanent, left side
                    if (j < calData.Linearity.Length && calData.Linearity[j].Frequency > 0f)
                    {
                        // Reaching here requires a Frequency above 0f. A side with Frequency 0
                        // skips both the row and the status update below, so its status byte keeps
                        // its prior value.
                        item = AddLinearityResults(calData, j, TestSide.Left);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transducerType;
                            item.SideTested = (int?)TestSide.Left;
                            item.CreatedOn = date;
                            item.LastModified = date;
                            if (savedToDb)
                            {
                                item.TransducerId = pair.transducerId;
                                item.ReceiverSetId = pair.receiverSetId;
                            }
                            db.LinearityResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // Failed ORs in 0x06, passed ORs in 0x05, and any other status clears the
                        // low byte only.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x06 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x05 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF; //do Not Test or Error
                    }

                    //save Linearity result for TDH-permanent, right side
                    if (j < calData.LinearityR.Length && calData.LinearityR[j].Frequency > 0f)
                    {
                        item = AddLinearityResults(calData, j, TestSide.Right);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transducerType;
                            item.SideTested = (int?)TestSide.Right;
                            item.CreatedOn = date;
                            item.LastModified = date;
                            if (savedToDb)
                            {
                                item.TransducerId = pair.transducerId;
                                item.ReceiverSetId = pair.receiverSetId;
                            }
                            db.LinearityResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // The right side uses the second byte: a failed right and a passed left,
                        // starting from 0, give 0x0605.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0600 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0500 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF00; //do Not Test or Error
                    }
                }
            }
        }
        /// <summary>
        /// Any side other than Left reads LinearityR, so only Left and Right are meaningful here.
        /// </summary>
        private LinearityResult AddLinearityResults(CalData calData, int trans, TestSide side)
        {
            LinearityResult item = null;

            LinearityData linearity = (side == TestSide.Left) ? calData.Linearity[trans] : calData.LinearityR[trans];

            // Unlike the other result types, the expanded SPL and hearing level arrays are stored
            // whole, with no leading entries dropped.
            float[] mspl = ExpandLinearitySplArray(linearity.MeasuredSpl);

            //convert SLM spl to calculated hearing level using calibration table
            float[] hlvl = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.Linearity, side, mspl);

            if (ValidateLinearityResults(mspl, hlvl))
            {
                // MaxLevel, dBstep and TestType are cast to int, and the incidence angle is fixed
                // at zero.
                item = new LinearityResult
                {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = mspl.ToByteArray(),
                    HearingLevel = hlvl.ToByteArray(),
                    AccumulatedError = linearity.AcumError,
                    Frequency = linearity.Frequency,
                    NoiseFloor = linearity.NoiseFloor,
                    dBMaxLevel = (int)linearity.MaxLevel,
                    dBStep = (int)linearity.dBstep,
                    TestType = (int)linearity.TestType,
                    IncidenceAngle = (int)AppConstants.DomainList.IncidenceAngleType.Zero
                };
            }

            return item;
        }
        private bool ValidateLinearityResults(float[] measuredSpl, float[] hearingLevel)
        {
            bool valid = false;
            // The data is accepted if ValidateFloatValues accepts either array; the second call is
            // skipped once the first succeeds.
            valid = valid || ValidateFloatValues(measuredSpl, 0F);
            valid = valid || ValidateFloatValues(hearingLevel, 0F);

            return valid;
        }
    }
}
