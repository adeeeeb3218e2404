/*
 * Keeps an in-memory list of meter records that is loaded from an XML file under the default data
 * folder and written back by SaveCatalog. The static constructor builds the paths and calls
 * PopulateCatalog. PopulateCatalog keeps a sibling backup file, restores the main file from that
 * backup when the main one is missing, and imports the legacy TCP and USB connection text files
 * when neither file exists. Callers find records by id or by a mix of field values, and change
 * them directly or through the reflection-based SetProperty and GetProperty. BackupCatalog takes a
 * snapshot that RestoreCatalog and CompareToBackup later use. Connection states are reset to
 * Unknown on load and, on request, on save, so a connected state only lasts for the running
 * session.
 */
namespace BrireTo.SelmeVex.G4.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BrireTo.SelmeVex.G4.Utilities;
    using System.Windows;
    using BrireTo.SelmeVex.G4.ViewModels;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Reflection;
    using BrireTo.SelmeVex.G4.Dialogs;
    using BrireTo.SelmeVex.LDCommon.Core;
    using BrireTo.SelmeVex.LDCommon;
    using BrireTo.SelmeVex.LDCommon.Legacy;

    public static class MeterCatalog
    {
        /// <summary>
        /// The default path and "Misc" are joined without adding a separator, so this folder name
        /// depends on what GetDefaultPath returns.
        /// </summary>
        private static readonly string dataPath;
        /// <summary>
        /// The backup file path is derived from this one by replacing "MeterCatalog" with
        /// "BackupCatalog".
        /// </summary>
        private static readonly string catalogFilePathName;
        /// <summary>
        /// This is the live list, and it is reassigned rather than only mutated by PopulateCatalog
        /// and RestoreCatalog, so a reference to the list taken earlier goes stale after either
        /// call. BackupCatalog and SaveCatalog cast it to List, so it must stay a List instance.
        /// </summary>
        private static IList<MeterUniqueId> Catalog;
        /// <summary>
        /// Holds deep copies made by BackupCatalog; CompareToBackup and RestoreCatalog read it.
        /// </summary>
        private static IList<MeterUniqueId> CatCopy;
        /// <summary>
        /// Every field is zero-padded, so stored strings compare as text in time order. The '/' and
        /// ':' characters in a .NET custom format are replaced by the current culture's date and
        /// time separators.
        /// </summary>
        private const string dateTimeFormatString = "yyyy/MM/dd HH:mm:ss";

        /// <summary>
        /// Default constructor.
        /// </summary>
        static MeterCatalog()
        {
            dataPath = SlmCore.GetDefaultPath(true) + "Misc";
            catalogFilePathName = dataPath + @"\MeterCatalog.txt";
            // Both lists must exist before PopulateCatalog runs, because it clears Catalog and its
            // legacy import path calls Insert, which adds to Catalog.
            Catalog = new List<MeterUniqueId>();
            CatCopy = new List<MeterUniqueId>();
            // This runs the first time any member of the class is touched, so the first lookup or
            // save triggers the file I/O.
            PopulateCatalog(true);
        }

        /// <summary>
        /// Determine if a meter is already connected to the app (prevent duplicate connections).
        /// </summary>
        /// <param name="model"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static bool IsAlreadyConnected(MeterType model, string serialNumber)
        {
            // Only TCP or USB connected counts here; the overload that takes a meter object also
            // counts serial, analog and upgrading states.
            bool result = false;
            foreach (MeterUniqueId meter in Catalog)
            {
                // Model and serial must both match exactly; the first matching entry that is
                // connected ends the scan and is logged.
                if (meter.Model == model && meter.SerialNumber == serialNumber)
                {
                    if(MeterUniqueId.ConnectionStates.TcpConnected == meter.ConnectionState
                        || MeterUniqueId.ConnectionStates.UsbConnected == meter.ConnectionState)
                    {
                        result = true;  // Found it!
                        LogFile.WriteConnectionsLog(string.Format("IsAlreadyConnected() reports 'Connected': {0}, {1}",
                            meter.MeterName, serialNumber), false);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Determine if a meter is already connected to the app (prevent duplicate connections).
        /// </summary>
        /// <param name="meter"></param>
        /// <returns></returns>
        public static bool IsAlreadyConnected(MeterUniqueId meter)
        {
            // Six states count as connected: USB, TCP, serial, analog, and the two upgrading
            // states, so a meter that is being upgraded blocks a new connection.
            bool result = ((meter.ConnectionState == MeterUniqueId.ConnectionStates.UsbConnected)
                            || MeterUniqueId.ConnectionStates.TcpConnected == meter.ConnectionState
                            || (meter.ConnectionState == MeterUniqueId.ConnectionStates.SerialConnected)
                            || (meter.ConnectionState == MeterUniqueId.ConnectionStates.AnalogConnected)
                            || (meter.ConnectionState == MeterUniqueId.ConnectionStates.TcpUpgrading)
                            || (meter.ConnectionState == MeterUniqueId.ConnectionStates.UsbUpgrading));
            // A log line is written only on a positive result, so the log records each refused
            // duplicate.
            if (result == true)
            {
                LogFile.WriteConnectionsLog(string.Format("IsAlreadyConnected() reports 'Connected': {0}, {1}",
                    meter.MeterName, meter.SerialNumber), false);
            }
            return result;
        }

        /// <summary>
        /// Updates the serial number and last connected of a meter.
        /// </summary>
        /// <param name="meterId"></param>
        /// <param name="serialNumber"></param>
        public static void UpdateSerNumAndLastConnected(int meterId, string serialNumber)
        {
            // The meterId must be present in the catalog, since GetMeterById yields null for an
            // unknown id. The changes below apply to the catalog's own object, not a copy.
            MeterUniqueId meter = GetMeterById(meterId);
            meter.LastConnected = DateTime.Now.ToString(dateTimeFormatString);
            meter.SerialNumber = serialNumber;
        }

        /// <summary>
        /// Determine if a single meter (not a combined meter) is already connected to the app.
        /// </summary>
        /// <param name="meterId"></param>
        /// <returns></returns>
        public static bool IsDuplicateConnected(int meterId)
        {
            // As in UpdateSerNumAndLastConnected, the id must exist in the catalog for the state
            // check to have a meter to read.
            MeterUniqueId meter = GetMeterById(meterId);
            return IsAlreadyConnected(meter);
        }

        /// <summary>
        /// Determines connection status directly from a meter object.
        /// </summary>
        /// <param name="meter"></param>
        /// <returns></returns>
        public static bool IsUpgrading(MeterUniqueId meter)
        {
            // Only the USB and TCP upgrading states count.
            return (meter.ConnectionState == MeterUniqueId.ConnectionStates.UsbUpgrading
                || meter.ConnectionState == MeterUniqueId.ConnectionStates.TcpUpgrading);
        }

        /// <summary>
        /// Determine if a meter is currently being upgraded over USB or TCP.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static bool IsUpgrading(MeterType model, string serialNumber)
        {
            bool result = false;

            // The scan does not stop early; the result is true if any entry with this model and
            // serial is upgrading.
            foreach (MeterUniqueId meter in Catalog)
            {
                if ((meter.Model == model) && (meter.SerialNumber == serialNumber) && IsUpgrading(meter))
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Insert a new meter into the catalog.
        /// </summary>
        /// <param name="meter"></param>
        /// <returns></returns>
        public static int Insert(MeterUniqueId meter)
        {
            // An ID of 0 marks an unassigned record, and GetId hands it the lowest free positive
            // id; for example, with ids {1,2,4} in use, the new record gets 3.
            if (meter.ID == 0)
            {
                meter.ID = GetId();  // assign new id from sequence
            }
            else
            {
                // A record with a nonzero id replaces any entry with the same id. The new object
                // is appended at the end, so the catalog order changes, which CompareToBackup
                // treats as a difference.
                Remove(meter.ID);  // delete this one so we don't have conflict
            }
            // The caller's object itself is stored, not a copy, so later edits through that
            // reference change the catalog entry.
            Catalog.Add(meter);
            return meter.ID;
        }

        /// <summary>
        /// Return a copy of all the meter id's.
        /// </summary>
        /// <returns></returns>
        public static List<int> GetMeterIDsList()
        {
            // The ids come in catalog order, in a new list, so the caller can change the catalog
            // while walking the result.
            List<int> retVal = new List<int>();
            foreach (MeterUniqueId meter in Catalog)
            {
                retVal.Add(meter.ID);
            }
            return retVal;
        }

        /// <summary>
        /// The result is built with the copy constructor, so edits to it do not reach the catalog;
        /// an unknown id gives null, and with duplicate ids the first entry wins.
        /// </summary>
        public static MeterUniqueId GetMeterCopyById(int id)
        {
            MeterUniqueId found = null;
            IEnumerable<MeterUniqueId> meterObjectsList = Catalog.Where(x => x.ID == id);
            if (meterObjectsList.Count() >= 1)
            {
                found = meterObjectsList.First();
            }
            if (found == null)
                return null;
            else
                return new MeterUniqueId(found);
        }

        /// <summary>
        /// Each supplied argument (non-empty string, nonzero port, model or state other than
        /// Unknown) becomes a filter over the catalog. If any active filter matches nothing, the
        /// result is null. Otherwise the match lists are intersected and the first survivor is
        /// returned as a copy. A call with every argument left at its default also returns null.
        /// </summary>
        public static MeterUniqueId GetMeterByValue(MeterType model,
            string serNum = "", string ipAddress = "", int port = 0,
            MeterUniqueId.ConnectionStates connState = MeterUniqueId.ConnectionStates.Unknown, string meterName = "")
        {
            // This starts true and becomes false as soon as any active criterion matches zero
            // entries, which overrides the intersection step.
            bool foundSomething = true;
            MeterUniqueId found = null;
            List<IEnumerable<MeterUniqueId>> listOfLinqResults = new List<IEnumerable<MeterUniqueId>>();

            if (string.IsNullOrEmpty(serNum) == false)
            {
                if(CheckList(Catalog.Where(x => x.SerialNumber == serNum), listOfLinqResults) == false)
                {
                    foundSomething = false;
                }
            }
            if (string.IsNullOrEmpty(ipAddress) == false)
            {
                // Besides an exact IP match, a lookup by "localhost" (case-insensitive) also
                // matches every entry whose AvailConnections includes the USB flag, whatever IP it
                // stores.
                if(CheckList(Catalog.Where(x => x.IpAddress == ipAddress ||
                (((x.AvailConnections & MeterUniqueId.AvailConnTypes.USB) == MeterUniqueId.AvailConnTypes.USB) && (ipAddress.ToLower() == "localhost"))), listOfLinqResults) == false)
                {
                    foundSomething = false;
                }
            }
            if (port != 0)
            {
                // The localhost test uses the ipAddress argument, so USB entries pass the port
                // filter only when the caller also passed "localhost" as the address.
                if(CheckList(Catalog.Where(x => x.Port == port ||
                (((x.AvailConnections & MeterUniqueId.AvailConnTypes.USB) == MeterUniqueId.AvailConnTypes.USB) && (ipAddress.ToLower() == "localhost"))), listOfLinqResults) == false)
                {
                    foundSomething = false;
                }
            }
            if (model != MeterType.Unknown)
            {
                // Models match exactly, or when both enum names contain "831", or when both
                // contain "LxT", so models within those name groups match each other.
                if(CheckList(Catalog.Where(x => ((x.Model == model) || (x.Model.ToString().Contains(@"831") && model.ToString().Contains(@"831")) || (x.Model.ToString().Contains(@"LxT") && model.ToString().Contains(@"LxT")))), listOfLinqResults) == false)
                {
                    foundSomething = false;
                }
            }
            // Because Unknown means no filter, a search cannot ask for entries whose state is
            // Unknown.
            if (MeterUniqueId.ConnectionStates.Unknown != connState)
            {
                if(CheckList(Catalog.Where(x => x.ConnectionState == connState), listOfLinqResults) == false)
                {
                    foundSomething = false;
                }
            }
            if (string.IsNullOrEmpty(meterName) == false)
            {
                if (CheckList(Catalog.Where(x => x.MeterName == meterName), listOfLinqResults) == false)
                {
                    foundSomething = false;
                }
            }
            if (foundSomething && listOfLinqResults.Count() > 0)
            {
                // Aggregate intersects the lists pairwise, using the default equality of
                // MeterUniqueId. For example, if serial matches {A,B} and model matches {B,C}, the
                // result is {B}. Order follows the first filter's list.
                IEnumerable<MeterUniqueId> resultObjList = listOfLinqResults.Aggregate((previousList, nextList)
                    => previousList.Intersect(nextList).ToList());
                // When several entries survive every filter, only the first is returned.
                found = resultObjList.Count() >= 1 ? resultObjList.ElementAt(0) : null;
            }

            if (found == null)
                return null;
            else
                return new MeterUniqueId(found);
        }

        /// <summary>
        /// This method will scan the list and delete any invalid enties.
        /// </summary>
        /// <param name="quietly"></param>
        public static void CleanUpCatalog(bool quietly = false)
        {
            // Entries with both serial number and IP address null or empty are removed. After each
            // removal the walk restarts from the new last index, so the loop ends only after a
            // full pass with no removals.
            int idx = Catalog.Count() - 1;
            while ((idx >= 0))
            {
                if (string.IsNullOrEmpty(Catalog[idx].SerialNumber) && string.IsNullOrEmpty(Catalog[idx].IpAddress))
                {
                    Catalog.RemoveAt(idx);
                    idx = Catalog.Count() - 1;
                    continue;
                }
                idx--;
            }
        }

        /// <summary>
        /// Remove a single existing meter from the catalog.
        /// </summary>
        /// <param name="meterId"></param>
        public static void Remove(int meterId)
        {
            // An unknown id does nothing. The object removed is the catalog's own instance, found
            // by GetMeterById.
            MeterUniqueId meter = GetMeterById(meterId);
            if (meter != null)
            {
                Catalog.Remove(meter);
            }
        }

        /// <summary>
        /// Remove a single existing meter from the catalog.
        /// </summary>
        /// <param name="meter"></param>
        public static void Remove(MeterUniqueId meter)
        {
            // List.Remove matches by Equals, so a copy from GetMeterCopyById or GetMeterByValue
            // removes an entry only if MeterUniqueId's equality treats copies as equal.
            Catalog.Remove(meter);
        }

        /// <summary>
        /// Update the date time that this model was evaluated.
        /// </summary>
        /// <param name="meterId"></param>
        public static void SetLastConnected(int meterId)
        {
            // SetProperty's result is ignored here, so an id that is not in the catalog leaves
            // nothing changed and gives no error.
            string lastConnected = DateTime.Now.ToString(dateTimeFormatString);
            SetProperty<string>(meterId, "LastConnected", lastConnected);
        }

        /// <summary>
        /// Get the next ID in the sequence.
        /// This capability was added to cover meters that don't have a SN.
        /// </summary>
        /// <returns></returns>
        public static int GetId()
        {
            // The ids currently in use are gathered so the lowest free one can be found.
            List<int> currentIdList = new List<int>();

            foreach (MeterUniqueId meter in Catalog)
            {
                currentIdList.Add(meter.ID);
            }
            // Range is lazy and Except skips used ids, so this yields the smallest positive id not
            // in use: {1,2,5} gives 3, and an empty catalog gives 1.
            return Enumerable.Range(1, int.MaxValue).Except(currentIdList).FirstOrDefault();
        }

        /// <summary>
        /// Assign a value to a property for the object with ID == meterID.
        /// This method uses Reflection and will lookup any property in the Meter class.
        /// 
        /// If the property is 'AvailConnections', the value is OR'ed into the current flags.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="meterID"></param>
        /// <param name="propName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool SetProperty<T>(int meterID, string propName, T value)
        {
            // The method returns false for an id of 0 or less, an unknown property name, a type
            // mismatch, or an id not in the catalog. T must equal the property type exactly; for
            // example, an int passed for an enum property fails. Calls such as SetProperty(id,
            // "ConnectionState", ConnectionStates.Unknown) infer T as the enum and succeed.
            bool retVal = true;

            if (meterID > 0)
            {
                PropertyInfo prop = typeof(MeterUniqueId).GetProperty(propName);
                if ((prop != null) && (typeof(T) == prop.PropertyType))
                {
                    MeterUniqueId meter = GetMeterById(meterID);
                    if (meter != null)
                    {
                        // AvailConnections is a flags value, and the new bits are ORed in at run
                        // time through dynamic, so this path can add flags but never clear them;
                        // USB plus TCPIP gives both.
                        if (propName == "AvailConnections")
                        {
                            dynamic tmp = (T)prop.GetValue(meter);
                            dynamic newVal = value | tmp;
                            prop.SetValue(meter, newVal);
                        }
                        else
                        {
                            // Every other property is overwritten on the catalog's live object.
                            prop.SetValue(meter, value);
                        }
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                else
                {
                    retVal = false;
                }
            }
            else
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Property getter that uses Reflection and will lookup any property in the Meter class.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="meterID"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public static T GetProperty<T>(int meterID, string propName)
        {
            // Unlike SetProperty, this throws ArgumentException for a bad id, an unknown name or a
            // type mismatch, yet it returns default(T) for a valid id that is not in the catalog.
            T retVal = default(T);

            if (meterID > 0)
            {
                PropertyInfo prop = typeof(MeterUniqueId).GetProperty(propName);
                if ((prop != null) && (typeof(T) == prop.PropertyType))
                {
                    MeterUniqueId meter = GetMeterById(meterID);
                    if (meter != null)
                    {
                        retVal = (T)prop.GetValue(meter);
                    }
                }
                else
                {
                    if (prop == null)
                        throw new ArgumentException(@"Property name passed in was not a valid property name!");
                    else
                        throw new ArgumentException(@"Value type passed in didn't match property type!");
                }
            }
            else
                throw new ArgumentException(@"The meterID passed in was invalid!");
            return retVal;
        }

        public static void Clear(bool confirm = true)
        {
            // With confirm left true, the user is shown a Yes/No prompt and only Yes clears the
            // list. Only the in-memory list is cleared; the file on disk changes only when
            // SaveCatalog runs.
            if (confirm == false || Dialogs.MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_confirmClearConnectionsTableEntries,
                BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_QUESTION, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None,
                WindowStyle.None, Dialogs.MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Yes)
            {
                Catalog.Clear();
            }
        }

        public static void BackupCatalog()
        {
            if (CatCopy == null)
                CatCopy = new List<MeterUniqueId>();
            CatCopy.Clear();
            // Each entry is deep-copied with the copy constructor, so later edits to catalog
            // entries leave the snapshot unchanged.
            CatCopy = ((List<MeterUniqueId>)Catalog).ConvertAll(meter => new MeterUniqueId(meter));
        }

        public static void RestoreCatalog()
        {
            if (Catalog == null)
                Catalog = new List<MeterUniqueId>();
            Catalog.Clear();
            // The snapshot is copied again rather than shared, so it survives for repeated
            // restores. Objects that callers still hold from before the restore are no longer in
            // the catalog.
            Catalog = ((List<MeterUniqueId>)CatCopy).ConvertAll(meter => new MeterUniqueId(meter));
        }

        /// <summary>
        /// This returns true when the catalog has changed since BackupCatalog: the counts differ or
        /// any pair at the same position fails IsIdenticalTo. Order matters, so the same entries in
        /// a new order count as changed.
        /// </summary>
        public static bool CompareToBackup()
        {
            bool retVal = true;
            if(Catalog.Count == CatCopy.Count)
            {
                retVal = false;
                for(int idx = 0; idx < Catalog.Count; idx++)
                {
                    if (Catalog[idx].IsIdenticalTo(CatCopy[idx]) == false)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }

        public static void PopulateCatalog(bool recurse = true)
        {
            string backupCatalogPath = catalogFilePathName;
            // Replace rewrites every "MeterCatalog" in the full path, so for a file named
            // MeterCatalog.txt in the Misc folder the backup is BackupCatalog.txt beside it.
            backupCatalogPath = backupCatalogPath.Replace("MeterCatalog", "BackupCatalog");
            try
            {
                // A missing main file is restored from the backup first; if that copy fails, the
                // failure is only logged and loading falls through to the legacy import branch.
                if ((File.Exists(catalogFilePathName) == false) && File.Exists(backupCatalogPath))
                {
                    File.Copy(backupCatalogPath, catalogFilePathName);

                }
            }
            catch (Exception ex)
            {
                LogFile.WriteConnectionsLog(
                    string.Format("Meter Catalog missing, backup exists, but couldn't copy backup to catalog.{0}" +
                        "Exception: {1}", Environment.NewLine, ex.Message), false);
            }



            if (File.Exists(catalogFilePathName))
            {
                try
                {
                    // The backup is refreshed from the main file before the main file is parsed,
                    // so the backup holds whatever the main file contained at startup.
                    if (File.Exists(backupCatalogPath))
                        File.Delete(backupCatalogPath);
                    File.Copy(catalogFilePathName, backupCatalogPath);
                }
                catch (Exception ex)
                {
                    LogFile.WriteConnectionsLog(
                        string.Format("Failed to create a backup copy of MeterCatalog.{0}" +
                            "Exception: {1}", Environment.NewLine, ex.Message), false);
                }

                // The old list is cleared and then replaced by the deserialized list, so no
                // earlier entries are merged in.
                Catalog.Clear();
                try
                {
                    // ReadFromXmlFile catches its own exceptions and returns null on failure, so a
                    // missing, unreadable or malformed file reaches the null branch and leaves an
                    // empty catalog.
                    Catalog = ReadFromXmlFile<List<MeterUniqueId>>(catalogFilePathName);
                    if (Catalog == null)
                    {
                        Catalog = new List<MeterUniqueId>();
                    }
                    else
                    {
                        foreach (var meter in Catalog)
                        {
                            // No meter is connected when the file is loaded, so saved connected
                            // states are discarded.
                            meter.ConnectionState = MeterUniqueId.ConnectionStates.Unknown;
                        }
                    }
                }
                catch (XmlException ex)
                {
                    LogFile.WriteConnectionsLog(
                        string.Format("Failed to read MeterCatalog.{0}" +
                        "Exception: {1}", Environment.NewLine, ex.Message), false);
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    LogFile.WriteConnectionsLog(
                        string.Format("Failed to read MeterCatalog.{0}" +
                        "Exception: {1}", Environment.NewLine, msg), false);
                }
            }
            else
            {
                string dir = Path.GetDirectoryName(catalogFilePathName);
                // Each legacy line is split at ":::" and its second part at '|'. TCP lines need at
                // least eight fields and USB lines at least five; shorter lines are skipped.
                ImportMetersFromConnectionDictionary(dir + @"\TcpConnectionsTable.txt", ConnectMode.TCPIP);
                ImportMetersFromConnectionDictionary(dir + @"\UsbConnectionsTable.txt", ConnectMode.USB);
                
                // The count is logged even when neither legacy file existed and nothing was
                // imported.
                LogFile.WriteConnectionsLog(string.Format(
                    "Recovered meters from obsolete 'Connections' files. Meter entries recovered: {0}", Catalog.Count), false);
            }
        }

        public static void SaveCatalog(bool disconnectAll = false)
        {
            try
            {
                // With disconnectAll, every entry's state is reset before writing, so the file
                // never stores a connected state.
                if (disconnectAll)
                {
                    foreach (MeterUniqueId meter in Catalog)
                    {
                        meter.ConnectionState = MeterUniqueId.ConnectionStates.Unknown;
                        // T is inferred as the ConnectionStates enum, which matches the property
                        // type, so SetProperty succeeds on the same live object.
                        SetProperty(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.Unknown);
                    }
                    LogFile.WriteConnectionsLog("SaveCatalog(): Forcing all ConnectionStates to 'Unknown'", false);
                }
                // The write replaces the file's contents, because append defaults to false.
                // WriteToXmlFile logs its own failures, so this catch sees only errors from the
                // loop above.
                WriteToXmlFile<List<MeterUniqueId>>(catalogFilePathName, (List<MeterUniqueId>)Catalog);
            }
            catch (Exception ex)
            {
                LogFile.WriteLog(string.Format("MeterCatalog save to disk failed with exception: {0}", ex.Message));
            }
        }

        public static int Count
        {
            get
            {
                return Catalog.Count;
            }
        }

        /// <summary>
        /// This returns the catalog's live object, not a copy (the first one if ids repeat), or
        /// null when the id is absent.
        /// </summary>
        private static MeterUniqueId GetMeterById(int id)
        {
            MeterUniqueId found = null;
            IEnumerable<MeterUniqueId> meterObjectsList = Catalog.Where(x => x.ID == id);
            if (meterObjectsList.Count() >= 1)  // Found something?
            {
                found = meterObjectsList.First();
            }
            return found;
        }

        /// <summary>
        /// A criterion is recorded only when its query has results. The stored Where queries run
        /// lazily, so they are enumerated again during the intersection in GetMeterByValue.
        /// </summary>
        private static bool CheckList(IEnumerable<MeterUniqueId> valueList, List<IEnumerable<MeterUniqueId>> listOfLists)
        {
            bool retVal = false;
            if (valueList.Count() > 0)  // this search turned up something
            {
                listOfLists.Add(valueList);  // Tack it onto the list of lists
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Equal names are kept as they are. Different names open a modal dialog; OK returns the
        /// typed text, and any other outcome joins both names with a space, so "A" and "B" give "A
        /// B".
        /// </summary>
        private static string GetCombinedMeterName(MeterUniqueId meter1, MeterUniqueId meter2)
        {
            string result = string.Empty;
            if (meter1.MeterName == meter2.MeterName)
            {
                result = meter1.MeterName;
            }
            else
            {
                EditCombinedMeterName editCombinedMeterNameDialog = new EditCombinedMeterName(meter1.MeterName, meter2.MeterName);

                editCombinedMeterNameDialog.ShowDialog();
                if (true == editCombinedMeterNameDialog.DialogResult)
                {
                    result = editCombinedMeterNameDialog.CombinedMeterName.Text;
                }
                else
                {
                    result = meter1.MeterName + " " + meter2.MeterName;
                }
            }
            return result;
        }

        /// <summary>
        /// Each line with enough fields becomes a new record stored through Insert. In TCP lines,
        /// field 5 gives the model, field 3 the port, field 6 LastConnected and field 7
        /// IpAddressVerified. In USB lines, field 2 gives the model and field 3 LastConnected.
        /// </summary>
        private static void ImportMetersFromConnectionDictionary(string path, ConnectMode mode)
        {
            try
            {
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] topArray = line.Split(new string[] { @":::" }, StringSplitOptions.None);
                        if (topArray.Count() >= 2)  // two parts
                        {
                            string[] botArray = topArray[1].Split('|');  // second array has a bunch more items.
                            if (mode == ConnectMode.TCPIP)
                            {
                                // int.Parse and bool.Parse throw on malformed text, and that
                                // exception ends the whole import of this file at the outer catch,
                                // so the remaining lines are skipped.
                                if (botArray.Count() >= 8)
                                {
                                    MeterType model = MeterViewModel.ConvertStringToModel(botArray[5]);
                                    MeterUniqueId item = new MeterUniqueId(botArray[0], model, botArray[1],
                                     botArray[2], int.Parse(botArray[3]), botArray[4], MeterUniqueId.AvailConnTypes.TCPIP,
                                     MeterUniqueId.ConnectionStates.Unknown, false)
                                    {
                                        LastConnected = botArray[6],
                                        IpAddressVerified = bool.Parse(botArray[7])
                                    };
                                    Insert(item);
                                }

                            }
                            else if (mode == ConnectMode.USB)
                            {
                                if (botArray.Count() >= 5)
                                {
                                    MeterType model = MeterViewModel.ConvertStringToModel(botArray[2]);
                                    MeterUniqueId item = new MeterUniqueId(botArray[0], model, botArray[1],
                                     "", 0, "", MeterUniqueId.AvailConnTypes.USB,
                                     MeterUniqueId.ConnectionStates.Unknown, false)
                                    {
                                        LastConnected = botArray[3]
                                    };
                                    Insert(item);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string notice = string.Format("Failed to import {0} Connections from obsolete file.\n\nException: {1}", mode.ToString(), ex.Message);
            }
        }

        /// <summary>
        /// The directory is created first and the file is then serialized with XmlSerializer. Any
        /// exception is logged and not rethrown, so callers cannot tell whether the write
        /// succeeded. The writer is closed in finally even when serialization fails.
        /// </summary>
        private static void WriteToXmlFile<T>(string filePath, T objectToWrite,
                                             bool append = false) where T : new()
        {
            TextWriter writer = null;
            try
            {
                // Must create the directory structure first!
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                var serializer = new XmlSerializer(typeof(T));
                writer = new StreamWriter(filePath, append);
                serializer.Serialize(writer, objectToWrite);
            }
            catch (Exception ex)
            {
                string exMsg = ex.Message;
                LogFile.WriteLog(string.Format("WriteToXmlFile() failed with exception: {0}", exMsg));
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Any failure, including a missing file, is logged and returns default(T), which is null
        /// for a list. The reader is closed in finally.
        /// </summary>
        private static T ReadFromXmlFile<T>(string filePath) where T : new()
        {
            TextReader reader = null;
            var objectToRead = default(T);
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                reader = new StreamReader(filePath);
                objectToRead = (T)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                string exMsg = ex.Message;
                LogFile.WriteLog(string.Format("WriteToXmlFile() failed with exception: {0}", exMsg));
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return objectToRead;
        }
    }
}
