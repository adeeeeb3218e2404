/*
 * Brings two stores that share a record format into agreement, one standing for this PC and one
 * for a meter, by sending each side the rows it lacks and the rows changed since their last
 * recorded sync. Every read and write is a JSON query posted to the same query endpoint through
 * GetJSON. The query id is a one-letter prefix, r, c, u or d, plus a table name. Sync runs the
 * whole exchange: it checks the schemas, merges Models and Manufacturers, copies each table in
 * both directions, stamps SyncHistory on both sides and may then trim old results on the meter.
 * GenerateCalDueReport reads one target and builds a report of customers, their locations and
 * audiometers whose cal due date falls before a cutoff.
 */
namespace BrireTo.SelmeVex.G4.Utilities
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using BrireTo.SelmeVex.G4.Dialogs;
    using BrireTo.SelmeVex.G4.Models;
    using BrireTo.SelmeVex.LDCommon.Core;
    using BrireTo.SelmeVex.LDCommon.Legacy;
    using BrireTo.SelmeVex.LDCommon.Utilities;
    using Newtonsoft.Json.Linq;

    #endregion

    /// <summary>
    /// Holds only static members, so it keeps no state between calls; each call works from what it
    /// reads back from the two stores.
    /// </summary>
    public class DataBaseSync
	{
        #region Constants

        /// <summary>
        /// Turns a day count from the options into seconds; 30 days becomes 2,592,000.
        /// </summary>
        private const int SECS_PER_DAY = 86400;

        /// <summary>
        /// Tables are copied one at a time in this order, with inserts and updates for one table
        /// sent before the next table is read.
        /// </summary>
        private static readonly string[] TablesToSync = new string[] { 
			"SyncHistory", 
			"Images", 
			"Manufacturers", 
			"Models", 
			"Customers", 
			"Locations", 
			"Meters", 
			"Preamps", 
			"Microphones", 
			"Couplers", 
			"Mastoids", 
			"Calibrators", 
			"MastoidCouplerResponseXref", 
			"Transducers", 
			"Audiometers", 
			"TestSuiteResults", 
			"Booths", 
			"FrequencyResults", 
			"DistortionResults", 
			"HearingLevelResults", 
			"LinearityResults", 
			"PulseResults", 
			"CrossTalkResults", 
			"FreqModulationResults", 
			"NarrowBandResults", 
			"BroadBandResults", 
			"SpeechResults", 
			"SpeechDistortionResults", 
			"BoothTestResults", 
			"AmbientResults", 
			"ReceiverSets", 
			"EquipmentUsedInTests", 
			"RETSPLSaves" };

		/// <summary>
		/// Only these result tables are trimmed; setup and equipment tables are left alone.
		/// </summary>
		private static readonly string[] TablesToTrim = new string[] { "FrequencyResults", "DistortionResults", "HearingLevelResults", "LinearityResults", "PulseResults", "CrossTalkResults", "FreqModulationResults", "NarrowBandResults", "BroadBandResults", "SpeechResults", "SpeechDistortionResults", "TestSuiteResults", "AmbientResults", "BoothTestResults" };
		#endregion

        #region API

		/// <summary>
		/// Returns metrics counting the rows added and updated on each side, plus the rows trimmed
		/// from the meter when trimming runs.
		/// </summary>
		public static SyncMetrics Sync(IMeter pc, IMeter meter, bool trimTests = true)
        {
			var metrics = new SyncMetrics();

            // see if pcid is available
            if (string.IsNullOrEmpty(pc.SerialNumber))
                pc.SerialNumber = EnsurePCIDAvailable();
            // SendUpdates checks the MeterType of its destination to decide which counter to
            // raise, so this marking must happen before any rows are sent.
            pc.MeterType = MeterType.PCVersion;

			// ensure the database schemas match
			var pcSchema = GetEntries(pc, "rSchemaInfo");
			var meterSchema = GetEntries(meter, "rSchemaInfo");
			// The version is read from the first SchemaInfo row; a missing response or row leaves
			// it null.
			var pcSchemaVersion = (int?)pcSchema?["Results"]?[ "SchemaInfo" ]?[ 0 ]?[ "SchemaVersion" ];
			var meterSchemaVersion = (int?)meterSchema?["Results"]?[ "SchemaInfo" ]?[ 0 ]?[ "SchemaVersion" ];
			// Copying rows between different schema versions is never tried; both versions must be
			// present and equal.
			if (!pcSchemaVersion.HasValue || !meterSchemaVersion.HasValue || pcSchemaVersion != meterSchemaVersion)
			{
				metrics.Status = false;
				// The message box is queued on a pool thread, so Sync returns its failed metrics
				// without waiting for the user.
				ThreadPool.QueueUserWorkItem( d => MsgBox.Show( LDCommon.Properties.Resources.GIDS_AudCalDBMismatchVersion ) );
				return metrics;
			}
			
			// do quick check on last sync time on both sides
            var pcEntries = GetEntries(pc, "rSyncHistory", $"ForeignId=\"{meter.SerialNumber}\"");
            var meterEntries = GetEntries(meter, "rSyncHistory", $"ForeignId=\"{pc.SerialNumber}\"");
            int? oldPCLastSync = (int?)pcEntries?[ "Results" ]?[ "SyncHistory" ]?[ 0 ][ "SyncTime" ];
            int? oldMeterLastSync = (int?)meterEntries?[ "Results" ]?[ "SyncHistory" ]?[ 0 ][ "SyncTime" ];
            // Times are whole seconds since SlmConstants.Epoch, the same unit as the CreatedOn,
            // LastModified and SyncTime columns.
            int currentTime = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;
            // A lifted comparison with null is false, so a side with no sync history never takes
            // this early return. The return leaves metrics as they were built.
            if (oldPCLastSync >= currentTime && oldMeterLastSync >= currentTime)
				return metrics;

			// Check for conflicts in Models and Manufacturers and set references to the meter's version of truth
			ResolveConflicts(pc, meter, "Models", new[] { "Name", "EquipmentType" });
			ResolveConflicts(pc, meter, "Manufacturers", new[] { "Name" });

			// query the appropriate tables to get new records
            string createdSincePcSync = $"CreatedOn>{oldPCLastSync ?? 0}";
            string createdSinceMeterSync = $"CreatedOn>{oldMeterLastSync ?? 0}";
            // These filters pick rows that existed at the last sync but changed since. With a last
            // sync of 1000, a row created at 900 and modified at 1200 is sent as an update, while
            // a row created at 1100 was already sent as an insert.
            string updatedSincePcSync = $"CreatedOn<={oldPCLastSync ?? 0} AND LastModified>{oldPCLastSync ?? 0}";
            string updatedSinceMeterSync = $"CreatedOn<={oldMeterLastSync ?? 0} AND LastModified>{oldMeterLastSync ?? 0}";

			foreach (var table in TablesToSync)
			{
				// New rows go out through the c query, so the receiving side inserts them.
				pcEntries = GetEntries(pc, "r" + table, createdSinceMeterSync);
				meterEntries = GetEntries(meter, "r" + table, createdSincePcSync);
				SendUpdates(meter, "c" + table, pcEntries?[ "Results" ]?[ table ], metrics);
				SendUpdates(pc, "c" + table, meterEntries?[ "Results" ]?[ table ], metrics);

				// Changed rows are keyed by Id so the same record changed on both sides can be
				// matched before anything is sent.
				pcEntries = GetEntries(pc, "r" + table, updatedSinceMeterSync);
				meterEntries = GetEntries(meter, "r" + table, updatedSincePcSync);
				Dictionary<object, JObject> mergeToMeter = ConvertToDictionary(pcEntries, table);
				Dictionary<object, JObject> mergeToPC = ConvertToDictionary(meterEntries, table);

				// After pruning, each record changed on both sides travels in only one direction,
				// from the side with the newer change.
				PruneChanges(mergeToMeter, mergeToPC);

				SendUpdates(meter, "u" + table, mergeToMeter.Values, table != "SyncHistory" ? metrics : null); // special case syncHistory where we don't count the updates just inserts
				SendUpdates(pc, "u" + table, mergeToPC.Values, table != "SyncHistory" ? metrics : null);
			}

            // One timestamp is taken after all copying and written to both sides, so the next run
            // looks only at changes made after this pass.
            int timeStamp = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;
			
			// now update sync history
			UpdateSyncHistory(pc, meter.SerialNumber, oldPCLastSync, timeStamp);
			UpdateSyncHistory(meter, pc.SerialNumber, oldMeterLastSync, timeStamp);

			// the computer now holds every test, so the meter's old ones can go
			if (trimTests)
				metrics.DeletedFromMeter = Trim(meter);
				
			metrics.Status = true;

			return metrics;
		}

		/// <summary>
		/// Deletes rows older than the configured number of days from each table in TablesToTrim
		/// and returns how many were deleted. It returns 0 when trimming is switched off or the age
		/// setting is missing or not a number.
		/// </summary>
		public static int Trim(IMeter target)
		{
			int total = 0;

			// Both options must be set and the age must parse as an integer before anything is
			// deleted.
			if (RegistryAccess.Get("Options", "TrimMeterDB", false) &&
				RegistryAccess.TryGet("Options", "TrimOlderThan", out string window) &&
				int.TryParse(window, out int age))
			{
				// build query skeleton
				var query = new JObject();
				// The cutoff is the present moment minus the age: with an age of 30 days it falls
				// 2,592,000 seconds before now, and only rows created before it are deleted.
				int cutoff = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;
				cutoff -= age * SECS_PER_DAY;
				query["where"] = $"CreatedOn<{cutoff}";

				foreach (var table in TablesToTrim)
				{
					query["qid"] = $"d{table}";
					// The affected count is added only when the call reports success, so failed
					// deletes leave the total unchanged.
					if (target.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "affected", out JObject retNode))
					{
						total += (int)retNode["affected"];
					}
				}
			}
			return total;
		}

		/// <summary>Get a list of audiometers with a cal due date
		///			that falls during the given window.</summary>
		public static CalDueReport GenerateCalDueReport(IMeter target)
        {
            // An empty report is returned when notification is off, the window setting is missing
            // or unparsable, or the first queries fail.
            CalDueReport retVal = new CalDueReport();
            if (RegistryAccess.Get("Options", "NotifyOfCalDue", false) &&
                RegistryAccess.TryGet("Options", "NotificationWindow", out string window) &&
                int.TryParse(window, out int windowVal))
            {
                // build query skeleton
                var query = new JObject();
                // Unlike Trim, the window is added to now, so audiometers due up to windowVal days
                // ahead are included; End records the same point in local time.
                int cutoff = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;
                cutoff += windowVal * SECS_PER_DAY;
                retVal.End = DateTime.Now.AddSeconds(windowVal * SECS_PER_DAY);
                // The RecordStatus mask and CalDueDate bound are applied by the store, not by this
                // code.
                query["where"] = $"(RecordStatus&5)=0 AND CalDueDate<{cutoff}";
                query["qid"] = "rAudiometers";

                // query all audiometers
                if (target.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Results", out JObject audiometers) &&
                    target.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes("{\"qid\":\"rModels\", \"where\":\"EquipmentType=6\"}"), "Results", out JObject models))
                {
                    // empty containers for parsed json
                    Dictionary<string, Dictionary<string, Audiometer>> loc_aud = new Dictionary<string, Dictionary<string, Audiometer>>();
                    // The report is built from the bottom up: audiometers are grouped by location,
                    // then locations by customer, and each customer is built with its locations.
                    Dictionary<string, Dictionary<string, Location>> cust_loc = new Dictionary<string, Dictionary<string, Location>>();

                    // store models for lookup
                    Dictionary<string, JObject> modelIndex = new Dictionary<string, JObject>();
                    // Models are indexed by Id so Audiometer.FromJSON can find each audiometer's
                    // model without another query.
                    foreach (JObject model in models[ "Results" ][ "Models" ])
                        modelIndex.Add((string)model[ "Id" ], model);
                        
                    // put audiometers in appropriate place
                    foreach (JObject aud in audiometers?[ "Results" ]?[ "Audiometers" ])
                    {
                        // check for existing key
                        if (!loc_aud.ContainsKey((string)aud[ "LocationId" ]))
                            loc_aud.Add((string)aud[ "LocationId" ], new Dictionary<string, Audiometer>());
                        // A location's dictionary is created the first time one of its audiometers
                        // is seen.
                        loc_aud[ (string)aud[ "LocationId" ] ].Add((string)aud[ "Id" ], Audiometer.FromJSON(aud, modelIndex));
                    }

                    // grab all locations
                    query[ "where" ] = "Id in (" + string.Join(",", loc_aud.Keys) + ")";
                    // Only the locations that hold a due audiometer are requested, because the id
                    // list comes from the grouping keys.
                    query[ "qid" ] = "rLocations";
                    if (target.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Results", out JObject locations))
                    {
                        // put locations in appropriate place
                        foreach (JObject loc in locations?[ "Results" ]?[ "Locations" ])
                        {
                            // check for existing key
                            if (!cust_loc.ContainsKey((string)loc[ "CustomerId" ]))
                                cust_loc.Add((string)loc[ "CustomerId" ], new Dictionary<string, Location>());
                            // Each location is built with its own audiometers, found by the
                            // location's Id in the grouping.
                            cust_loc[ (string)loc[ "CustomerId" ] ].Add((string)loc[ "Id" ], Location.FromJSON(loc, loc_aud[ (string)loc[ "Id" ] ]));
                        }
                        
                        // grab all customers
                        query[ "where" ] = "Id in (" + string.Join(",", cust_loc.Keys) + ")";
                        query[ "qid" ] = "rCustomers";
                        // Customers are requested the same way, limited to those owning a location
                        // in the report.
                        if (target.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Results", out JObject customers))
                        {
                            // put customers in appropriate place
                            foreach (JObject cust in customers?[ "Results" ]?[ "Customers" ])
                                retVal.Customers.Add(BrireTo.SelmeVex.G4.Models.Customer.FromJSON(cust, cust_loc[ (string)cust[ "Id" ] ]));
                        }
                    }
                }
            }
            
            return retVal;
        }

		#endregion

        #region Helpers

		/// <summary>
		/// Records the sync time against one partner. When no earlier sync time exists it inserts a
		/// row carrying the ForeignId; otherwise it updates the row matched by that ForeignId.
		/// </summary>
		private static void UpdateSyncHistory(BrireTo.SelmeVex.G4.Models.IMeter dest, string foreignId, int? lastSync, int timeStamp)
		{
			var query = new JObject();
			query[ "qid" ] = (lastSync.HasValue ? "u" : "c") + "SyncHistory";
			query[ "args" ] = new JObject();
			query[ "args" ][ "SyncTime" ] = timeStamp;
			if (lastSync.HasValue)
				query[ "where" ] = "ForeignId=\"" + foreignId + "\"";
			else
				query[ "args" ][ "ForeignId" ] = foreignId;

			// The response is not checked, so a failed write leaves the old sync time in place.
			dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Results", out JObject after);
		}

		/// <summary>
		/// Reads the PCID from the registry, or makes a new GUID and stores it, so later runs reuse
		/// the same id.
		/// </summary>
		private static string EnsurePCIDAvailable()
		{
			string retVal = RegistryAccess.Get<string>(null, "PCID", "");
			if (string.IsNullOrEmpty(retVal))
			{
				retVal = Guid.NewGuid().ToString();
				RegistryAccess.Set(null, "PCID", retVal);
			}
			return retVal;
		}

		/// <summary>
		/// Sends a read query, with a where clause only when one is given.
		/// </summary>
		private static JObject GetEntries(IMeter src, string qid, string where = null)
		{
			var query = new JObject();
			query[ "qid" ] = qid;
			if (!string.IsNullOrEmpty(where))
				query[ "where" ] = where;

			// The success flag from GetJSON is not checked; callers read the result with
			// null-conditional access.
			src.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Results", out JObject entries);
			return entries;
		}

		/// <summary>
		/// Sends each row as the args of its own query and counts it only when the call succeeds
		/// and metrics were given.
		/// </summary>
		private static void SendUpdates(IMeter dest, string qid, IEnumerable<JToken> changes, SyncMetrics metrics = null)
		{
			if (changes == null)
            {
				return;
            }

			var query = new JObject();
			query["qid"] = qid;

			foreach (var item in changes)
			{
				query["args"] = item;
				if (dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Success", out JObject ret) && metrics != null)
                {
                    // Queries whose id starts with c are inserts; every other prefix is counted as
                    // an update.
                    if (qid.StartsWith("c"))
                    {
                        if (dest.MeterType == MeterType.PCVersion)
                            metrics.AddedOnPC++;
                        else
                            metrics.AddedOnMeter++;
                    }
                    else
                    {
                        if (dest.MeterType == MeterType.PCVersion)
                            metrics.UpdatedOnPC++;
                        else
                            metrics.UpdatedOnMeter++;
                    }
                }
			}
		}

		/// <summary>
		/// Returns an empty dictionary when the response or the table's array is missing, so
		/// callers can iterate without checks.
		/// </summary>
		private static Dictionary<object, JObject> ConvertToDictionary(JObject results, string tableName)
		{
			var ret = new Dictionary<object, JObject>();
			if ( results?[ "Results" ]?[ tableName ] != null)
			{
				foreach (var result in results[ "Results" ][ tableName ])
					ret.Add(result[ "Id" ], (JObject)result);
			}
			return ret;
		}

		/// <summary>
		/// Merges rows that mean the same thing but have different Ids on the two sides, keeping
		/// the row that was created earlier.
		/// </summary>
		private static void ResolveConflicts(IMeter dest1, IMeter dest2, string tableName, IList<string> uniqueColumns)
		{
			// Turns the table name into its reference column by dropping the final letter and
			// adding Id: Models gives ModelId and Manufacturers gives ManufacturerId.
			var idColumn = tableName.Substring(0, tableName.Length - 1) + "Id";
			var table1 = GetEntries(dest1, "r" + tableName);
			var table2 = GetEntries(dest2, "r" + tableName);
			var collection1 = ConvertToDictionary(table1, tableName);
			var collection2 = ConvertToDictionary(table2, tableName);
			var mergedValues = new Dictionary<string, JObject>();

			// The identity key joins the listed columns with no separator; Name X1 with
			// EquipmentType 2 gives X12.
			Func<JObject, string> getKey = jobj =>
				{
					string retVal = "";
					foreach (var col in uniqueColumns)
						retVal += jobj[ col ].ToString();
					return retVal;
				};

			// build dictionary of everything from the first collection
			foreach (var kvp in collection1)
				mergedValues.Add(getKey(kvp.Value), kvp.Value);

			// now iterate the second collection rectifying conflicts as they are found
			foreach (var kvp in collection2)
			{
				string key = getKey(kvp.Value);
				// Two rows conflict only when they share the key but not the Id; the same row
				// present on both sides is not a conflict.
				if (mergedValues.ContainsKey(key) && (string)mergedValues[ key ][ "Id" ] != (string)kvp.Value[ "Id" ])
				{
					// conflict, first get info
					IMeter tgtDest = null;
					JObject newItem = null;
					string oldId = null;
					// When dest2's row is newer, dest2 is rewritten. Equal times or a missing
					// CreatedOn make the comparison false, so dest1 is rewritten instead.
					if ((int?)mergedValues[ key ][ "CreatedOn" ] < (int?)kvp.Value[ "CreatedOn" ])
					{
						// the entry from dest 2 was created later, dest 2 is the odd one
						tgtDest = dest2;
						newItem = mergedValues[ key ];
						oldId = (string)kvp.Value[ "Id" ];
					}
					else
					{
						// the current destination record was not created earlier, the current destination is the odd one
						tgtDest = dest1;
						newItem = kvp.Value;
						oldId = (string)mergedValues[ key ][ "Id" ];
					}

					// now time to do the grunt work, first update references to models/manufacturers across items
					UpdateReferences(tgtDest, TablesReferencingModelsAndManufacturers, tableName, idColumn, oldId, newItem);
				}
			}
		}

		/// <summary>
		/// Replaces oldId with newItem on one side in four steps: rename the old row, insert the
		/// new row, repoint references, then delete the old row. The first two steps must succeed
		/// before later ones run.
		/// </summary>
		private static void UpdateReferences(IMeter dest, IEnumerable<string> tables, string referencedTable, string idColumn, string oldId, JObject newItem)
		{
			// perform swap: rename the old entry
			var query = new JObject()
			{
				[ "qid" ] = "u" + referencedTable,
				[ "where" ] = "Id=" + oldId,
				[ "args" ] = new JObject()
				{
					[ "Name" ] = newItem[ "Name" ] + " Replaced:" + DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ),
				}
			};

			// update the old entry to avoid conflict, then insert the new
			JObject status;
			// The rename comes first so the inserted copy does not clash with the old row's Name.
			if (dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Success", out status))
			{
				query = new JObject()
				{
					[ "qid" ] = "c" + referencedTable,
					[ "args" ] = newItem
				};

				// next update everything that references the old entry
				if (dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Success", out status))
				{
					// One update query is reused for every referencing table, changing idColumn
					// from oldId to the new Id.
					query = new JObject()
					{
						[ "where" ] = idColumn + "=" + oldId,
						[ "args" ] = new JObject()
						{
							[ idColumn ] = newItem[ "Id" ]
						}
					};
					// Each table's result is ignored, so one failed update does not stop the
					// others or the delete.
					foreach (var table in tables)
					{
						query[ "qid" ] = $"u{table}";
						dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Success", out status);
					}

					// The old row is deleted only after the references have been moved.
					query = new JObject()
					{
						[ "qid" ] = "d" + referencedTable,
						[ "where" ] = "Id=" + oldId
					};
					dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query.ToString()), "Success", out status);
				}
			}
		}

		/// <summary>
		/// Marks an entry for removal when the other side has the same key with a strictly later
		/// LastModified; equal times keep both.
		/// </summary>
		private static Func<KeyValuePair<object, JObject>, bool> PruningPredicate(IDictionary<object, JObject> other)
		{
			return (e) =>
				(other.ContainsKey(e.Key) && (int)other[ e.Key ][ "LastModified" ] > (int)e.Value[ "LastModified" ]);
		}

		/// <summary>
		/// If the PC changed a row at 500 and the meter at 600, the PC's copy is dropped and the
		/// meter's copy goes to the PC.
		/// </summary>
		private static void PruneChanges(Dictionary<object, JObject> mergeToMeter, IDictionary<object, JObject> mergeToPC)
		{
			if (mergeToMeter.Count > 0 && mergeToPC.Count > 0)
			{
				// Both removal lists are built before anything is removed, so neither comparison
				// sees a dictionary that the other has already pruned.
				var pcChanges = new List<object>(mergeToPC.Where(PruningPredicate(mergeToMeter)).Select( e => e.Key ));
				var meterChanges = new List<object>(mergeToMeter.Where(PruningPredicate(mergeToPC)).Select( e => e.Key ));
				foreach (var change in meterChanges)
					mergeToMeter.Remove(change);
				foreach (var change in pcChanges)
					mergeToPC.Remove(change);
			}
		}
		#endregion

        #region CONFLICT RESOLUTION

        /// <summary>
        /// These tables get their model or manufacturer id column repointed when a conflicting row
        /// is merged away.
        /// </summary>
        private static readonly string[] TablesReferencingModelsAndManufacturers = new string[] {
            "Meters",
            "Preamps",
            "Couplers",
            "Mastoids",
            "Microphones",
            "Calibrators",
            "Transducers",
            "Audiometers"
        };
        #endregion
    }
}
