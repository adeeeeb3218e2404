/*
 * Converts legacy audit calibration setup data into the entities of the newer context: it finds or
 * creates booths and earphone, vibrator and speaker transducers, and records each piece of
 * equipment used in a test result. Each Add method searches the context's Local tracked entities
 * first and then the database. It creates a new entity, with an id from GetNewId(KeyToken) and
 * Unix timestamps, only when neither search finds a match, so items added earlier in the same
 * import are reused before they are saved. AddEquipmentUsedInTest drives the per-test path in a
 * fixed order: meter, preamp, calibrator, microphones with couplers, mastoid, audiometer,
 * earphones, vibrator, speakers. The microphone step must run before the earphone and speaker
 * steps, because GetMicrophoneUsedInTest only reads rows already added to the Local set.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Windows;
using BrireTo.Modules.VelbeLix.DataAccess;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Legacy import for old Audit files.
    /// </summary>
    /// <remarks>
    /// Careful, this is not just a straight imports, it performs an upgrade to the new 3.X db format is doing it.
    /// </remarks>
    public partial class AuditImport:IDisposable
    {
        /// <summary>
        /// Adds the booth.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="boothName">Name of the booth.</param>
        /// <param name="item">The item.</param>
        /// <param name="loc">The location.</param>
        /// <returns></returns>
        private Booth AddBooth(AudCalContext db, string boothName, AmbientLevelData item, Location loc)
        {
            // The booth is resolved below, either from an existing row or by creating a new one.
            Booth b = null;
            // Name fallback order is the given name, then the booth description, then the test
            // name. For example, a blank boothName with BoothDescription "Room A" becomes "Room
            // A". If all three are blank, the name stays blank.
            if (string.IsNullOrWhiteSpace(boothName))
            {
                boothName = item.BoothDescription;
            }
            if (string.IsNullOrWhiteSpace(boothName))
            {
                boothName = item.TestName;
            }
            // The stored description is the legacy booth description. When that is blank, a
            // synthesized text names the resolved booth, the test and the test date.
            string desc = item.BoothDescription;
            if (string.IsNullOrWhiteSpace(desc))
            {
                desc = "Legacy Import - Booth: " + boothName + ", Test: " + item.TestName + ", Date: " + item.TestDate;
            }

            // Local is searched first so a booth added earlier in this import, but not yet saved,
            // is found; the database query only sees stored rows. Both lookups read loc.Id, so loc
            // must be non-null by this point.
            b = db.Booths.Local.FirstOrDefault(x => x.BoothName == boothName && x.LocationId == loc.Id);
            if (b == null)
            {
                // Falls back to stored booths with the same name and location.
                b = db.Booths.FirstOrDefault(x => x.BoothName == boothName && x.LocationId == loc.Id);
            }

            if (b == null)
            {
                // One timestamp is shared so CreatedOn and LastModified are equal on the new row.
                long ts = GetUnixTimestamp();

                // TestDueDate comes from a separate GetUnixTimestamp call, so it can differ
                // slightly from ts. CustomLevelLimits starts null.
                b = new Booth()
                {
                    Id = GetNewId(KeyToken),
                    BoothName = boothName,
                    Description = desc,
                    TestDueDate = GetUnixTimestamp(),
                    CustomLevelLimits = null,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = ts,
                    LastModified = ts
                };
                if (loc != null)
                {
                    b.Location = loc;
                    b.LocationId = loc.Id;
                }

                // The booth is only added to the context here; saving is left to the caller.
                db.Booths.Add(b);
            }
            else
            {
                // An existing booth keeps its current location and only gets loc when it has none.
                if (loc != null)
                {
                    if (b.Location == null)
                    {
                        b.Location = loc;
                        b.LocationId = loc.Id;
                    }
                }
            }

            return b;
        }

        /// <summary>
        /// Adds the earphone.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        private Transducer AddEarphone(AudCalContext db, EarphoneInfo item)
        {
            // This overload passes no audiometer, so the transducer is resolved or created without
            // being attached to any audiometer slot.
            return AddEarphone(db, item, null);
        }
        /// <summary>
        /// Adds the earphone.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="item">The item.</param>
        /// <param name="aud">The aud.</param>
        /// <returns></returns>
        private Transducer AddEarphone(AudCalContext db, EarphoneInfo item, Audiometer aud)
        {
            // The defaults are supra-aural, so an item.Type that matches none of the three cases
            // below is treated as supra-aural.
            Transducer e = null;
            EquipmentType eType = EquipmentType.SupraEarphone;
            TransducerType tranType = TransducerType.SupraAural;
            switch ((EarphoneType)item.Type)
            {
                case EarphoneType.SupraAural:
                    eType = EquipmentType.SupraEarphone;
                    tranType = TransducerType.SupraAural;
                    break;
                case EarphoneType.Insert:
                    eType = EquipmentType.InsertEarphone;
                    tranType = TransducerType.Insert;
                    break;
                case EarphoneType.CircumAural:
                    eType = EquipmentType.CircumEarphone;
                    tranType = TransducerType.CircumAural;
                    break;
            }


            // The model is resolved by name and equipment type before the lookup, because its Id
            // is part of the match key.
            Model mod = AddModel(db, item.Model, eType);
            // Placeholder serials let blank serials still match. Two imports of the same model and
            // type with blank serials both resolve to one transducer with "Unknown-L"/"Unknown-R".
            string left = string.IsNullOrWhiteSpace(item.SerialNumberL) ? "Unknown-L" : item.SerialNumberL;
            string right = string.IsNullOrWhiteSpace(item.SerialNumberR) ? "Unknown-R" : item.SerialNumberR;

            // Match key is model, both serials and transducer type; Local is checked before the
            // database so unsaved transducers are reused.
            e = db.Transducers.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialLeft == left && x.SerialRight == right && x.TransducerType == (int)tranType);
            if (e == null)
            {
                e = db.Transducers.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialLeft == left && x.SerialRight == right && x.TransducerType == (int)tranType);
            }

            if (e == null)
            {
                // This changes the caller's item, so later reads of item.Manufacturer see the
                // placeholder.
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Earphone Manufacturer";
                }
                // The manufacturer is resolved only when a new transducer is created; a matched
                // transducer keeps its own manufacturer.
                Manufacturer man = AddManufacturer(db, item.Manufacturer);



                // Shared timestamp for CreatedOn and LastModified; the reference data is converted
                // from the legacy float array to bytes in the initializer.
                long ts = GetUnixTimestamp();

                e = new Transducer()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialLeft = left,
                    SerialRight = right,
                    TransducerType = (int)tranType,
                    IsPreDefined = item.bIsPredefined,
                    Reference = SelmeVex.LDCommon.Core.LDConvert.ToByteArray(item.Reference), //old format was straight float arrays
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = ts,
                    LastModified = ts
                };

                // A newly created transducer overwrites the audiometer's slot for its type, even
                // if the slot was already filled.
                if (aud != null)
                {
                    switch ((EarphoneType)item.Type)
                    {
                        case EarphoneType.SupraAural:
                            aud.SupraEarphone = e;
                            aud.SupraEarphoneId = e.Id;
                            break;
                        case EarphoneType.Insert:
                            aud.InsertEarphone = e;
                            aud.InsertEarphoneId = e.Id;
                            break;
                        case EarphoneType.CircumAural:
                            aud.CircumEarphone = e;
                            aud.CircumEarphoneId = e.Id;
                            break;
                    }
                }

                // The new transducer is added to the context only, which makes it visible to later
                // Local lookups in this import.
                db.Transducers.Add(e);
            }
            else
            {
                // An existing transducer only fills an empty slot, so the first earphone of each
                // type attached to an audiometer is kept.
                if (aud != null)
                {
                    switch ((EarphoneType)item.Type)
                    {
                        case EarphoneType.SupraAural:
                            if (aud.SupraEarphone == null)
                            {
                                aud.SupraEarphone = e;
                                aud.SupraEarphoneId = e.Id;
                            }
                            break;
                        case EarphoneType.Insert:
                            if (aud.InsertEarphone == null)
                            {
                                aud.InsertEarphone = e;
                                aud.InsertEarphoneId = e.Id;
                            }
                            break;
                        case EarphoneType.CircumAural:
                            if (aud.CircumEarphone == null)
                            {
                                aud.CircumEarphone = e;
                                aud.CircumEarphoneId = e.Id;
                            }
                            break;
                    }

                }

            }

            return e;
        }

        /// <summary>
        /// Adds the vibrator.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        private Transducer AddVibrator(AudCalContext db, VibratorInfo item)
        {
            // Overload without an audiometer; no Vibrator slot is set.
            return AddVibrator(db, item, null);
        }
        /// <summary>
        /// Adds the vibrator.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="item">The item.</param>
        /// <param name="aud">The aud.</param>
        /// <returns></returns>
        private Transducer AddVibrator(AudCalContext db, VibratorInfo item, Audiometer aud)
        {
            Transducer t = null;
            // Vibrators carry one serial. It is stored as SerialLeft, with SerialRight set to an
            // empty string, and a blank serial becomes "Unknown".
            Model mod = AddModel(db, item.Model, EquipmentType.Vibrator);
            int tranType = (int)TransducerType.Vibrator;
            string left = string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber;
            string right = string.Empty;
            // Match key is model, left serial and type only; SerialRight is not compared for
            // vibrators.
            t = db.Transducers.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialLeft == left && x.TransducerType == tranType);
            if (t == null)
            {
                t = db.Transducers.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialLeft == left && x.TransducerType == tranType);
            }
            if (t == null)
            {
                // Mutates the caller's item, as in AddEarphone.
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Vibrator Manufacturer";
                }
                Manufacturer man = AddManufacturer(db, item.Manufacturer);

                long ts = GetUnixTimestamp();

                // A new vibrator is never predefined and gets no reference data.
                t = new Transducer()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialLeft = left,
                    SerialRight = right,
                    TransducerType = tranType,
                    IsPreDefined = false,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = ts,
                    LastModified = ts
                };

                // A new vibrator replaces the audiometer's Vibrator slot unconditionally.
                if (aud != null)
                {
                    aud.Vibrator = t;
                    aud.VibratorId = t.Id;
                }


                db.Transducers.Add(t);

            }
            else
            {
                // A matched vibrator is only attached when the audiometer has none.
                if (aud != null)
                {
                    if (aud.Vibrator == null)
                    {
                        aud.Vibrator = t;
                        aud.VibratorId = t.Id;
                    }

                }
            }

            return t;
        }


        /// <summary>
        /// Adds the speaker.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        private Transducer AddSpeaker(AudCalContext db, SpeakerInfo item)
        {
            // Overload without an audiometer; no Speaker slot is set.
            return AddSpeaker(db, item, null);
        }

        /// <summary>
        /// Adds the speaker.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="item">The item.</param>
        /// <param name="aud">The aud.</param>
        /// <returns></returns>
        private Transducer AddSpeaker(AudCalContext db, SpeakerInfo item, Audiometer aud)
        {
            Transducer t = null;
            Model mod = AddModel(db, item.Model, EquipmentType.Speaker);
            int tranType = (int)TransducerType.Speaker;
            // One legacy speaker serial is split into two suffixed halves: "SP100" gives "SP100-L"
            // and "SP100-R". A blank serial gives "Unknown-L"/"Unknown-R", the same as the
            // earphone placeholders, and only the transducer type keeps the two kinds apart.
            string left = string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown-L" : item.SerialNumber + "-L";
            string right = string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown-R" : item.SerialNumber + "-R";
            // Match key is model, both derived serials and the speaker type, checked in Local
            // before the database.
            t = db.Transducers.Local.FirstOrDefault(x => x.ModelId == mod.Id &&
                                                                     x.SerialLeft == left && x.SerialRight == right &&
                                                                     x.TransducerType == tranType);
            if (t == null)
            {
                t = db.Transducers.FirstOrDefault(x =>
                    x.ModelId == mod.Id && x.SerialLeft == left && x.SerialRight == right &&
                    x.TransducerType == tranType);
            }
            if (t == null)
            {
                // Mutates the caller's item so the placeholder manufacturer name is used.
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Speaker Manufacturer";
                }
                Manufacturer man = AddManufacturer(db, item.Manufacturer);
       



                // Shared timestamp; new speakers are never predefined and get no reference data.
                long ts = GetUnixTimestamp();
                t = new Transducer()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialLeft = left,
                    SerialRight = right,
                    TransducerType = tranType,
                    IsPreDefined = false,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = ts,
                    LastModified = ts
                };

                // A new speaker overwrites the audiometer's Speaker slot.
                if (aud != null)
                {
                    aud.Speaker = t;
                    aud.SpeakerId = t.Id;
                }

                db.Transducers.Add(t);

            }
            else
            {
                // A matched speaker fills the slot only when it is empty.
                if (aud != null)
                {
                    if (aud.Speaker == null)
                    {
                        aud.Speaker = t;
                        aud.SpeakerId = t.Id;
                    }

                }
            }
            return t;
        }


        /// <summary>
        /// Adds the equipment used in test.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="tsr">The tsr.</param>
        /// <param name="aud">The aud.</param>
        /// <param name="data">The data.</param>
        private void AddEquipmentUsedInTest(AudCalContext db, TestSuiteResult tsr, Audiometer aud, CalData data)
        {
            // The legacy setup lists every device slot read below.
            TestSetupData setup = data.Setup;

            // e and rs are reused across all the sections below; each section assigns fresh
            // instances before using them.
            EquipmentUsedInTest e = null;
            DataAccess.ReceiverSet rs = null;

            // Every EquipmentUsedInTest row for this test shares this timestamp.
            long ts = GetUnixTimestamp();

            //Meter
            if (ValidateMeter(setup.Slm))
            {
                // Each device has its own try/catch, so a failure skips only that device and the
                // import continues. Anything AddMeter added to the context before the failure
                // stays there.
                try
                {
                    Meter m = AddMeter(db, setup.Slm);

                    // The row links the test result to the meter id, with a general meter subtype.
                    e = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = m.Id,
                        EquipmentType = (int)EquipmentType.Meter,
                        EquipmentSubType = (int)MeterType.General,
                        CreatedOn = ts,
                        LastModified = ts
                    };
                    db.EquipmentUsedInTests.Add(e);
                }
                catch (Exception)
                {

                }
            }

            //Preamp
            if (ValidatePreamp(setup.Preamp))
            {
                // Same pattern for the preamp: validate, resolve or create, then record the usage
                // row.
                try
                {
                    Preamp p = AddPreamp(db, setup.Preamp);

                    e = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = p.Id,
                        EquipmentType = (int)EquipmentType.Preamp,
                        EquipmentSubType = (int)PreampType.General,
                        CreatedOn = ts,
                        LastModified = ts
                    };
                    db.EquipmentUsedInTests.Add(e);
                }
                catch (Exception)
                {

                }
            }

            //Calibrator
            if (ValidateCalibrator(setup.Calibrator))
            {
                // Same pattern for the calibrator.
                try
                {
                    Calibrator c = AddCalibrator(db, setup.Calibrator);

                    e = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = c.Id,
                        EquipmentType = (int)EquipmentType.Calibrator,
                        EquipmentSubType = (int)CalibratorType.General,
                        CreatedOn = ts,
                        LastModified = ts
                    };
                    db.EquipmentUsedInTests.Add(e);
                }
                catch (Exception)
                {

                }

            }


            //Coupler and Microphone pair (check microphone first)
            for (int n = 0; n < 7; n++)
            {
                // Seven microphone slots. Slot index n is passed to AddCoupler and stored as
                // EquipmentSubType. GetMicrophoneUsedInTest later compares that subtype with a
                // coupler's LegacyCouplerType, which is how earphones and speakers find the
                // microphone recorded here.
                if (ValidateMicrophone(setup.Mic[n]))
                {
                    try
                    {
                        Microphone mic = AddMicrophone(db, setup.Mic[n]);
                        // The coupler is created under the microphone's manufacturer and then
                        // bound to that microphone.
                        Coupler c = AddCoupler(db, n, mic.ManufacturerId);
                        c.Microphone = mic;
                        c.MicrophoneId = mic.Id;
                        // Microphone receiver sets have no mastoid.
                        rs = AddReceiverSet(db, null, c.Id, mic.Id);

                        e = new EquipmentUsedInTest()
                        {
                            TestResultId = tsr.Id,
                            EquipmentId = mic.Id,
                            EquipmentType = (int)EquipmentType.Microphone,
                            EquipmentSubType = n,
                            CreatedOn = ts,
                            LastModified = ts
                        };
                        db.EquipmentUsedInTests.Add(e);
                    }
                    catch (Exception)
                    {

                    }
                }
            }


            //mastoid
            if (ValidateMastoid(setup.Mastoid))
            {
                try
                {
                    // The mastoid step runs before the vibrator step, which looks up the mastoid
                    // used in this test.
                    Mastoid m = AddMastoid(db, setup.Mastoid);

                    // The receiver set uses the mastoid, its coupler and that coupler's
                    // microphone; if m.Coupler is null, the exception is caught and no row is
                    // added.
                    rs = AddReceiverSet(db, m.Id, m.CouplerId, m.Coupler.MicrophoneId);

                    e = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = m.Id,
                        EquipmentType = (int)EquipmentType.Mastoid,
                        EquipmentSubType = (int)MastoidType.General,
                        CreatedOn = ts,
                        LastModified = ts
                    };
                    db.EquipmentUsedInTests.Add(e);
                }
                catch (Exception)
                {

                }
            }

            //audiometer
            if (ValidateAudiometer(setup.Audiometer))
            {
                // Only the validation reads setup.Audiometer; the row records the Id of the aud
                // argument.
                try
                {
                    // Audiometer usage row with a general subtype.
                    e = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = aud.Id,
                        EquipmentType = (int)EquipmentType.Audiometer,
                        EquipmentSubType = (int)AudiometerType.General,
                        CreatedOn = ts,
                        LastModified = ts
                    };
                    db.EquipmentUsedInTests.Add(e);
                }
                catch (Exception)
                {

                }
            }


            //earphone and couplers
            EquipmentType eType = EquipmentType.SupraEarphone;
            // These values are reassigned for each valid earphone slot in the switch below.
            TransducerType tranType = TransducerType.SupraAural;
            LegacyTransducerType legTranType = LegacyTransducerType.SupraAural;
            // Three earphone slots. Index i cast to EarphoneType picks the row's type, so slot
            // order follows the enum values.
            for (int i = 0; i < 3; i++)
            {
                if (ValidateEarphone(setup.Phone[i]))
                {
                    try
                    {
                        switch ((EarphoneType)i)
                        {
                            case EarphoneType.SupraAural:
                                eType = EquipmentType.SupraEarphone;
                                tranType = TransducerType.SupraAural;
                                legTranType = LegacyTransducerType.SupraAural;
                                break;
                            case EarphoneType.Insert:
                                eType = EquipmentType.InsertEarphone;
                                tranType = TransducerType.Insert;
                                legTranType = LegacyTransducerType.Insert;
                                break;
                            case EarphoneType.CircumAural:
                                eType = EquipmentType.CircumEarphone;
                                tranType = TransducerType.CircumAural;
                                legTranType = LegacyTransducerType.CircumAural;
                                break;
                        }

                        // AddEarphone takes the type from setup.Phone[i].Type, while the usage
                        // row's type here comes from the slot index.
                        Transducer tphone = AddEarphone(db, setup.Phone[i], aud);
                        // The coupler comes from the earphone's legacy coupler code, under
                        // BrireToManId.
                        Coupler c = AddCoupler(db, setup.Phone[i].Coupler, BrireToManId);
                        // Finds the microphone recorded earlier for this test whose subtype
                        // matches the coupler's legacy type; the result may be null.
                        Microphone mic = GetMicrophoneUsedInTest(db, tsr, c);

                        // For earphones the receiver is the coupler.
                        tphone.ReceiverId = c.Id; //we set this here because we have all the info we need
                        // The null-conditionals let a missing microphone produce a receiver set
                        // with a null microphone id.
                        rs = AddReceiverSet(db, null, c?.Id, mic?.Id);

                        e = new EquipmentUsedInTest()
                        {
                            TestResultId = tsr.Id,
                            EquipmentId = tphone.Id,
                            EquipmentType = (int)eType,
                            EquipmentSubType = (int)tranType,
                            CreatedOn = ts,
                            LastModified = ts
                        };
                        db.EquipmentUsedInTests.Add(e);

                        // Pairs the earphone with its receiver set for later lookup by legacy
                        // transducer type.
                        TransducerReceiverSetIdPair pair = new TransducerReceiverSetIdPair()
                        {
                            transducerId = tphone.Id,
                            receiverSetId = rs.Id
                        };

                        // The map entry is added after the usage row, so if this Add throws, the
                        // row stays in the context and the catch hides the failure.
                        _transReceiverSetMap.Add(legTranType, pair);

                    }
                    catch (Exception)
                    {

                    }

                }
            }


            //vibrator
            if (ValidateVibrator(setup.Vibrator))
            {
                try
                {
                    // The vibrator is attached to the audiometer's Vibrator slot when that slot is
                    // empty or the vibrator is new.
                    Transducer tvib = AddVibrator(db, setup.Vibrator, aud);
                    Coupler c = AddCoupler(db, setup.Vibrator.Coupler, BrireToManId);
                    // If no mastoid is found, reading mast.Id below throws, and the catch skips
                    // the rest of this section after the vibrator and coupler were already added.
                    Mastoid mast = GetMastoidUsedInTest(db, tsr, c);

                    tvib.ReceiverId = mast.Id; //we set this here because that is the type we want for this device not the micropohne
                    // The vibrator receiver set holds the mastoid and coupler and no microphone.
                    rs = AddReceiverSet(db, mast.Id, c.Id, null);

                    // Vibrator rows always use subtype 0.
                    e = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = tvib.Id,
                        EquipmentType = (int)EquipmentType.Vibrator,
                        EquipmentSubType = 0,
                        CreatedOn = ts,
                        LastModified = ts
                    };
                    db.EquipmentUsedInTests.Add(e);

                    TransducerReceiverSetIdPair pair = new TransducerReceiverSetIdPair()
                    {
                        transducerId = tvib.Id,
                        receiverSetId = rs.Id
                    };

                    // One vibrator map entry per call, keyed by the legacy vibrator type.
                    _transReceiverSetMap.Add(LegacyTransducerType.Vibrator, pair);

                }
                catch (Exception)
                {

                }
            }


            //speakers
            for (int i = 0; i < 2; i++)
            {
                // Two speaker slots; index i is stored as EquipmentSubType.
                if (ValidateSpeaker(setup.Speaker[i]))
                {
                    try
                    {
                        Transducer tspeak = AddSpeaker(db, setup.Speaker[i], aud);
                        // Speakers always use the legacy None coupler, so the microphone lookup
                        // matches a microphone recorded with that coupler type's subtype.
                        Coupler c = AddCoupler(db, (int)LegacyCouplerType.None, BrireToManId);
                       
                        Microphone mic = GetMicrophoneUsedInTest(db, tsr, c);

                        // For speakers the receiver is the microphone; a null microphone throws
                        // here and the speaker's row is skipped.
                        tspeak.ReceiverId = mic.Id;
                        rs = AddReceiverSet(db, null, c.Id, mic.Id);

                        e = new EquipmentUsedInTest()
                        {
                            TestResultId = tsr.Id,
                            EquipmentId = tspeak.Id,
                            EquipmentType = (int)EquipmentType.Speaker,
                            EquipmentSubType = i,
                            CreatedOn = ts,
                            LastModified = ts
                        };
                        db.EquipmentUsedInTests.Add(e);

                        // The second speaker still gets a usage row and a receiver set, but no map
                        // entry.
                        if (i == 0)
                        {
                            //In Legacy, there is only one speaker that uses a microphone.  that is the field (diffuse) speaker this is mapped to
                            TransducerReceiverSetIdPair pair = new TransducerReceiverSetIdPair()
                            {
                                transducerId = tspeak.Id,
                                receiverSetId = rs.Id
                            };
                            _transReceiverSetMap.Add(LegacyTransducerType.Speaker, pair);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Gets the microphone used in test.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="tsr">The tsr.</param>
        /// <param name="coup">The coup.</param>
        /// <returns></returns>
        private Microphone GetMicrophoneUsedInTest(AudCalContext db, TestSuiteResult tsr, Coupler coup)
        {
            // The query reads only Local entities, so it sees rows added in this import (saved or
            // not) and ignores rows that exist only in the database. It joins usage rows to
            // microphones by id and keeps rows for this test whose subtype equals the coupler's
            // legacy type.
            var query = from e in db.EquipmentUsedInTests.Local
                join mic in db.Microphones.Local on e.EquipmentId equals mic.Id
                where e.TestResultId == tsr.Id && e.EquipmentType == (int) EquipmentType.Microphone &&
                      e.EquipmentSubType == coup.LegacyCouplerType
                select mic;

            if (query == null)
            {
                return null; //should never happen, but safety first
            }

            // Returns the first match in Local order, or null when no microphone of that coupler
            // type was recorded for this test.
            return query.FirstOrDefault();

        }
    }


}
