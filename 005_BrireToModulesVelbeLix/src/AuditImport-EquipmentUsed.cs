/*
 * Links the measuring equipment recorded with an ambient-level booth test to that test's result.
 * The sound level meter, preamp, microphone and calibrator are handled in turn. For each piece,
 * the matching Validate method gates the step and the matching Add method, given the same context,
 * yields an equipment entity. A new EquipmentUsedInTest row then ties that entity's Id to btr.Id,
 * using one timestamp taken at the start of the call.
 */
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.Modules.VelbeLix.DataAccess;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        /// <summary>
        /// Each of the four pieces is handled independently, so one failing validation or throwing
        /// does not stop the others. All rows created by one call carry the same CreatedOn and
        /// LastModified value.
        /// </summary>
        private void AddEquipmentUsedInTest(AudCalContext db, BoothTestResult btr, AmbientLevelData data)
        {
            EquipmentUsedInTest eut = null;
            long date = GetUnixTimestamp();

            if (ValidateMeter(data.Slm))
            {
                // Any exception from the Add call or the row construction is swallowed. Since
                // adding to EquipmentUsedInTests is the last statement, a throw leaves no link row
                // for this piece, and nothing here undoes what the Add method did to the context
                // before throwing.
                try
                {
                    var meter = AddMeter(db, data.Slm);
                    eut = new EquipmentUsedInTest
                    {
                        TestResultId = btr.Id,
                        EquipmentId = meter.Id,
                        EquipmentType = (int)Common.AppConstants.EquipmentType.Meter,
                        EquipmentSubType = (int)Common.AppConstants.EquipmentSubType.None,
                        CreatedOn = date,
                        LastModified = date
                    };
                    db.EquipmentUsedInTests.Add(eut);
                }
                catch (Exception)
                { }
            }

            if (ValidatePreamp(data.Preamp))
            {
                try
                {
                    var preamp = AddPreamp(db, data.Preamp);
                    eut = new EquipmentUsedInTest
                    {
                        TestResultId = btr.Id,
                        EquipmentId = preamp.Id,
                        EquipmentType = (int)Common.AppConstants.EquipmentType.Preamp,
                        EquipmentSubType = (int)Common.AppConstants.EquipmentSubType.None,
                        CreatedOn = date,
                        LastModified = date
                    };
                    db.EquipmentUsedInTests.Add(eut);
                }
                catch (Exception)
                { }
            }
            
            if (ValidateMicrophone(data.Mic))
            {
                try
                {
                    var mic = AddMicrophone(db, data.Mic);
                    eut = new EquipmentUsedInTest
                    {
                        TestResultId = btr.Id,
                        EquipmentId = mic.Id,
                        EquipmentType = (int)Common.AppConstants.EquipmentType.Microphone,
                        EquipmentSubType = (int)Common.AppConstants.EquipmentSubType.None,
                        CreatedOn = date,
                        LastModified = date
                    };
                    db.EquipmentUsedInTests.Add(eut);
                }
                catch (Exception)
                { }
            }

            if (ValidateCalibrator(data.Calibrator))
            {
                try
                {
                    var cal = AddCalibrator(db, data.Calibrator);
                    eut = new EquipmentUsedInTest
                    {
                        TestResultId = btr.Id,
                        EquipmentId = cal.Id,
                        EquipmentType = (int)Common.AppConstants.EquipmentType.Calibrator,
                        EquipmentSubType = (int)Common.AppConstants.EquipmentSubType.None,
                        CreatedOn = date,
                        LastModified = date
                    };
                    db.EquipmentUsedInTests.Add(eut);
                }
                catch (Exception)
                { }
            }
        }
    }
}
