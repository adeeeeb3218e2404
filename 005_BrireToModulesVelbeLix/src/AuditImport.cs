/*
 * Creates or reuses equipment records in an AudCalContext from legacy audit info items. Each
 * device method resolves its Model through AddModel first. It then looks for a device with that
 * model id and serial number, searching the context's Local set before querying the store. A new
 * entity gets an id from GetNewId(KeyToken) and one Unix timestamp for both CreatedOn and
 * LastModified, and is only added to the context; no method here calls SaveChanges. AddMastoid
 * chains into AddMicrophone and AddMastoidCouplerResponse, which calls AddCoupler once per valid
 * response curve.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;

using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.Modules.VelbeLix.DataAccess;
using static BrireTo.SelmeVex.LDCommon.Core.LDConvert;


namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport :IDisposable
    {

        #region Utility
        /// <summary>
        /// Returns an existing manufacturer or a newly added one, never null. Names are compared
        /// after trimming and lower-casing both sides, so an input of "Acme " matches a stored
        /// "acme". A null name takes the blank branch because IsNullOrWhiteSpace covers null.
        /// </summary>
        private Manufacturer AddManufacturer(AudCalContext db, string name)
        {
            Manufacturer man = null;
            // Blank names share one placeholder manufacturer. The listed aliases are folded into
            // "BrireTo" before the lookup so they reuse that entry.
            if (String.IsNullOrWhiteSpace(name))
            {
                name = "Unknown Manufacturer";
            }
            else if (name.ToLower().Contains("lorratec") && name.ToLower().Contains("briverel"))
            {
                name = "BrireTo";
            }
            else if (name.ToUpper().Trim() == "LD")
            {
                name = "BrireTo";
            }
            else if (name.ToUpper().Trim().Contains("PCB"))
            {
                // The "LD" test needs the whole trimmed name, so " ld " matches but "LDX" does
                // not. The "PCB" test matches anywhere in the name, so "xpcb-2" also becomes
                // "BrireTo".
                name = "BrireTo";
            }

            // The Local set is searched first because an entity added earlier in this context but
            // not yet saved is not returned by a database query. Without that check, two calls
            // with the same name before a save would add two manufacturers.
            man = db.Manufacturers.Local.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower()) ?? db.Manufacturers.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower());

            if (man == null)
            {
                var timestamp = GetUnixTimestamp();

                // The stored name is the trimmed form of the possibly replaced name. This keeps
                // later trimmed comparisons consistent with what was inserted.
                man = new Manufacturer()
                {
                    Id = GetNewId(KeyToken),
                    Name = name.Trim(),
                    RecordStatus = (int)RecordStatus.Installed,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                db.Manufacturers.Add(man);
            }
            return man;
        }

        /// <summary>
        /// Models follow the same find-or-add pattern, but the key also includes the equipment
        /// type. A meter model "X1" and a preamp model "X1" are therefore separate rows.
        /// </summary>
        private Model AddModel(AudCalContext db, string model, EquipmentType type)
        {
            Model mod = null;
            if (string.IsNullOrWhiteSpace(model))
            {
                // The placeholder name includes the enum name, so a blank preamp model becomes
                // "Unknown Preamp Model" and stays apart from other types' placeholders.
                model = "Unknown " + Enum.GetName(typeof(EquipmentType), type) + " Model";
            }

            // Local is checked before the store for the same reason as in AddManufacturer. Without
            // it, a model added earlier in this unit of work would be created again.
            mod = db.Models.Local.FirstOrDefault(x => x.Name.Trim().ToLower() == model.Trim().ToLower() && x.EquipmentType == (int)type) ?? db.Models.FirstOrDefault(x => x.Name.Trim().ToLower() == model.Trim().ToLower() && x.EquipmentType == (int)type);
            if (mod == null)
            {
                var timestamp = GetUnixTimestamp();
                mod = new Model()
                {
                    Id = GetNewId(KeyToken),
                    Name = model.Trim(),
                    EquipmentType = (int)type,
                    RecordStatus = (int)RecordStatus.Installed,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                db.Models.Add(mod);
            }
            return mod;
        }
        #endregion

        #region Import Functions
        /// <summary>
        /// Returns the meter found by model id and the raw item serial number. Otherwise it creates
        /// a meter, and the manufacturer is resolved only on that path.
        /// </summary>
        private Meter AddMeter(AudCalContext db, SlmInfo item)
        {
            Meter m = null;

            Model mod = AddModel(db, item.Model, EquipmentType.Meter);
            m = db.Meters.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber) ?? db.Meters.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber);

            if (m == null)
            {
                // The default is written back into the caller's item, so the item is changed after
                // the call. An existing meter leaves the item untouched.
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Meter Manufacturer"; ;
                }

                var man = this.AddManufacturer(db, item.Manufacturer);

                var timestamp = GetUnixTimestamp();

                // A model whose name contains "824" gives the new meter the Custom3 status rather
                // than Installed. For example, a model named "LD 824" gets Custom3 and "LD 831"
                // gets Installed. A blank serial number is stored as "Unknown".
                m = new Meter()
                {
                    Id = GetNewId(KeyToken),
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialNumber = !String.IsNullOrWhiteSpace(item.SerialNumber) ? item.SerialNumber : "Unknown",
                    CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                    RecordStatus = (mod.Name.Contains("824")) ? (int)RecordStatus.Custom3 : (int)RecordStatus.Installed,
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                // The meter is only tracked as added here; it reaches the store when the caller
                // saves the context.
                db.Meters.Add(m);
            }
            return m;

        }

        /// <summary>
        /// Same find-or-create flow as AddMeter, but a new preamp is always Installed, whatever its
        /// model name.
        /// </summary>
        private Preamp AddPreamp(AudCalContext db, PreampInfo item)
        {
            Preamp p = null;

            Model mod = AddModel(db, item.Model, EquipmentType.Preamp);
            p = db.Preamps.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber) ?? db.Preamps.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber);

            if (p == null)
            {
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    // The preamp-specific default keeps an unnamed preamp maker apart from the
                    // other unknown-manufacturer placeholders.
                    item.Manufacturer = "Unknown Preamp Manufacturer"; ;
                }

                var man = this.AddManufacturer(db, item.Manufacturer);

                var timestamp = GetUnixTimestamp();

                p = new Preamp()
                {
                    Id = GetNewId(KeyToken),
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialNumber = !String.IsNullOrWhiteSpace(item.SerialNumber) ? item.SerialNumber : "Unknown",

                    CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                    RecordStatus = (int)RecordStatus.Installed,

                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                db.Preamps.Add(p);
            }
            return p;

        }
        /// <summary>
        /// Same flow as the other device methods; a new calibrator also copies the calibration
        /// frequency and level from the item.
        /// </summary>
        private Calibrator AddCalibrator(AudCalContext db, CalibratorInfo item)
        {

            Calibrator c = null;
            Model mod = AddModel(db, item.Model, EquipmentType.Calibrator);
            c = db.Calibrators.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber) ?? db.Calibrators.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber);

            if (c == null)
            {
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Calibrator Manufacturer"; ;
                }

                var man = this.AddManufacturer(db, item.Manufacturer);

                var timestamp = GetUnixTimestamp();

                // Manufacturer and model are set both as navigation objects and as id values, so
                // the links hold even for entities that are only tracked and not yet saved.
                c = new Calibrator()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialNumber = !String.IsNullOrWhiteSpace(item.SerialNumber) ? item.SerialNumber : "Unknown",

                    CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                    CalFrequency = item.Frequency,
                    CalLevel = item.Level,
                    RecordStatus = (int)RecordStatus.Installed,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                db.Calibrators.Add(c);
            }
            return c;

        }

        /// <summary>
        /// A new microphone stores its sensitivity and two correction curves, Response and
        /// GridCorrection, converted to byte arrays through ToByteArray.
        /// </summary>
        private Microphone AddMicrophone(AudCalContext db, MicrophoneInfo item)
        {
            Microphone m = null;

            Model mod = AddModel(db, item.Model, EquipmentType.Microphone);
            m = db.Microphones.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber) ?? db.Microphones.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber);

            if (m == null)
            {
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Microphone Manufacturer"; ;
                }

                var man = this.AddManufacturer(db, item.Manufacturer);

                var timestamp = GetUnixTimestamp();

                // Unlike the mastoid and coupler methods, nothing here links the microphone to
                // other entities beyond its manufacturer and model.
                m = new Microphone()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialNumber = !String.IsNullOrWhiteSpace(item.SerialNumber) ? item.SerialNumber : "Unknown",
                    CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                    Sensitivity = item.Sensitivity,
                    ResponseCorrection = item.Response.ToByteArray(),
                    GridCorrection = item.GridCorrection.ToByteArray(),
                    RecordStatus = (int)RecordStatus.Installed,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                db.Microphones.Add(m);
            }
            return m;

        }

        /// <summary>
        /// Order matters for a new mastoid: it is built first, then the optional calibration
        /// microphone is linked, then the response curves may set its default coupler, and only
        /// then is it added. An existing mastoid skips all of these steps.
        /// </summary>
        private Mastoid AddMastoid(AudCalContext db, MastoidInfo item)
        {
            Mastoid m = null;

            Model mod = AddModel(db, item.Model, EquipmentType.Mastoid);
            m = db.Mastoids.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber) ?? db.Mastoids.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber);

            if (m == null)
            {
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    // Unlike the other device methods, this default assignment is followed by a
                    // single semicolon only; it writes back into the item the same way.
                    item.Manufacturer = "Unknown Mastoid Manufacturer";
                }

                var man = this.AddManufacturer(db, item.Manufacturer);

                var timestamp = GetUnixTimestamp();

                m = new Mastoid()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialNumber = !String.IsNullOrWhiteSpace(item.SerialNumber) ? item.SerialNumber : "Unknown",

                    Sensitivity = item.Sensitivity,
                    CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),

                    RecordStatus = (int)RecordStatus.Installed,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                // A microphone is created or reused and linked only when ValidateMicrophone
                // accepts CalMic; otherwise the mastoid keeps no microphone.
                if (ValidateMicrophone(item.CalMic))
                {
                    var cmic = AddMicrophone(db, item.CalMic);
                    m.Microphone = cmic;
                    m.MicrophoneId = cmic.Id;
                }

                // The id of the manufacturer resolved for this mastoid decides which branch of
                // AddMastoidCouplerResponse runs. Passing an alias such as "LD" resolves to the
                // BrireTo entry and takes the three-curve branch.
                AddMastoidCouplerResponse(db, man.Id, item, m);
                db.Mastoids.Add(m);
            }

            return m;
        }
        /// <summary>
        /// Couplers are identified by legacy type number and manufacturer id, not by serial number;
        /// every coupler created here has the serial "Unknown".
        /// </summary>
        private Coupler AddCoupler(AudCalContext db, int type, long manId)
        {
            Coupler cp = null;
            cp = db.Couplers.Local.FirstOrDefault(x => x.LegacyCouplerType == type && x.ManufacturerId == manId) ?? db.Couplers.FirstOrDefault(x => x.LegacyCouplerType == type && x.ManufacturerId == manId);
            if (cp == null)
            {                
                // Only the C318, C9A and None cases depend on this flag. The other legacy types
                // always map to "BrireTo" models.
                var isBrireTo = db.Manufacturers.Find(BrireToManId) is Manufacturer man && man.Id == manId;

                var cType = CouplerType.None;
                var legCouplerType = LegacyCouplerType.None;

                var manString = String.Empty;
                var modelString = String.Empty;
                // The int is cast to the enum without a range check, so any number not listed
                // falls through to the default branch and is treated as None.
                switch((LegacyCouplerType)type)
                {

                    case LegacyCouplerType.C318:
                        cType = CouplerType.IEC60318_1;
                        legCouplerType = LegacyCouplerType.C318;

                        manString = isBrireTo ? "BrireTo" : "Unknown IEC 318-1 manufacturer";
                        modelString = isBrireTo ? "AEC101" : "IEC 60318-1";
                        break;

                    case LegacyCouplerType.C9A:
                        cType = CouplerType.IEC60318_3;
                        legCouplerType = LegacyCouplerType.C9A;

                        manString = isBrireTo ? "BrireTo" : "Unknown NBS 9-A manufacturer";
                        modelString = isBrireTo ? "AEC100" : "NBS 9A";
                        break;

                    // C711, HA1, HA2 and C201 map to fixed BrireTo model names whatever
                    // manufacturer is passed in.
                    case LegacyCouplerType.C711:
                        cType = CouplerType.IEC60318_4;
                        legCouplerType = LegacyCouplerType.C711;

                        manString = "BrireTo";
                        modelString = "AEC104";
                        break;

                    case LegacyCouplerType.CHA1:
                        cType = CouplerType.HA1;
                        legCouplerType = LegacyCouplerType.CHA1;

                        manString = "BrireTo";
                        modelString = "AEC102";
                        break;

                    case LegacyCouplerType.CHA2:
                        cType = CouplerType.HA2;
                        legCouplerType = LegacyCouplerType.CHA2;

                        manString = "BrireTo";
                        modelString = "AEC103";
                        break;

                    // C201 shares CouplerType IEC60318_1 with C318; the two stay apart through
                    // LegacyCouplerType and their model names.
                    case LegacyCouplerType.C201:
                        cType = CouplerType.IEC60318_1;
                        legCouplerType = LegacyCouplerType.C201;

                        manString = "BrireTo";
                        modelString = "AEC201";
                        break;

                    case LegacyCouplerType.None:
                    default:
                        cType = CouplerType.None;
                        legCouplerType = LegacyCouplerType.None;

                        manString = isBrireTo ? "BrireTo" : "Unknown Open Air";
                        modelString = isBrireTo ? "Speaker" : "(Speaker or B&K Mastoid)";
                        break;
                }

                // Find checks the context before the store, so a manufacturer added earlier in
                // this unit of work is found. The manString chosen above is used only when manId
                // matches no manufacturer. For example, with an existing non-BrireTo manId and
                // type C711, the coupler belongs to that manufacturer but uses model "AEC104".
                var man2 = db.Manufacturers.Find(manId) ?? AddManufacturer(db, manString);
                // The coupler model is looked up under EquipmentType.Coupler, so "Speaker" here is
                // a different row from any other equipment type's "Speaker".
                var mod = AddModel(db, modelString, EquipmentType.Coupler);

                var timestamp = GetUnixTimestamp();
                cp = new Coupler()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man2,
                    ManufacturerId = man2.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialNumber = "Unknown",

                    CouplerType = (int)cType,
                    LegacyCouplerType = (int)legCouplerType,

                    RecordStatus = (int)RecordStatus.Installed,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                db.Couplers.Add(cp);

            }

            return cp;
        }

        /// <summary>
        /// A mastoid whose manufacturer is the BrireTo entry can take up to three curves (9A, 318,
        /// 201). Any other mastoid only stores its main Response, against the None coupler. An
        /// invalid curve adds no link.
        /// </summary>
        private void AddMastoidCouplerResponse(AudCalContext db, long manId, MastoidInfo item, Mastoid mastoid)
        {

            Coupler cp = null;
            MastoidCouplerResponseXref cx = null;
            // The first timestamp is overwritten before each link is built, so every link takes
            // the time at which it was created.
            long timestamp = GetUnixTimestamp();
            
            var responseType = 0;

            // This is the same check as in AddCoupler: the BrireToManId row must exist and its id
            // must equal manId.
            if (db.Manufacturers.Find(BrireToManId) is Manufacturer man && man.Id == manId)
            {
                if (IsValidResponseArray(item.Response))
                {

                    // For a BrireTo mastoid the main Response curve is stored against the 9A
                    // coupler, while _318Response and _201Response go to the 318 and 201 couplers.
                    responseType = (int)LegacyCouplerType.C9A;
                    cp = AddCoupler(db, responseType, manId);
                    timestamp = GetUnixTimestamp();
                    cx = new MastoidCouplerResponseXref()
                    {
                        Mastoid = mastoid,
                        MastoidId = mastoid.Id,
                        Coupler = cp,
                        CouplerId = cp.Id,

                        ResponseCorrection = item.Response.ToByteArray(),

                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };
                    db.MastoidCouplerResponseXrefs.Add(cx);
                }
                // These checks are independent ifs, not else-ifs, so one call can add up to three
                // links for the same mastoid.
                if (IsValidResponseArray(item._318Response))
                {

                    responseType = (int)LegacyCouplerType.C318;
                    cp = AddCoupler(db, responseType, manId);
                    timestamp = GetUnixTimestamp();
                    cx = new MastoidCouplerResponseXref()
                    {
                        Mastoid = mastoid,
                        MastoidId = mastoid.Id,
                        Coupler = cp,
                        CouplerId = cp.Id,

                        ResponseCorrection = item._318Response.ToByteArray(),

                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };
                    db.MastoidCouplerResponseXrefs.Add(cx);
                }
                if (IsValidResponseArray(item._201Response))
                {
                    responseType = (int)LegacyCouplerType.C201;
                    cp = AddCoupler(db, responseType, manId);
                    timestamp = GetUnixTimestamp();
                    cx = new MastoidCouplerResponseXref()
                    {
                        Mastoid = mastoid,
                        MastoidId = mastoid.Id,
                        Coupler = cp,
                        CouplerId = cp.Id,

                        ResponseCorrection = item._201Response.ToByteArray(),

                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };
                    db.MastoidCouplerResponseXrefs.Add(cx);
                }
            }
            else
            {
                if (IsValidResponseArray(item.Response))
                {
                    // Every non-BrireTo mastoid shares the None coupler of its own manufacturer.
                    // AddCoupler finds it after the first call, so it is created only once per
                    // manufacturer.
                    responseType = (int)LegacyCouplerType.None;
                    cp = AddCoupler(db, responseType, manId);
                    timestamp = GetUnixTimestamp();
                    cx = new MastoidCouplerResponseXref()
                    {
                        Mastoid = mastoid,
                        MastoidId = mastoid.Id,
                        Coupler = cp,
                        CouplerId = cp.Id,

                        ResponseCorrection = item.Response.ToByteArray(),

                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };
                    db.MastoidCouplerResponseXrefs.Add(cx);
                }
            }

            // cp holds the last coupler linked in this call. For a BrireTo mastoid with all three
            // valid curves, the default becomes the C201 coupler. A coupler already set is kept,
            // and with no valid curve nothing changes.
            if(cp != null && mastoid.Coupler == null)
            {
                // Both the navigation object and the id are set, matching the way the other links
                // in this file are made.
                mastoid.Coupler = cp;
                mastoid.CouplerId = cp.Id;
            }
        }

        /// <summary>
        /// With no location passed, a new audiometer gets none and an existing one is left
        /// unchanged.
        /// </summary>
        private Audiometer AddAudiometer(AudCalContext db, AudiometerInfo item) => AddAudiometer(db, item, null);


        /// <summary>
        /// Returns the audiometer found by model and serial number, or creates one. Either way it
        /// attaches the given location where the rules below allow.
        /// </summary>
        private Audiometer AddAudiometer(AudCalContext db, AudiometerInfo item, Location loc)
        {
            Audiometer m = null;

            Model mod = AddModel(db, item.Model, EquipmentType.Audiometer);
            m = db.Audiometers.Local.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber) ?? db.Audiometers.FirstOrDefault(x => x.ModelId == mod.Id && x.SerialNumber == item.SerialNumber);

            if (m == null)
            {
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Audiometer Manufacturer";
                }

                var man = this.AddManufacturer(db, item.Manufacturer);

                var timestamp = GetUnixTimestamp();

                // TryParse sets tp to 0 when Type is blank or not numeric, so such audiometers get
                // type 0.
                int.TryParse(item.Type, out int tp);

                // Frequencies drops the first two entries of FreqsAvail before conversion; for
                // example, a 10-element array stores 8 values. NumberOfChannels is cast from its
                // item type to int.
                m = new Audiometer()
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = mod,
                    ModelId = mod.Id,
                    Description = "Added by Legacy Import",
                    SerialNumber = !String.IsNullOrWhiteSpace(item.SerialNumber) ? item.SerialNumber : "Unknown",

                    AudiometerType = tp,
                    FmModulationRate = item.FmModRate,
                    FmDeviation = item.FmDeviation,
                    InventoryNumber = item.InventoryNumber,
                    NumberOfChannels = (int)item.NumberOfChannels,
                    Options = item.Options.ToByteArray(),
                    Frequencies = item.FreqsAvail.Skip(2).ToArray().ToByteArray(),

                    CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                    RecordStatus = (int)RecordStatus.Installed,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                // A location passed in is linked to a new audiometer both as object and id.
                if (loc != null)
                {
                    m.Location = loc;
                    m.LocationId = loc.Id;
                }

                db.Audiometers.Add(m);
            }
            else
            {
                // An existing audiometer takes the location only if it has none, so a location set
                // earlier is never replaced by a later import.
                if (loc != null && m.Location == null)
                {
                    m.Location = loc;
                    m.LocationId = loc.Id;
                }
            }



            // The result is the tracked entity in both branches, so a caller can link further
            // records to it before saving.
            return m;
        }


        #endregion

    }
}
