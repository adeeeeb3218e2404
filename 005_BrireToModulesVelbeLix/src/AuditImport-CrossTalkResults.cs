/*
 * Imports crosstalk measurements from a legacy calibration record into the database context and
 * records each transducer's pass/fail status. The entry method walks the five legacy transducer
 * columns of the crosstalk row. For each column that the legacy test-transducer matrix allows and
 * whose status is neither not-selected nor aborted, it asks the single-item overload to build a
 * CrossTalkResult. That overload validates first and returns null when nothing is accepted, so
 * only validated rows reach db.CrossTalkResults. The status bits in testResults are written
 * whether or not a row was built.
 */
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.Modules.VelbeLix.Common;
using BrireTo.Modules.VelbeLix.DataAccess;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport
    {
        /// <summary>
        /// testResults is indexed by the new test type and the mapped transducer type, and
        /// testSelected is updated only through SetTestSelected when a row is actually added.
        /// </summary>
        private void AddCrossTalkResults(AudCalContext db, TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            CrossTalkResult item = null;
            int j = 0;
            int i = (int)LegacyTestType.CrossTalk; //transducer row number
            int transducerType = 0;
            int testSelectedIdx = (int)TestType.CrossTalk; //CrossTalk
            long date = GetUnixTimestamp();
            int idx = 0;

            j = 0;
            for (; j < 5; j++)
            {
                // TestResults is a flat array with five entries per legacy test row, so row i,
                // column j lives at i * 5 + j; for instance i = 2, j = 4 gives 14.
                idx = i * 5 + j;

                //CrossTalk is currently only used by TDH-permanent in all rows.
                if (LegacyTestTransducerMatrix[i, j] && calData.TestResults[idx] != (int)LegacyTestStatus.TestNotSelected && (int)LegacyTestStatus.TestAborted != calData.TestResults[idx])
                {
                    transducerType = _transTypeMap[j];
                    // When the legacy transducer has no entry in _transReceiverSetMap, the row is
                    // still added, but TransducerId and ReceiverSetId are never assigned.
                    bool savedToDb = _transReceiverSetMap.TryGetValue((LegacyTransducerType)j, out TransducerReceiverSetIdPair pair);

                    //save CrossTalk result for TDH-permanent, left ear
                    if (j < calData.CrossTalk.Length)
                    {
                        item = AddCrossTalkResults(calData.CrossTalk[j]);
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
                            db.CrossTalkResults.Add(item);

                            //set test-selected flag if result is NOT subject to criteria.
                            SetTestSelected(transducerType, testSelectedIdx, ref testSelected);
                        }

                        // Unlike the other tests, crosstalk writes the same code into both the low
                        // byte and the second byte. Failed ORs in 0x0606, passed ORs in 0x0505,
                        // and any other status clears only the low byte. Starting from 0, a failed
                        // result gives 0x0606.
                        testResults[testSelectedIdx, transducerType] =
                            ((int)LegacyTestStatus.TestFailed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0600 | 0x06 :
                            ((int)LegacyTestStatus.TestPassed == calData.TestResults[idx]) ? testResults[testSelectedIdx, transducerType] | 0x0500 | 0x05 :
                            testResults[testSelectedIdx, transducerType] & ~0xFF; //do Not Test or Error
                    }
                }
            }
        }
        /// <summary>
        /// Returns null when validation rejects the data. Otherwise the tone arrays are stored
        /// whole, with no leading entries dropped as the frequency and distortion results do, and
        /// the incidence angle is fixed at zero.
        /// </summary>
        private CrossTalkResult AddCrossTalkResults(CrossTalkData item)
        {
            CrossTalkResult ct = null;
            if (ValidateCrossTalkResults(item))
            {
                ct = new CrossTalkResult
                {
                    Id = GetNewId(KeyToken),
                    Frequency = item.Frequency,
                    ToneOn = item.ToneOn.ToByteArray(),
                    ToneOff = item.ToneOff.ToByteArray(),
                    IncidenceAngle = (int)AppConstants.DomainList.IncidenceAngleType.Zero
                };
            }

            return ct;
        }
        private bool ValidateCrossTalkResults(CrossTalkData item)
        {
            bool valid = false;
            // The || chain stops calling ValidateFloatValues once one array is accepted, so the
            // result is true if either ToneOn or ToneOff passes.
            valid = valid || ValidateFloatValues(item.ToneOn, 0F);
            valid = valid || ValidateFloatValues(item.ToneOff, 0F);
            return valid;
        }
    }
}
