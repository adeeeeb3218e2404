using System;
using System.Net;
using System.Text;

using Newtonsoft.Json.Linq;

using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {
        /// <summary>
        /// True while files are being downloaded from the meter.
        /// </summary>
        public bool DownloadingFile { get; set; }

        /// <summary>
        /// The general information given to the files of the next download.
        /// </summary>
        public GeneralInfoModel FileGeneralInfo { get; } = new GeneralInfoModel();

        /// <summary>
        /// The language folder ("/en") of the meter's own web pages, or empty when the meter has
        /// none.
        /// </summary>
        public string LangUrl { get; set; } = string.Empty;

        /// <summary>
        /// Ends the connection: the web socket is closed and HLD is told to close down. With
        /// waitForExit, HLD is also given 1.5 s to end and then ended, so another program can take
        /// the meter.
        /// </summary>
        public void CloseDown(bool waitForExit = false)
        {
            CloseDownNicely();
            if (waitForExit && mHLDProcess != null)
            {
                EndHLDProcess();
            }
        }

        /// <summary>
        /// Deletes one file the meter serves under its REST path (e.g. "/Data/x.ldbin"); a failure
        /// is logged.
        /// </summary>
        public void DeleteFiles(string filePath)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl + filePath);
                request.Method = "DELETE";
                request.Timeout = 5000;
                if (!string.IsNullOrEmpty(meterModel.SessionCookie))
                    request.Headers.Add("Cookie", meterModel.SessionCookie);
                using (request.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteLog($"Deleting {filePath} from meter {SerialNumber} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the measurement and system settings of the meter into the meter model.
        /// </summary>
        private void GetMeasurementSettings()
        {
            meterModel.GetMeasurementProperties(true).Wait();
            meterModel.GetSystemProperties(false).Wait();
        }

        /// <summary>
        /// Sends the measurement settings held by the meter model to the meter.
        /// </summary>
        private void SetMeasurementSettings()
        {
            if (meterModel.jMeasurementProperties == null)
                return;

            var body = new JObject { ["MeasProperties"] = meterModel.jMeasurementProperties };
            meterModel.PostCommandToHLD("/sdk?func=setProperties", Encoding.UTF8.GetBytes(body.ToString()), "Success", out JObject response);
        }
    }
}
