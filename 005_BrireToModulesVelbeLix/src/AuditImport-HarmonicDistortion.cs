/*
 * Imports harmonic distortion measurements from a legacy calibration record for the left and right
 * sides of each allowed transducer and records their pass/fail codes. The entry method scans the
 * five legacy transducer columns of the distortion row, reading Distortion for the left side and
 * DistortionR for the right. It hands each data set to the single-item overload, which validates
 * seven arrays and returns null on rejection. That overload also converts each harmonic from a
 * level into a value relative to the fundamental via ConvertHarmonicDistortionToPercentage, and
 * drops the first two entries of every stored array. Status bits are written whether or not a row
 * was built.
 */
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.Modules.VelbeLix.Common;
using BrireTo.Modules.VelbeLix.DataAccess;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;
using System.Linq;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        /// <summary>
        /// Left status goes in the low byte and right status in the second byte of
        /// testResults[testSelectedIdx, transducerType]; no binaural byte is written for
        /// distortion.
        /// </summary>
        private void AddHarmonicDistortionResults(AudCalContext db, TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            DistortionResult item = null;
            int j = 0;
            int i = (int)LegacyTestType.HarmonicDistortion; //transducer row number
            int transducerType = 0;
            int testSelectedIdx = (int)TestType.HarmonicDistortion; //Harmonic Distortion
            long date = GetUnixTimestamp();
            int idx = 0;

            j = 0;
            for (; j < 5; j++)
            {
                // The flat legacy status array has five entries per row, so row i, column j is i *
                // 5 + j, and both sides of a column share this one status.
                idx = i * 5 + j;

                //Harmonic Distortion is currently only used by TDH-permanent in all rows.
                if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
                {
                    transducerType = _transTypeMap[j];
                    // If the legacy transducer is not in _transReceiverSetMap, the result is saved
                    // without TransducerId and ReceiverSetId being set.
                    bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                    //save HarmonicDistortion result for TDH-permanent, left side
                    if (j < calData.Distortion.Length)
                    {
                        item = AddHarmonicDistortionResults(calData.Distortion[j]);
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
                            db.DistortionResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // Failed ORs in 0x06, passed ORs in 0x05, and any other status clears only
                        // the low byte.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x06 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x05 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF; //do Not Test or Error
                    }

                    //save HarmonicDistortion result for TDH-permanent, right side
                    if (j < calData.DistortionR.Length)
                    {
                        item = AddHarmonicDistortionResults(calData.DistortionR[j]);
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
                            db.DistortionResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // The same codes are shifted into the second byte; a passed left side and
                        // a failed right side, starting from 0, give 0x0605.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0600 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0500 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF00; //do Not Test or Error
                    }
                }
            }
        }
        /// <summary>
        /// Every stored array loses its first two entries before byte conversion. The four
        /// harmonics are converted from the full-length arrays first and only then trimmed.
        /// THDpercent is stored without conversion, and the incidence angle is fixed at zero.
        /// </summary>
        private DistortionResult AddHarmonicDistortionResults(DistortionData item)
        {
            DistortionResult di = null;
            if (ValidateHarmonicDistortionResults(item))
            {
                di = new DistortionResult
                {
                    Id = GetNewId(KeyToken),
                    FundamentalFreq = item.FundamentalFreq.Skip(2).ToArray().ToByteArray(),
                    FundamentalLevel = item.FundamentalLevel.Skip(2).ToArray().ToByteArray(),
                    Harmonic2 = ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic2).Skip(2).ToArray().ToByteArray(),
                    Harmonic3 = ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic3).Skip(2).ToArray().ToByteArray(),
                    Harmonic4 = ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic4).Skip(2).ToArray().ToByteArray(),
                    Harmonic5 = ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic5).Skip(2).ToArray().ToByteArray(),
                    TotalHarmonicDistortion = item.THDpercent.Skip(2).ToArray().ToByteArray(),
                    IncidenceAngle = (int)AppConstants.DomainList.IncidenceAngleType.Zero
                };
            }

            return di;
        }
        private bool ValidateHarmonicDistortionResults(DistortionData item)
        {
            bool valid = false;
            // Short-circuit OR: the data is accepted as soon as ValidateFloatValues accepts any
            // one of the seven arrays, and the later arrays are then not checked.
            valid = valid || ValidateFloatValues(item.FundamentalFreq, 0F);
            valid = valid || ValidateFloatValues(item.FundamentalLevel, 0F);
            valid = valid || ValidateFloatValues(item.Harmonic2, 0F);
            valid = valid || ValidateFloatValues(item.Harmonic3, 0F);
            valid = valid || ValidateFloatValues(item.Harmonic4, 0F);
            valid = valid || ValidateFloatValues(item.Harmonic5, 0F);
            valid = valid || ValidateFloatValues(item.THDpercent, 0F);
            return valid;
        }
        /// <summary>
        /// For each of the first NUMLOWFREQS entries, takes the harmonic level minus the
        /// fundamental level and passes that difference to SlmConvert.dBToVolts. Both input arrays
        /// need at least NUMLOWFREQS entries, or indexing throws. The returned array always has
        /// exactly NUMLOWFREQS entries.
        /// </summary>
        private float[] ConvertHarmonicDistortionToPercentage(float[] level, float[] harmonic)
        {
            float[] distPercent = new float[AuditConstants.NUMLOWFREQS];
            float relativeDb = 0.0f;
            for (int i = 0; i < AuditConstants.NUMLOWFREQS; i++)
            {
                // With a fundamental of 90 and a second harmonic of 50, relativeDb is -40.
                relativeDb = harmonic[i] - level[i];
                // An exact zero difference, such as when both values are 0, yields 0 instead of a
                // converted value.
                distPercent[i] = relativeDb == 0.0f ? 0.0f : SlmConvert.dBToVolts(relativeDb);
            }
            return distPercent;
        }
    }
}
