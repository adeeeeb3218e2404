namespace BrireTo.SelmeVex.G4.Views
{
    using BrireTo.SelmeVex.G4.Core;
    using BrireTo.SelmeVex.G4.Utilities;
    using BrireTo.SelmeVex.G4.ViewModels;
    using CefSharp;
    using CefSharp.Wpf;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class ConfigManagerView
    {
        /// <summary>
        /// The settings pages report what they do on the console as "g4:" followed by JSON, like
        /// the other pages of HLD: "event" is "changed" or "saved", "file" names the settings file
        /// shown and "files" lists the files of that side. The page's other events reach the
        /// view's handlers: "reload" (the other settings kind changed), "alive" and "lostconnection"
        /// (the meter answers or not), "liveview" and "reboot" (the meter must restart to use its
        /// settings). "ValidateCloud:" asks for the rclone set-up of a cloud storage. Anything else
        /// is only logged.
        /// </summary>
        private void ProcessConsoleMessage(string message, ref PropertyState state, PropsIndex index)
        {
            if (message != null && message.StartsWith(VALIDATE_CLOUD))
            {
                ChromiumWebBrowser browser = index == PropsIndex.SlmMeasProps || index == PropsIndex.SlmSysProps ? mySlmMeasPropsWebView : myPcMeasPropsWebView;
                string cloud = message.Substring(VALIDATE_CLOUD.Length);
                System.Threading.Tasks.Task.Run(() => MeterViewModel.ValidateCloud(cloud, js => browser.ExecuteScriptAsync(js)));
                return;
            }
            if (message == null || !message.StartsWith("g4:"))
            {
                LogFile.WriteLog($"Setup Manager ({index}) console: {message}");
                return;
            }

            JObject json;
            try
            {
                json = JObject.Parse(message.Remove(0, "g4:".Length));
            }
            catch (JsonException ex)
            {
                LogFile.WriteLog($"Setup Manager ({index}) console: bad message {message}: {ex.Message}");
                return;
            }

            if (json["file"] != null)
            {
                state.FileName = (string)json["file"];
            }
            if (json["files"] is JArray files)
            {
                state.FileList = files.ToObject<string[]>();
            }

            switch (((string)json["event"] ?? string.Empty).ToLower())
            {
                case "changed":
                    state.CurrentState = PropertyState.State.Changed;
                    break;
                case "saved":
                    state.CurrentState = PropertyState.State.Saved;
                    break;
                case "reload":
                    ReloadOppositeTab(index);
                    break;
                case "alive":
                    ResetConnectionCounter(index);
                    break;
                case "lostconnection":
                    LostConnection(index);
                    break;
                case "liveview":
                    restartLiveView(index);
                    break;
                case "reboot":
                    PromptRebootMeter();
                    break;
            }
        }
    }
}
