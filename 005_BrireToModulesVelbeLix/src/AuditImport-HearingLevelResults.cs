/*
 * Imports hearing level results from a legacy calibration record for the left, right and binaural
 * cases and packs their pass/fail codes into the test's status word. The entry method scans the
 * five legacy transducer columns of the hearing level row, then makes a binaural pass for column
 * 2. The single-item overload picks HLfreq, HLfreqR or HLfreqB by side and converts the measured
 * SPL to hearing levels through ConvertMeasuredSplToHearingLevel. It copies the selected levels
 * into a fixed-size array and validates all three before building a row. Rejected data yields null
 * and no row, but status bits are still written.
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
        /// testResults[testSelectedIdx, transducerType] holds left status in the low byte, right in
        /// the second and binaural in the third, using 0x05 for passed and 0x06 for failed.
        /// </summary>
        private void AddHearingLevelResults(AudCalContext db, TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            HearingLevelResult item = null;
            int j = 0;
            int i = (int)LegacyTestType.HearingLevel; //transducer row number
            int transducerType = 0;
            int testSelectedIdx = (int)TestType.HearingLevel; //HearingLevel
            long date = GetUnixTimestamp();
            int idx = 0;

            j = 0;
            for (; j < 5; j++)
            {
                // There are five status entries per legacy row, so row i, column j is at i * 5 +
                // j, and that one value drives both sides of the column.
                idx = i * 5 + j;

                //Binaural applies only to TDH foam-inserts
                if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
                {
                    transducerType = _transTypeMap[j];
                    // Without a map entry the row is still added; only TransducerId and
                    // ReceiverSetId stay unassigned.
                    bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                    //save Hearing Level result for the left face
                    if (j < calData.HLfreq.Length)
                    {
                        // The guard checks HLfreq's length because the overload indexes HLfreq[j]
                        // for the left side.
                        item = AddHearingLevelResults(calData, j, TestSide.Left);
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
                            db.HearingLevelResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // Left: failed ORs in 0x06, passed ORs in 0x05, and other statuses clear
                        // the low byte only.
                        testResults[testSelectedIdx, transducerType] =
                                ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x06 :
                                ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x05 :
                                testResults[testSelectedIdx, transducerType] & ~0xFF; //do Not Test or Error
                    }

                    //save Hearing Level result for the right face
                    if (j < calData.HLfreqR.Length)
                    {
                        // The right side is read from HLfreqR[j], which the guard above has
                        // bounded.
                        item = AddHearingLevelResults(calData, j, TestSide.Right);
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
                            db.HearingLevelResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }
                        // The right side uses the second byte the same way; a column that fails on
                        // both sides, starting from 0, becomes 0x0606.
                        testResults[testSelectedIdx, transducerType] =
                                ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0600 :
                                ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0500 :
                                testResults[testSelectedIdx, transducerType] & ~0xFF00; //do Not Test or Error
                    }
                }
            }

            //only TDH insert receivers receivers support Binaural tests.
            j = 2;
            // Column 2 repeats the loop's j = 2 check, so the binaural row shares that column's
            // matrix cell and status entry.
            idx = i * 5 + j;

            //TDH-insert + Binaural tests
            if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
            {
                transducerType = _transTypeMap[j];
                bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                //save single binaural TDH Hearing Level result 
                item = AddHearingLevelResults(calData, j, TestSide.Binaural);
                if (item != null)
                {
                    item.TestSuiteResult = tsr;
                    item.TestSuiteResultId = tsr.Id;
                    // The stored TransducerType is the TDH_Inserts constant, while the status word
                    // and SetTestSelected use the type mapped from column 2.
                    item.TransducerType = (int)AppConstants.DomainList.TransducerType.TDH_Inserts;
                    item.SideTested = (int?)TestSide.Binaural;
                    item.CreatedOn = date;
                    item.LastModified = date;
                    if (savedToDb)
                    {
                        item.TransducerId = pair.transducerId;
                        item.ReceiverSetId = pair.receiverSetId;
                    }
                    db.HearingLevelResults.Add(item);

                    //set test-selected flag if result is NOT subject to criteria.
                    SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                }
                // Binaural status sits in the third byte: failed ORs in 0x060000, passed ORs in
                // 0x050000, and other statuses clear it. A column failing left, right and binaural
                // ends at 0x060606.
                testResults[testSelectedIdx, transducerType] =
                        ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x060000 :
                        ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x050000 :
                        testResults[testSelectedIdx, transducerType] & ~0xFF0000; //do Not Test or Error
            }
        }
        /// <summary>
        /// Any side other than Left or Right, such as Binaural, reads HLfreqB and ignores trans for
        /// the data lookup, though trans is still passed to the SPL conversion.
        /// </summary>
        private HearingLevelResult AddHearingLevelResults(CalData calData, int trans, TestSide side)
        {
            HearingLevelResult item = null;

            HearingLevelData hearlevData = (side == TestSide.Left) ? calData.HLfreq[trans] : (side == TestSide.Right) ? calData.HLfreqR[trans] : calData.HLfreqB;

            //convert SLM spl to calculated hearing level using calibration table
            float[] hlvl = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.HearingLevel, side, hearlevData.MeasuredSpl);

            // SelectedHL is copied into an array of exactly NUMTOTFREQS ints: longer input is cut
            // off and shorter input leaves trailing zeros. If only 9 values are supplied and
            // NUMTOTFREQS is larger, every slot from index 9 on stays 0.
            int[] shl = new int[AuditConstants.NUMTOTFREQS];
            for (int i = 0; i < AuditConstants.NUMTOTFREQS && i < hearlevData.SelectedHL.Length; i++)
                shl[i] = hearlevData.SelectedHL[i];

            // Accepted when ValidateFloatValues accepts the measured SPL or the converted levels,
            // or when ValidateIntValues accepts the selected levels.
            if (ValidateHearingLevelResults(hearlevData.MeasuredSpl, hlvl, shl))
            {
                // All three arrays drop their first two entries before being stored as bytes; the
                // conversion above has already used the full measured SPL array.
                item = new HearingLevelResult
                {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = hearlevData.MeasuredSpl.Skip(2).ToArray().ToByteArray(),
                    HearingLevel = hlvl.Skip(2).ToArray().ToByteArray(),
                    SelectedHL = shl.Skip(2).ToArray().ToByteArray(),
                    IsForehead = hearlevData.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)hearlevData.IncidenceAngle)
                };
            }

            return item;
        }
        private bool ValidateHearingLevelResults(float[] measuredSpl, float[] hearingLevel, int[] selectedHL)
        {
            bool valid = false;
            valid = valid || ValidateFloatValues(measuredSpl, 0F);
            valid = valid || ValidateFloatValues(hearingLevel, 0F);
            valid = valid || ValidateIntValues(selectedHL, 0);

            return valid;
        }
    }
}
