/*
 * Turns legacy calibration results for frequency modulation, narrow band, broad band, speech and
 * ambient level into DataAccess result entities, and adds them to an AudCalContext. Each per-test
 * Add method walks the five legacy transducer slots and skips any slot the
 * LegacyTestTransducerMatrix does not allow or whose status is not selected or aborted. For each
 * slot it calls an overload that validates the arrays and builds the entity, returning null to
 * reject it. The caller then links the entity to its parent, stamps it and adds it to the matching
 * set. It also sets a bit in testSelected and packs pass or fail flags into testResults, one byte
 * per side. Hearing levels are measured SPL minus a reference level from
 * ConvertMeasuredSplToHearingLevel and GetLegacyRetSpl.
 */
using System;
using System.Data.Entity;
using System.Linq;
using DataAccess = BrireTo.Modules.VelbeLix.DataAccess;
using static BrireTo.SelmeVex.LDCommon.Core.LDConvert;
using static BrireTo.SelmeVex.LDCommon.Core.SlmConstants;

namespace BrireTo.Modules.VelbeLix {
    public partial class AuditImport : IDisposable {

        /// <summary>
        /// Adds left and right frequency modulation rows for every allowed transducer slot. The
        /// caller's testResults and testSelected arrays are updated in place. The entities are only
        /// added to the context; nothing here calls SaveChanges.
        /// </summary>
        private void AddFreqModulationResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected) {
            DataAccess.FreqModulationResult res = null;
            int trans = 0;
            // CalData.TestResults is read as a flat table of five columns per legacy test row, so
            // the status index is row * 5 + trans. For example, row 2 and trans 4 give index 14.
            int row = (int)LegacyTestType.FrequencyModulation;
            int transducerType = 0;
            int testType = (int)TestType.FrequencyModulation;
            // One timestamp is taken per call, so every row added by this call gets the same
            // CreatedOn and LastModified value.
            long ts = GetUnixTimestamp();
            int resultIndex = 0;
            for (trans = 0; trans < 5; trans++) {
                resultIndex = (row * 5) + trans;
                // A slot is processed only if the matrix allows this test on that transducer and
                // its status is neither TestNotSelected nor TestAborted. Any other status,
                // including pass and fail, goes on.
                if (LegacyTestTransducerMatrix[row, trans] && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestNotSelected && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestAborted) {
                    transducerType = _transTypeMap[trans];
                    // If the legacy transducer has no entry in the map, TransducerId and
                    // ReceiverSetId are left as the new entity had them.
                    var transMapExists = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRcvrSetId);
                    // The left and right arrays are bounds-checked separately, so a slot can
                    // produce a left row without a right one, or the other way round.
                    if (trans < calData.FreqMod.Length) {
                        // A null result means validation rejected the data. No row is added and no
                        // selected bit is set, but the status byte below is still written.
                        res = AddFreqModulationResults(calData.FreqMod[trans]);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Left;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if(transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.FreqModulationResults.Add(res);
                            // Arguments go in as (transducer type, test), so testType must equal
                            // this test's TestType value for the right bit to be set. It is
                            // reached only when a row was actually added.
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        // The low byte of testResults[testType, transducerType] holds the
                        // left-side status. A legacy pass ORs in Pass, a fail ORs in Fail, and any
                        // other status clears bits 0 to 7. Example: a fail with the cell at 0
                        // leaves the cell equal to (int)TestStatus.Fail.
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail
                            : testResults[testType, transducerType] & ~0x000000ff;
                    }
                    // The right side follows the same steps as the left, but its status goes into
                    // bits 8 to 15 of the same cell.
                    if (trans < calData.FreqModR.Length) {
                        res = AddFreqModulationResults(calData.FreqModR[trans]);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Right;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if (transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.FreqModulationResults.Add(res);
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        // Same choice as the left side, shifted by 8. A right-side pass ORs in
                        // Pass << 8, and any status other than pass or fail clears only the
                        // 0x0000ff00 byte, so the left byte stays as it was.
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass << 8
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail << 8
                            : testResults[testType, transducerType] & ~0x0000ff00;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one frequency modulation entity from a legacy record, or returns null when every
        /// value array fails the positive-value check. The stored arrays drop their first two
        /// elements through Skip(2) before going through ToByteArray.
        /// </summary>
        private DataAccess.FreqModulationResult AddFreqModulationResults(FreqModulationData item) {
            DataAccess.FreqModulationResult fmRes = null;
            // The flags are copied into arrays of exactly NUMTOTFREQS elements. A shorter source
            // leaves the trailing slots at zero, and a longer one is cut off at NUMTOTFREQS.
            int[] flag0 = new int[AuditConstants.NUMTOTFREQS];
            int[] flag1 = new int[AuditConstants.NUMTOTFREQS];
            for (int i = 0; i < AuditConstants.NUMTOTFREQS && i < item.Flag0.Length; i++) {
                flag0[i] = item.Flag0[i];
                flag1[i] = item.Flag1[i];
            }
            // Only the four measured arrays decide acceptance; the flag arrays play no part in the
            // check.
            if (ValidateFreqModulationResults(item)) {
                fmRes = new DataAccess.FreqModulationResult() {
                    Id = GetNewId(KeyToken),
                    Frequency = item.Frequency.Skip(2).ToArray().ToByteArray(),
                    ModulationRate = item.ModulationRate.Skip(2).ToArray().ToByteArray(),
                    MinFrequency = item.MinFrequency.Skip(2).ToArray().ToByteArray(),
                    MaxFrequency = item.MaxFrequency.Skip(2).ToArray().ToByteArray(),
                    Flag0 = flag0.Skip(2).ToArray().ToByteArray(),
                    Flag1 = flag1.Skip(2).ToArray().ToByteArray(),
                    IncidenceAngle = (int)IncidenceAngle.Zero
                };
            }

            return fmRes;
        }

        /// <summary>
        /// Returns true as soon as any of the four arrays has at least one element above zero. A
        /// record whose arrays are all zero, negative or empty is rejected.
        /// </summary>
        private bool ValidateFreqModulationResults(FreqModulationData item) {
            return false
            || ValidateFloatValues(item.Frequency, 0)
            || ValidateFloatValues(item.ModulationRate, 0)
            || ValidateFloatValues(item.MinFrequency, 0)
            || ValidateFloatValues(item.MaxFrequency, 0);
        }

        /// <summary>
        /// Adds narrow band rows for left and right on each allowed slot, as the frequency
        /// modulation import does, then makes one extra binaural pass on legacy slot 2.
        /// </summary>
        private void AddNarrowBandResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected) {
            DataAccess.NarrowBandResult res = null;
            int trans = 0;
            int row = (int)LegacyTestType.NarrowBandLevel;
            int transducerType = 0;
            int testType = (int)TestType.NarrowBandLevel;
            int resultIndex = 0;
            long ts = GetUnixTimestamp();
            for (trans = 0; trans < 5; trans++) {
                resultIndex = (row * 5) + trans;
                if (LegacyTestTransducerMatrix[row, trans] && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestNotSelected && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestAborted) {
                    transducerType = _transTypeMap[trans];
                    var transMapExists = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRcvrSetId);
                    if (trans < calData.NarrowBand.Length) {
                        // The overload chooses the source record by side and derives hearing
                        // levels from it, so only calData, the slot and the side are passed in.
                        res = AddNarrowBandResults(calData, trans, TestSide.Left);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Left;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if (transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.NarrowBandResults.Add(res);
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail
                            : testResults[testType, transducerType] & ~0x000000ff;
                    }
                    if (trans < calData.NarrowBandR.Length) {
                        res = AddNarrowBandResults(calData, trans, TestSide.Right);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Right;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if (transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.NarrowBandResults.Add(res);
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass << 8
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail << 8
                            : testResults[testType, transducerType] & ~0x0000ff00;
                    }
                }
            }
            //plus one for binaural
            trans = 2; //legacy binaural results were on speaker results, test type is for binaural
            // The binaural pass reads slot 2's status and slot 2's map entry. The stored row's
            // TransducerType is Binaural, but testSelected and testResults are still indexed by
            // _transTypeMap[2].
            resultIndex = (row * 5) + trans;
            transducerType = _transTypeMap[trans];
            // No length check is made here, because the binaural source is the single NarrowBandB
            // record rather than an array entry.
            if (LegacyTestTransducerMatrix[row, trans] && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestNotSelected && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestAborted) {
                var transMapExists = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRcvrSetId);
                res = AddNarrowBandResults(calData, trans, TestSide.Binaural);
                if (res != null) {
                    res.TestSuiteResult = tsr;
                    res.TestSuiteResultId = tsr.Id;
                    res.TransducerType = (int)Common.AppConstants.DomainList.TransducerType.Binaural;
                    res.SideTested = (int)TestSide.Binaural;
                    res.CreatedOn = ts;
                    res.LastModified = ts;
                    if (transMapExists) {
                        res.TransducerId = transRcvrSetId.transducerId;
                        res.ReceiverSetId = transRcvrSetId.receiverSetId;
                    }
                    db.NarrowBandResults.Add(res);
                    SetTestSelected(transducerType, testType, ref testSelected);
                }
                // The binaural status takes the third byte, bits 16 to 23, of slot 2's cell. A
                // pass ORs in Pass << 16, and any status other than pass or fail clears 0x00ff0000
                // while leaving the left and right bytes alone.
                testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass << 16
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail << 16
                            : testResults[testType, transducerType] & ~0x00ff0000;
            }
        }

        /// <summary>
        /// Builds one narrow band entity for a slot and side, or returns null when measured SPL,
        /// hearing level and selected HL are all non-positive.
        /// </summary>
        private DataAccess.NarrowBandResult AddNarrowBandResults(CalData calData, int trans, TestSide side) {
            DataAccess.NarrowBandResult nbRes = null;
            // Left reads NarrowBand[trans] and Right reads NarrowBandR[trans]. Any other side,
            // such as Binaural, reads NarrowBandB.
            NarrowBandData item = (side == TestSide.Left ? calData.NarrowBand[trans] : TestSide.Right == side ? calData.NarrowBandR[trans] : calData.NarrowBandB);
            // Hearing levels are computed on the full array before Skip(2), so each element lines
            // up with the frequency index GetLegacyRetSpl uses for its reference.
            float[] hl = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.NarrowBandLevel, side, item.MeasuredSpl);
            // SelectedHL is padded with zeros or cut to NUMTOTFREQS entries, the same way the
            // frequency modulation flags are.
            int[] selectedHl = new int[AuditConstants.NUMTOTFREQS];
            for(int i = 0; i < AuditConstants.NUMTOTFREQS && i < item.SelectedHL.Length; i++) {
                selectedHl[i] = item.SelectedHL[i];
            }
            if (ValidateNarrowBandResults(item.MeasuredSpl, hl, selectedHl)) {
                nbRes = new DataAccess.NarrowBandResult() {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = item.MeasuredSpl.Skip(2).ToArray().ToByteArray(),
                    HearingLevel = hl.Skip(2).ToArray().ToByteArray(),
                    SelectedHL = selectedHl.Skip(2).ToArray().ToByteArray(),
                    IsForehead = item.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)item.IncidenceAngle)
                };
            }

            return nbRes;
        }

        private bool ValidateNarrowBandResults(float[] measuredSpl, float[] hearingLevel, int[] selectedHL) {
            return false
            || ValidateFloatValues(measuredSpl, 0)
            || ValidateFloatValues(hearingLevel, 0)
            || ValidateIntValues(selectedHL, 0);
        }

        /// <summary>
        /// Adds broad band rows for left and right on each allowed slot. Unlike narrow band and
        /// speech, there is no binaural pass.
        /// </summary>
        private void AddBroadBandResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected) {
            DataAccess.BroadBandResult res = null;
            int trans = 0;
            int row = (int)LegacyTestType.BroadBandNoise;
            int transducerType = 0;
            int testType = (int)TestType.BroadBandNoise;
            int resultIndex = 0;
            long ts = GetUnixTimestamp();
            for (trans = 0; trans < 5; trans++) {
                resultIndex = (row * 5) + trans;
                if (LegacyTestTransducerMatrix[row, trans] && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestNotSelected && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestAborted) {
                    transducerType = _transTypeMap[trans];
                    var transMapExists = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRcvrSetId);
                    if (trans < calData.BroadBand.Length) {
                        res = AddBroadBandResults(calData, trans, TestSide.Left);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Left;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if (transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.BroadBandResults.Add(res);
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail
                            : testResults[testType, transducerType] & ~0x000000ff;
                    }
                    if (trans < calData.BroadBandR.Length) {
                        res = AddBroadBandResults(calData, trans, TestSide.Right);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Right;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if (transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.BroadBandResults.Add(res);
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass << 8
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail << 8
                            : testResults[testType, transducerType] & ~0x0000ff00;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one broad band entity, or returns null when the SPL, hearing level and FFT arrays
        /// all fail the positive-value check. A side other than Left reads BroadBandR.
        /// </summary>
        private DataAccess.BroadBandResult AddBroadBandResults(CalData calData, int trans, TestSide side) {
            DataAccess.BroadBandResult bbRes = null;
            BroadBandData item = (side == TestSide.Left) ? calData.BroadBand[trans] : calData.BroadBandR[trans];
            // The legacy FFT block is reshaped with 3 and LegacyFftSamples. The same dimensions
            // are passed to PrepareMultiDimArray when the entity is filled.
            float[,] fftData = ConvertLegacyFftData(item.FFTData, 3, LegacyFftSamples);
            // The hearing level is derived from SplAt1000Hz. The BroadBandNoise branch uses one
            // reference index for every element, so each element is converted against the same
            // reference.
            float[] hl = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.BroadBandNoise, side, item.SplAt1000Hz);
            if (ValidateBroadBandResults(item, hl)) {
                // Unlike the frequency modulation and narrow band entities, these arrays are
                // stored whole, without Skip(2).
                bbRes = new DataAccess.BroadBandResult() {
                    Id = GetNewId(KeyToken),
                    SplAt1000Hz = item.SplAt1000Hz.ToByteArray(),
                    HearingLevel = hl.ToByteArray(),
                    SelectedHL = item.SelectedHL,
                    DataType = (int)item.Is1000Hz,
                    FftData = PrepareMultiDimArray(fftData, 3, LegacyFftSamples),
                    IncidenceAngle = (int)IncidenceAngle.Zero
                };
            }

            return bbRes;
        }

        private bool ValidateBroadBandResults(BroadBandData item, float[] hearingLevel) {
            return false
            || ValidateFloatValues(item.SplAt1000Hz, 0)
            || ValidateFloatValues(hearingLevel, 0)
            || ValidateFloatValues(item.FFTData, 0);
        }

        /// <summary>
        /// Adds speech rows for left and right on each allowed slot, then one binaural row from
        /// SpeechB. The binaural status is packed into bits 16 to 23 of slot 2's cell, as in the
        /// narrow band import.
        /// </summary>
        private void AddSpeechResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected) {
            DataAccess.SpeechResult res = null;
            int trans = 0;
            int row = (int)LegacyTestType.Speech;
            int transducerType = 0;
            int testType = (int)TestType.Speech;
            int resultIndex = 0;
            long ts = GetUnixTimestamp();
            for (trans = 0; trans < 5; trans++) {
                resultIndex = (row * 5) + trans;
                if (LegacyTestTransducerMatrix[row, trans] && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestNotSelected && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestAborted) {
                    transducerType = _transTypeMap[trans];
                    var transMapExists = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRcvrSetId);
                    if (trans < calData.Speech.Length) {
                        res = AddSpeechResults(calData, trans, TestSide.Left);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Left;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if (transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.SpeechResults.Add(res);
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail
                            : testResults[testType, transducerType] & ~0x000000ff;
                    }
                    if (trans < calData.SpeechR.Length) {
                        res = AddSpeechResults(calData, trans, TestSide.Right);
                        if (res != null) {
                            res.TestSuiteResult = tsr;
                            res.TestSuiteResultId = tsr.Id;
                            res.TransducerType = transducerType;
                            res.SideTested = (int)TestSide.Right;
                            res.CreatedOn = ts;
                            res.LastModified = ts;
                            if (transMapExists) {
                                res.TransducerId = transRcvrSetId.transducerId;
                                res.ReceiverSetId = transRcvrSetId.receiverSetId;
                            }
                            db.SpeechResults.Add(res);
                            SetTestSelected(transducerType, testType, ref testSelected);
                        }
                        testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass << 8
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail << 8
                            : testResults[testType, transducerType] & ~0x0000ff00;
                    }
                }
            }
            //plus one for binaural
            trans = 2; //legacy binaural results were on speaker results, test type is for binaural
            resultIndex = (row * 5) + trans;
            transducerType = _transTypeMap[trans];
            // The binaural row depends on the Speech row's status for slot 2; the left and right
            // rows do not affect it.
            if (LegacyTestTransducerMatrix[row, trans] && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestNotSelected && calData.TestResults[resultIndex] != (int)LegacyTestStatus.TestAborted) {
                var transMapExists = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRcvrSetId);
                res = AddSpeechResults(calData, trans, TestSide.Binaural);
                if (res != null) {
                    res.TestSuiteResult = tsr;
                    res.TestSuiteResultId = tsr.Id;
                    res.TransducerType = (int)Common.AppConstants.DomainList.TransducerType.Binaural;
                    res.SideTested = (int)TestSide.Binaural;
                    res.CreatedOn = ts;
                    res.LastModified = ts;
                    if (transMapExists) {
                        res.TransducerId = transRcvrSetId.transducerId;
                        res.ReceiverSetId = transRcvrSetId.receiverSetId;
                    }
                    db.SpeechResults.Add(res);
                    SetTestSelected(transducerType, testType, ref testSelected);
                }
                testResults[testType, transducerType] = (int)LegacyTestStatus.TestPassed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Pass << 16
                            : (int)LegacyTestStatus.TestFailed == calData.TestResults[resultIndex]
                            ? testResults[testType, transducerType] | (int)TestStatus.Fail << 16
                            : testResults[testType, transducerType] & ~0x00ff0000;
            }
        }

        /// <summary>
        /// Builds one speech entity for a slot and side, or returns null when neither measured SPL
        /// nor hearing level has a positive element.
        /// </summary>
        private DataAccess.SpeechResult AddSpeechResults(CalData calData, int trans, TestSide side) {
            DataAccess.SpeechResult spRes = null;
            // Left reads Speech[trans] and Right reads SpeechR[trans]; Binaural or any other side
            // reads SpeechB.
            SpeechData item = side == TestSide.Left ? calData.Speech[trans] : TestSide.Right == side ? calData.SpeechR[trans] : calData.SpeechB;
            float[] hl = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.Speech, side, item.MeasuredSpl);
            if (ValidateSpeechResults(item.MeasuredSpl, hl)) {
                // Once the record is accepted, each zero SPL and the hearing level at the same
                // index are replaced with InvalidVal. The SPL array is changed in place, so
                // calData also sees the replaced values afterwards.
                for (int i = 0; i < item.MeasuredSpl.Length; i++) {
                    if (item.MeasuredSpl[i] == 0) {
                        item.MeasuredSpl[i] = InvalidVal;
                        hl[i] = InvalidVal;
                    }
                }
                // Speech arrays are stored whole, without Skip(2), and SelectedHL is a single
                // value cast to int.
                spRes = new DataAccess.SpeechResult() {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = item.MeasuredSpl.ToByteArray(),
                    HearingLevel = hl.ToByteArray(),
                    SelectedHL = (int)item.SelectedHL,
                    IsForehead = item.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)item.IncidenceAngle)
                };
            }

