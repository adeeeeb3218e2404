/*
 * Static helpers used by the meter views: an in-place sort for observable collections, a raw TCP
 * upload of a byte array, a port list fetched as JSON from a local service over loopback, and
 * rules for which spreadsheet cells of an HVM or SLM record may be edited. The editability checks
 * work on an absolute cell address string such as "$B$7".
 */
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using Newtonsoft.Json.Linq;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Utilities

{
    public static class Utility
    {
        /// <summary>
        /// The sorted copy is made with ToList before Clear, because OrderBy reads the collection
        /// lazily and would otherwise find it empty. Bindings see one reset and then one add per
        /// item, and items with equal keys keep their order.
        /// </summary>
        public static void Sort<T, TKey>(this ObservableCollection<T> collection, Func<T, TKey> func, bool descending = false)
        {
            List<T> sorted = null;
            if (descending)
                sorted = collection.OrderByDescending(func).ToList();
            else
                sorted = collection.OrderBy(func).ToList();

            collection.Clear();
            foreach (T entry in sorted)
                collection.Add(entry);
        }

        public static bool UploadFile(string ipadd, int port, byte[] byteArray)
        {
            using (var sockClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Both timeouts are two minutes (120000 ms).
                sockClient.ReceiveTimeout = 120000;
                sockClient.SendTimeout = 120000;

                // Basic method of determining if an IP address or a host name is being passed.
                var check = 0;
                // A dotted address whose first part is a number is parsed directly as an IP
                // address; otherwise Connect is given the text as a host name to resolve.
                if (int.TryParse(ipadd.Split(new char[] { '.' })[0], out check))
                {
                    var endPoint =
                        new IPEndPoint(IPAddress.Parse(ipadd), port);
                    sockClient.Connect(endPoint);
                }
                else
                {
                    sockClient.Connect(ipadd, port);
                }

                var response = new byte[7024];
                var length = byteArray.Length;
                // A short send only shows a message, and the method still waits for a reply. The
                // result is true whenever no exception occurs, after a single Receive of up to
                // 7024 bytes.
                var bytesSent = sockClient.Send(byteArray, length, SocketFlags.None);
                if (bytesSent < length)
                {
                    MsgBox.Show(Resources.GIDS_ERROR_SENDING_PROPERTY_FILE, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }

                sockClient.Receive(response);
                var respStr = System.Text.Encoding.ASCII.GetString(response);
                return true;
            }
        }

        /// <summary>
        /// Fills portsList from the local setup service on App.SetupManagerPort; tapi is always
        /// reset to false.
        /// </summary>
        public static bool GetComPorts(ObservableCollection<PortInfo> portsList, ref bool tapi)
        {
            var bSuccess = true;
            var bErrors = false;
            tapi = false;
            portsList.Clear();

            JObject json;
            var tmp = new MeterModel(0);

            bSuccess = tmp.GetJSON(tmp.Loopback, App.SetupManagerPort, "/sdk?func=getportlist", "Ports", out json);

            // If the first query fails, the service is started with a DIRECT command line and
            // queried once more; a second failure returns false with the list left empty.
            if (!bSuccess)
            {
                new BaseViewModel().mHLDProcess = CommandLineApp.LaunchLDDaemon(String.Format(@"-p {0} -r Resources -c DIRECT;0;800",
                    App.SetupManagerPort));

                if (!bSuccess)
                {
                    bSuccess = tmp.GetJSON(tmp.Loopback, App.SetupManagerPort, "/sdk?func=getportlist", "Ports", out json);
                }
            }


            if (!bSuccess)
                return bErrors;

            bSuccess = false;
            // json is only indexed once one of the queries has succeeded.
            foreach (var portInfo in json["Ports"])
            {
                // Names are trimmed and cut at 24 characters plus "...", so a 30-character name
                // shows as 27 characters. The result is true only if at least one port was listed.
                var desc = ((string)portInfo["name"]).Trim();
                if (desc.Length > 24)
                    desc = desc.Substring(0, 24) + "...";

                portsList.Add(new PortInfo((int)portInfo["port"], desc, false));
                bSuccess = true;
            }
            return bSuccess || bErrors;
        }

        /// <summary>
        /// HVM100 allows only column B of the Summary sheet, rows 7 to 10. HVM200 allows rows 6 to
        /// 9 in any column on any sheet. A range is judged by its end, so "$B$2:$B$7" counts as row
        /// 7.
        /// </summary>
        public static bool IsSpreadSheetRowEditable(string selection, IWorksheet worksheet, HvmRecord hvmRecord)
        {
            var isEditable = false;

            if ((worksheet.Name == "Summary") && selection.StartsWith("$B") && (hvmRecord.Model == "HVM100"))
            {
                if (selection.EndsWith("$7") || selection.EndsWith("$8") || selection.EndsWith("$9") || selection.EndsWith("$10"))
                {
                    isEditable = true;
                }
            }
            if ((hvmRecord.Model == "HVM200") && (selection.EndsWith("$6") || selection.EndsWith("$7") || selection.EndsWith("$8") || selection.EndsWith("$9")))
            {
                isEditable = true;
            }

            return isEditable;
        }

        /// <summary>
        /// Same rule as the HVM100 case, for any SLM model: column B of the Summary sheet, rows 7
        /// to 10.
        /// </summary>
        public static bool IsSpreadSheetRowEditable(string selection, IWorksheet worksheet, SlmRecord slmRecord)
        {
            var isEditable = false;

            if ((worksheet.Name == "Summary") && selection.StartsWith("$B"))
            {
                if (selection.EndsWith("$7") || selection.EndsWith("$8") || selection.EndsWith("$9") || selection.EndsWith("$10"))
                {
                    isEditable = true;
                }
            }

            return isEditable;
        }

    }
}
