/*
 * Imports frequency measurements from a legacy calibration record, one row per transducer and
 * side, and packs each side's pass/fail code into the test's status word. The entry method scans
 * the five legacy transducer columns of the frequency row. It builds left results from HLfreq and
 * right results from HLfreqR, then makes a separate binaural pass for the TDH insert column using
 * HLfreqB. Each data set goes through the single-item overload, which validates the frequency
 * array and returns null on rejection. Only non-null rows are added to db.FrequencyResults, while
 * status bits are updated regardless.
 */
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.Modules.VelbeLix.Common;
using BrireTo.Modules.VelbeLix.DataAccess;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;
using System.Linq;

namespace BrireTo.Modules.VelbeLix
{
    partial class AuditImport
    {
        /// <summary>
        /// Status codes are packed per side in testResults[testSelectedIdx, transducerType]: left
        /// in the low byte, right in the second byte and binaural in the third, each 0x05 for
        /// passed or 0x06 for failed.
        /// </summary>
        private void AddFrequencyResults(AudCalContext db, TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            FrequencyResult item = null;
            int j = 0;
            int i = (int)LegacyTestType.Frequency; //transducer row number
            int transducerType = 0;
            int testSelectedIdx = (int)TestType.Frequency; //Frequency
            long date = GetUnixTimestamp();
            int idx = 0;

            j = 0;
            for (; j < 5; j++)
            {
                // Row i, column j of the flat legacy status array sits at i * 5 + j, and this one
                // status value drives both the left and the right update for the column.
                idx = i * 5 + j;

                //Binaural applies only to TDH foam-inserts
                if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
                {
                    transducerType = _transTypeMap[j];
                    // A missing map entry leaves TransducerId and ReceiverSetId unassigned; the
                    // row is still saved.
                    bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                    //save frequency result for the left face
                    if (j < calData.HLfreq.Length)
                    {
                        item = AddFrequencyResults(calData.HLfreq[j]);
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
                            db.FrequencyResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // Left side: failed ORs in 0x06, passed ORs in 0x05, and anything else
                        // clears the low byte only, leaving the right and binaural bytes
                        // untouched.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x06 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x05 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF; //do Not Test or Error
                    }

                    //save frequency result for the right face
                    if (j < calData.HLfreqR.Length)
                    {
                        item = AddFrequencyResults(calData.HLfreqR[j]);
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
                            db.FrequencyResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // Right side uses the second byte: failed ORs in 0x0600, passed ORs in
                        // 0x0500, and otherwise that byte is cleared. With a failed status and a
                        // starting value of 0, the left and right updates together give 0x0606.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0600 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0500 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF00; //do Not Test or Error
                    }
                }
            }

            //only TDH insert receivers receivers support Binaural tests.
            j = 2;
            // Column 2 is the same column the loop visited at j = 2, so the binaural block reads
            // the same matrix cell and the same status entry as that column's left and right
            // results.
            idx = i * 5 + j;

            //TDH-insert + Binaural tests
            if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
            {
                transducerType = _transTypeMap[j];
                bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                    //save single binaural TDH frequency result
                    item = AddFrequencyResults(calData.HLfreqB);
                // HLfreqB is a single data set, not indexed by column, so there is no length guard
                // before it is used.
                if (item != null)
                {
                    item.TestSuiteResult = tsr;
                    item.TestSuiteResultId = tsr.Id;
                    // The row's TransducerType is set to the TDH_Inserts constant, while the
                    // status word and SetTestSelected still use the type mapped from column 2.
                    item.TransducerType = (int)AppConstants.DomainList.TransducerType.TDH_Inserts;
                    item.SideTested = (int?)TestSide.Binaural;
                    item.CreatedOn = date;
                    item.LastModified = date;
                    if (savedToDb)
                    {
                        item.TransducerId = pair.transducerId;
                        item.ReceiverSetId = pair.receiverSetId;
                    }
                    db.FrequencyResults.Add(item);

                    //set (any) test-selected column flag if result is NOT subject to criteria.
                    SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                }

                // Binaural status goes in the third byte: failed ORs in 0x060000, passed ORs in
                // 0x050000, and otherwise that byte is cleared. A column failing left, right and
                // binaural, starting from 0, ends at 0x060606.
                testResults[testSelectedIdx, transducerType] =
                        ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x060000 :
                        ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x050000 :
                        testResults[testSelectedIdx, transducerType] & ~0xFF0000; //do Not Test or Error
            }
        }
        /// <summary>
        /// Returns null when the frequency array is rejected. The first two entries of Frequency
        /// are dropped before the array is converted to bytes, so a 10-entry array stores 8 values.
        /// The incidence angle is mapped from the legacy enum.
        /// </summary>
        private FrequencyResult AddFrequencyResults(HearingLevelData item)
        {
            FrequencyResult fr = null;
            if (ValidateFrequencyResults(item.Frequency))
            {
                fr = new FrequencyResult
                {
                    Id = GetNewId(KeyToken),
                    Frequency = item.Frequency.Skip(2).ToArray().ToByteArray(),
                    IsForehead = item.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)item.IncidenceAngle)
                };
            }

            return fr;
        }
        private bool ValidateFrequencyResults(float[] frequency)
        {
            bool valid = false;
            // A single check: the result is whatever ValidateFloatValues returns for the array
            // with 0F.
            valid = valid || ValidateFloatValues(frequency, 0F);
            return valid;
        }
    }
}