            return spRes;
        }

        private bool ValidateSpeechResults(float[] measuredSpl, float[] hearingLevel) {
            return false
            || ValidateFloatValues(measuredSpl, 0)
            || ValidateFloatValues(hearingLevel, 0);
        }

        /// <summary>
        /// Adds one ambient row under a booth test result. Unlike the other imports, there is no
        /// transducer loop and no status or selection bookkeeping.
        /// </summary>
        private void AddAmbientResults(DataAccess.AudCalContext db, DataAccess.BoothTestResult btr, AmbientLevelData ambientData) {
            DataAccess.AmbientResult ambRes = null;
            long ts = GetUnixTimestamp();
            ambRes = AddAmbientResults(ambientData);
            if (ambRes != null) {
                ambRes.BoothTestResult = btr;
                ambRes.BoothTestResultId = btr.Id;
                ambRes.CreatedOn = ts;
                ambRes.LastModified = ts;
                db.AmbientResults.Add(ambRes);
            }
        }

        private DataAccess.AmbientResult AddAmbientResults(AmbientLevelData item) {
            DataAccess.AmbientResult ambRes = null;
            // The record is kept only when at least one third-octave SPL value is above zero.
            if (ValidateAmbientResult(item.Measured3rdOctSpl)) {
                ambRes = new DataAccess.AmbientResult() {
                    Id = GetNewId(KeyToken),
                    MeasuredThirdOctaveSPL = item.Measured3rdOctSpl.ToByteArray()
                };
            }

            return ambRes;
        }

        private bool ValidateAmbientResult(float[] measured3rdOctSpl) {
            return false
            || ValidateFloatValues(measured3rdOctSpl, 0);
        }

        /// <summary>
        /// Sets one bit per test kind in testSelected[trans]: 0x01 for harmonic distortion up to
        /// 0x2000 for microphone frequency response. The first argument selects the array element
        /// and the second is read as a TestType. A value matching no case leaves the array
        /// unchanged, and repeat calls are harmless because bits are only ORed in.
        /// </summary>
        private void SetTestSelected(int trans, int transducerType, ref int[] testSelected) {
            switch ((TestType)transducerType) {
                case TestType.HarmonicDistortion: testSelected[trans] |= 0x01; break;
                case TestType.Frequency: testSelected[trans] |= 0x02; break;
                case TestType.HearingLevel: testSelected[trans] |= 0x04; break;
                case TestType.Linearity: testSelected[trans] |= 0x08; break;
                case TestType.Pulse: testSelected[trans] |= 0x10; break;
                case TestType.CrossTalk: testSelected[trans] |= 0x20; break;
                case TestType.FrequencyModulation: testSelected[trans] |= 0x40; break;
                case TestType.NarrowBandLevel: testSelected[trans] |= 0x80; break;
                case TestType.BroadBandNoise: testSelected[trans] |= 0x100; break;
                case TestType.Speech: testSelected[trans] |= 0x200; break;
                case TestType.SpeechDistortion: testSelected[trans] |= 0x400; break;
                case TestType.FrequencyResponse: testSelected[trans] |= 0x800; break;
                case TestType.MaskLinearity: testSelected[trans] |= 0x1000; break;
                case TestType.MicrophoneFrequencyResponse: testSelected[trans] |= 0x2000; break;
            }
        }

        /// <summary>
        /// Maps legacy 45 and 90 degree codes to their current values. Degrees0 and every
        /// unrecognised code become Zero.
        /// </summary>
        private IncidenceAngle ConvertLegacyIncidenceAngle(LegacyIncidenceAngle angle) {
            IncidenceAngle incidenceAngle = IncidenceAngle.Zero;
            switch (angle) { 
                case LegacyIncidenceAngle.Degrees45:
                    incidenceAngle = IncidenceAngle.FortyFive;
                    break;
                case LegacyIncidenceAngle.Degrees90:
                    incidenceAngle = IncidenceAngle.Ninety;
                    break;
                case LegacyIncidenceAngle.Degrees0:
                default:
                    incidenceAngle = IncidenceAngle.Zero;
                    break;
            }
            return incidenceAngle;
        }

        /// <summary>
        /// Returns an array the same length as measuredSpl, where each hearing level is the SPL
        /// minus the reference from GetLegacyRetSpl. A test type with no case here returns all
        /// zeros.
        /// </summary>
        private float[] ConvertMeasuredSplToHearingLevel(CalData calData, int trans, LegacyTestType testType, TestSide side, float[] measuredSpl) {
            float[] hearingLevel = new float[measuredSpl.Length];
            float calRetSpl = 0;
            int freqNdx = 0;

            switch (testType) {
                case LegacyTestType.HearingLevel:
                    //Hearing Level Test Hearing Level = Spl – RETSpl
                    for (freqNdx = 0; freqNdx < measuredSpl.Length; freqNdx++) {
                        calRetSpl = GetLegacyRetSpl(calData, trans, freqNdx, testType, side);
                        hearingLevel[freqNdx] = measuredSpl[freqNdx] - calRetSpl;
                    }
                    break;
                case LegacyTestType.Linearity:
                    //Linearity Test Hearing Level = Measured SPL - Equivalent Linear HL RETSpl at Linearity Frequency
                    LinearityData lData = (side == TestSide.Left) ? calData.Linearity[trans] : calData.LinearityR[trans];
                    // Scans for the first audiometric frequency at or above the linearity
                    // frequency. For example, with frequencies 250, 500 and 1000 and a target of
                    // 500, it stops at index 1. If no frequency is high enough, the index equals
                    // the count, and the bounds checks in GetLegacyRetSpl then give a reference of
                    // 0.
                    for (freqNdx = 0; freqNdx < AudFrequencies.Count() && AudFrequencies[freqNdx] < lData.Frequency; freqNdx++) ;
                    calRetSpl = GetLegacyRetSpl(calData, trans, freqNdx, testType, side);
                    for (int x = 0; x < measuredSpl.Length; x++) {
                        hearingLevel[x] = measuredSpl[x] - calRetSpl;
                    }
                    break;
                case LegacyTestType.NarrowBandLevel:
                    //NarrowBand Level Test Hearing Level = Measured SPL – RETSpl ANSI(X16)
                    for (freqNdx = 0; freqNdx < measuredSpl.Length; freqNdx++) {
                        calRetSpl = GetLegacyRetSpl(calData, trans, freqNdx, testType, side);
                        hearingLevel[freqNdx] = measuredSpl[freqNdx] - calRetSpl;
                    }
                    break;
                case LegacyTestType.BroadBandNoise:
                    //BroadBand Level Test Hearing Level = Spl – a (RETSpl)ANSI(X16)– 12.5 dB 
                    freqNdx = (int)FrequencyTestValue.TestHearingLevel;
                    for (int x = 0; x < measuredSpl.Length; x++) {
                        hearingLevel[x] = 0;
                        if (measuredSpl[x] > 10.0) {
                            calRetSpl = GetLegacyRetSpl(calData, trans, freqNdx, testType, side);
                            // BroadBandAdjustment is added here because GetLegacyRetSpl makes no
                            // adjustment for BroadBandNoise. Speech gets the same adjustment
                            // inside GetLegacyRetSpl instead, so both tests end up with the same
                            // formula.
                            calRetSpl += BroadBandAdjustment;
                            hearingLevel[x] = measuredSpl[x] - calRetSpl;
                        }
                    }
                    break;
                case LegacyTestType.Speech:
                    //Speech Test Hearing Level = Spl – a (RETSpl)ANSI(X16)– 12.5 dB 
                    freqNdx = (int)FrequencyTestValue.TestHearingLevel;
                    for (int x = 0; x < measuredSpl.Length; x++) {
                        hearingLevel[x] = 0;
                        if (measuredSpl[x] > 10.0) {
                            calRetSpl = GetLegacyRetSpl(calData, trans, freqNdx, testType, side);
                            hearingLevel[x] = measuredSpl[x] - calRetSpl;
                        }
                    }
                    break;
            }

            return hearingLevel;
        }

        /// <summary>
        /// Copies measuredSpl into an array of LinearityLevels elements, shifted up by
        /// LinearityNoiseFloorOffset. With an offset of 2, input[0] lands in slot 2, the first two
        /// slots stay 0, and inputs that would go past the end are dropped.
        /// </summary>
        private float[] ExpandLinearitySplArray(float[] measuredSpl) {
            float[] expandedSpl = new float [LinearityLevels];
            int ndx = 0;
            for (int i = 0; i < measuredSpl.Length; i++) {
                ndx = i + LinearityNoiseFloorOffset;
                if (ndx < expandedSpl.Length) {
                    expandedSpl[ndx] = measuredSpl[i];
                }
            }
            return expandedSpl;
        }

        /// <summary>
        /// Picks the reference level for a legacy transducer, test, side and frequency index, then
        /// applies the per-test adjustment. Any index outside its table leaves the base value at 0,
        /// and so does any transducer not listed.
        /// </summary>
        private float GetLegacyRetSpl(CalData calData, int trans, int freqNdx, LegacyTestType testType, TestSide side) {
            float legRet = 0f;
            LegacyTransducerType lTrans = (LegacyTransducerType)trans;
            switch (lTrans) {
                case LegacyTransducerType.SupraAural:
                case LegacyTransducerType.Insert:
                case LegacyTransducerType.CircumAural:
                    // Phone transducers read the Reference table from calData.Setup for the slot.
                    // Both the slot and the frequency index are bounds-checked.
                    if(trans < calData.Setup.Phone.Length && freqNdx < calData.Setup.Phone[trans].Reference.Length)
                        legRet = calData.Setup.Phone[trans].Reference[freqNdx];
                    break;
                case LegacyTransducerType.Vibrator:
                    // For the bone vibrator, forehead is read only from hearing level and speech
                    // records. For any other test type it stays false, so the mastoid table is
                    // used.
                    bool forehead = false;
                    switch (testType) { 
                        case LegacyTestType.HearingLevel:
                            var hlData = (side == TestSide.Left) ? calData.HLfreq[trans] : (TestSide.Right == side) ? calData.HLfreqR[trans] : calData.HLfreqB;
                            forehead = hlData.Forehead;
                            break;
                        case LegacyTestType.Speech:
                            var sData = (side == TestSide.Left) ? calData.Speech[trans] : (TestSide.Right == side) ? calData.SpeechR[trans] : calData.SpeechB;
                            forehead = sData.Forehead;
                            break;
                    }
                    if (forehead) {
                        if (freqNdx < AnsiForeheadRef.Length)
                            legRet = AnsiForeheadRef[freqNdx];
                    } else {
                        if (freqNdx < AnsiMastoidRef.Length)
                            legRet = AnsiMastoidRef[freqNdx];
                    }
                    break;
                case LegacyTransducerType.Speaker:
                    // For the speaker, incidence starts at -1 and binaural at false. A test type
                    // with no case, or an angle code matching no case, therefore leaves the base
                    // value at 0.
                    int incidence = -1;
                    bool binaural = false;
                    switch (testType) { 
                        case LegacyTestType.HearingLevel:
                            var hlData = (side == TestSide.Left) ? calData.HLfreq[trans] : (TestSide.Right == side) ? calData.HLfreqR[trans] : calData.HLfreqB;
                            incidence = hlData.IncidenceAngle;
                            binaural = hlData.Binaural;
                            break;
                        case LegacyTestType.NarrowBandLevel:
                            var nbData = (side == TestSide.Left) ? calData.NarrowBand[trans] : (TestSide.Right == side) ? calData.NarrowBandR[trans] : calData.NarrowBandB;
                            incidence = nbData.IncidenceAngle;
                            binaural = nbData.Binaural;
                            break;
                        case LegacyTestType.Speech:
                            var sData = (side == TestSide.Left) ? calData.Speech[trans] : (TestSide.Right == side) ? calData.SpeechR[trans] : calData.SpeechB;
                            incidence = sData.IncidenceAngle;
                            binaural = sData.Binaural;
                            break;
                    }
                    // The binaural flag takes priority, so the incidence angle is ignored whenever
                    // the record is marked binaural.
                    if (binaural) {
                        if (freqNdx < BinauralRef.Length)
                            legRet = BinauralRef[freqNdx];
                    } else {
                        switch (incidence) {
                            case (int)LegacyIncidenceAngle.Degrees0:
                                if (freqNdx < Mono0Ref.Length)
                                    legRet = Mono0Ref[freqNdx];
                                break;
                            case (int)LegacyIncidenceAngle.Degrees45:
                                if (freqNdx < Mono45Ref.Length)
                                    legRet = Mono45Ref[freqNdx];
                                break;
                            case (int)LegacyIncidenceAngle.Degrees90:
                                if (freqNdx < Mono90Ref.Length)
                                    legRet = Mono90Ref[freqNdx];
                                break;
                        }
                    }
                    break;
            }
            //adjustments
            switch (testType) { 
                // Narrow band adds the correction for its frequency index, if the index is in
                // range. Speech adds BroadBandAdjustment. Other test types return the base value
                // unchanged.
                case LegacyTestType.NarrowBandLevel:
                    if (freqNdx < NarrowBandCorrections.Length)
                        legRet += NarrowBandCorrections[freqNdx];
                    break;
                case LegacyTestType.Speech:
                    legRet += BroadBandAdjustment;
                    break;
            }

            return legRet;
        }

        /// <summary>
        /// Returns true once any element differs from zero; an empty array returns false.
        /// </summary>
        private bool IsValidResponseArray(float[] response) {
            bool nonZero = false;
            // The test is done in the loop's iterator: response[i] is read, then i advances, and
            // the condition stops the loop at the first non-zero element.
            for (int i = 0; i < response.Length && !nonZero; nonZero = 0.000f != response[i], i++) ;
            return nonZero;
        }
        /// <summary>
        /// Returns true if any element is strictly greater than baseLimit. With the default of 0,
        /// an array of zeros or negatives, or an empty one, returns false, and the Validate methods
        /// above then reject the record.
        /// </summary>
        private bool ValidateFloatValues(float[] values, float baseLimit = 0) {
            bool valid = false;
            // The loop uses the same iterator pattern as IsValidResponseArray, so it stops at the
            // first value above baseLimit.
            for (int i = 0; i < values.Length && !valid; valid = values[i] > baseLimit, i++) ;
            return valid;
        }

    }
}
