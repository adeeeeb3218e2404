using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using AudCalContext = BrireTo.Modules.VelbeLix.DataAccess.AudCalContext;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.Tests.Audit;
using Newtonsoft.Json.Linq;

namespace BrireTo.Tests.G4.AudCal
{
    /// <summary>
    /// The meter's (or the computer's HLD's) side of the AudCal database for DataBaseSync: answers
    /// "/sdk?func=dbquery" bodies {"qid":"&lt;r|c|u|d&gt;&lt;Table&gt;", "where":..., "args":{...}}
    /// over a SQLite file made with VelbeLix's AudCal schema. The where text is run as the host
    /// runs it; args go in as parameters. A read with no rows carries no "Results" (the only form
    /// both of G4's readers take: the sync reads SyncHistory[0], the cal-due report skips a query
    /// without Results). Like MeterModel.GetJSON, the answer counts as success when it holds the
    /// key asked for, and an unreachable meter answers false with a message only.
    /// </summary>
    internal sealed class AudCalDbMeter : IMeter, IDisposable
    {
        private readonly SQLiteConnection _db;

        public AudCalDbMeter(string file, MeterType meterType, string serialNumber)
        {
            WpfTypeLoad.Enable();
            AudCalContext.OpenOrCreate(file).Dispose();
            _db = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file }.ConnectionString);
            _db.Open();
            MeterType = meterType;
            SerialNumber = serialNumber;
        }

        public MeterType MeterType { get; set; }

        public string SerialNumber { get; set; }

        public bool Reachable { get; set; } = true;

        /// <summary>The queries asked, in order (their qid).</summary>
        public List<string> Asked { get; } = new List<string>();

        public bool GetJSON(string command, byte[] body, string key, out JObject jsonObject)
        {
            if (!Reachable || command != "/sdk?func=dbquery")
            {
                jsonObject = new JObject { ["Message"] = "Failed to communicate with HLD." };
                return false;
            }
            JObject query = JObject.Parse(Encoding.UTF8.GetString(body));
            string qid = (string)query["qid"];
            Asked.Add(qid);
            try
            {
                jsonObject = Run(qid[0], qid.Substring(1), (string)query["where"], query["args"] as JObject);
            }
            catch (SQLiteException e)
            {
                jsonObject = new JObject { ["ResultCode"] = (int)e.ResultCode, ["Message"] = e.Message };
            }
            return jsonObject[key] != null;
        }

        private JObject Run(char op, string table, string where, JObject args)
        {
            using (SQLiteCommand cmd = _db.CreateCommand())
            {
                var columns = args?.Properties().Select(p => p.Name).ToList() ?? new List<string>();
                for (int i = 0; i < columns.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, ToDb(args[columns[i]]));
                }
                if (op == 'r')
                {
                    cmd.CommandText = $"SELECT * FROM [{table}]" + (where != null ? " WHERE " + where : "");
                    var rows = new JArray();
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new JObject();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : new JValue(reader.GetValue(i));
                            }
                            rows.Add(row);
                        }
                    }
                    return rows.Count > 0 ? new JObject { ["Results"] = new JObject { [table] = rows } } : new JObject { ["ResultCode"] = 0 };
                }
                if (op == 'c')
                {
                    cmd.CommandText = $"INSERT INTO [{table}] ({string.Join(",", columns.Select(c => "[" + c + "]"))}) VALUES ({string.Join(",", columns.Select((c, i) => "@p" + i))})";
                }
                else if (op == 'u')
                {
                    // An update without where names its record by the Id among its values.
                    cmd.CommandText = $"UPDATE [{table}] SET {string.Join(",", columns.Select((c, i) => $"[{c}]=@p{i}"))} WHERE " + (where ?? "Id=@p" + columns.IndexOf("Id"));
                }
                else
                {
                    cmd.CommandText = $"DELETE FROM [{table}] WHERE " + where;
                }
                return new JObject { ["Success"] = true, ["affected"] = cmd.ExecuteNonQuery() };
            }
        }

        private static object ToDb(JToken value)
        {
            return value.Type == JTokenType.Null ? DBNull.Value : ((JValue)value).Value;
        }

        /// <summary>Runs SQL on the file directly, to set up or look at the data.</summary>
        public long Sql(string sql, params object[] values)
        {
            using (SQLiteCommand cmd = _db.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                object result = cmd.ExecuteScalar();
                return result == null || result is DBNull ? 0 : Convert.ToInt64(result);
            }
        }

        public void Dispose()
        {
            string file = _db.FileName;
            _db.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            File.Delete(file);
        }
    }
}
