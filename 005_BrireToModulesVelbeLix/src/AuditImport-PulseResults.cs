/*
 * Imports pulse timing results from a legacy calibration record and records their pass/fail codes.
 * The entry method scans the five legacy transducer columns of the pulse row. Each column must be
 * allowed by the legacy matrix and carry a selected, non-aborted status. For such a column,
 * Pulse[j] is turned into a PulseResult through the single-item overload, which returns null
 * unless at least one timing or level field is non-zero.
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
        /// Pulse data has no side, so only the low byte of testResults[testSelectedIdx,
        /// transducerType] is written: 0x05 for passed, 0x06 for failed.
        /// </summary>
        private void AddPulseResults(AudCalContext db, TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            PulseResult item = null;
            int j = 0;
            int i = (int)LegacyTestType.Pulse; //transducer row number
            int transducerType = 0;
            int testSelectedIdx = (int)TestType.Pulse; //Pulse
            long date = GetUnixTimestamp();
            int idx = 0;

            j = 0;
            for (; j < 5; j++)
            {
                // Row i, column j of the flat legacy status array is index i * 5 + j.
                idx = i * 5 + j;

                //Pulse is currently only used by TDH-permanent in all rows.
                if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
                {
                    transducerType = _transTypeMap[j];
                    // If no transducer and receiver-set pair is mapped, the row is saved with
                    // those two ids unassigned.
                    bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                    //save Pulse result for TDH-permanent, left ear
                    if (j < calData.Pulse.Length)
                    {
                        item = AddPulseResults(calData.Pulse[j]);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transducerType;
                            item.CreatedOn = date;
                            item.LastModified = date;
                            if (savedToDb)
                            {
                                item.TransducerId = pair.transducerId;
                                item.ReceiverSetId = pair.receiverSetId;
                            }
                            db.PulseResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // Failed ORs in 0x06, passed ORs in 0x05, and other statuses clear the low
                        // byte; this runs even when the row was rejected.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x06 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x05 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF; //do Not Test or Error
                    }
                }
            }
        }
        /// <summary>
        /// Fields are copied one to one, with Level stored as PulseLevel, the two flags cast to int
        /// and the incidence angle fixed at zero.
        /// </summary>
        private PulseResult AddPulseResults(PulseData item)
        {
            PulseResult pr = null;
            if (ValidatePulseResults(item))
            {
                pr = new PulseResult
                {
                    Id = GetNewId(KeyToken),
                    RiseTime = item.RiseTime,
                    FallTime = item.FallTime,
                    OnTime = item.OnTime,
                    OffTime = item.OffTime,
                    PlateauTime = item.PlateauTime,
                    Overshoot = item.Overshoot,
                    PulseLevel = item.Level,
                    SetNumber = item.SetNumber,
                    Flag0 = (int)item.Flag0, 
                    Flag1 = (int)item.Flag1,
                    IncidenceAngle = (int)AppConstants.DomainList.IncidenceAngleType.Zero
                };
            }

            return pr;
        }
        private bool ValidatePulseResults(PulseData item)
        {
            // Accepts the data when any of the seven timing or level fields is non-zero. SetNumber
            // and the flags are not checked, so data with all seven at 0F but a non-zero SetNumber
            // is rejected.
            bool valid = false;
            valid = valid || item.FallTime != 0F;
            valid = valid || item.RiseTime != 0F;
            valid = valid || item.PlateauTime != 0F;
            valid = valid || item.Overshoot != 0F;
            valid = valid || item.OnTime != 0F;
            valid = valid || item.OffTime != 0F;
            valid = valid || item.Level != 0F;

            return valid;
        }
    }
}
