/*
 * Connects a meter tab to its instrument and tears it down again. The constructor resets the tab's
 * run state and registers handlers on the app-wide messenger. It starts a local daemon for
 * non-TCP/IP links, builds the MeterModel that carries the HTTP calls, and hands the connect work
 * to CreateMeterViewModelAsync. Once connected, ConnectWebSocket opens a socket whose first
 * message carries a socket id; later status messages are merged into lastStatus and passed to
 * UpdateStatus until the meter reports it is disconnected. Firmware helpers read and cache the
 * version and turn upgrade bits in nErrorFlags into user messages. CloseDownNicely and Dispose
 * unhook the socket and release the browser and the port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Text;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Collections.ObjectModel;
using BrireTo.SelmeVex.G4.Utilities;
using System.Windows.Media.Imaging;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using System.Diagnostics;
using BrireTo.SelmeVex.LDCommon.Legacy;
using System.Windows.Input;

using CefSharp;
using CefSharp.Wpf;

using Newtonsoft.Json;
using Syncfusion.Windows.Shared;
using Path = System.IO.Path;
using System.ComponentModel.Design;
using BrireTo.SelmeVex.LDWebSockets;
using System.Security.Cryptography;

namespace BrireTo.SelmeVex.G4.ViewModels
{
	public partial class MeterViewModel : BaseViewModel
	{
		#region Initialization and shutdown.

		/// <summary>
		/// Builds the tab and returns before the connection exists; callback receives the outcome
		/// once CreateMeterViewModelAsync finishes. The password, catalogId and creationFlags are
		/// passed on to that connect step and to MeterModel.
		/// </summary>
		public MeterViewModel(string header, ConnectionTypes connType, string connString,
			int deviceID, string connModel, Action<bool> callback, string password = "", int catalogId = 0,
			CreationTimeFlags creationFlags = CreationTimeFlags.None
			) : 
			base(header, connType, connString, deviceID)
		{
			CalEvent += CalResponseReceived;

			MeterInstrumentMode = InstrumentMode.NONE;

			SerialNumber = String.Empty;
			ModelNumber = connModel;

			DownloadCancelled = false;
			RefreshFileListPending = false;

			InPopulateStatus = false;
			FirstStatusUpdate = true;

			CommandCount = 0;
			CommandSum = 0;
			CommandAverage = 0;

			DeltaSum = 0;
			DeltaCount = 0;
			DeltaAverage = 0;

            // Counters, averages and the previous* values start from known defaults so that the
            // first status update compares against a clean baseline.
            meterOperationState = StateButtons.Initializing;
			statusTileSize = StatusType.Slow;
			sLastCommandError = String.Empty;
            CommsLatency = 0.0D;

            previousMeterMode = "UNKNOWN";
			previousFileCount = 0;
			previousPreamp = "";

            lockMode = LockMode.Unlocked;
			lostConnectionCounter = 0;

            IsAudCalMode = false;

            runFlags_dataValid = false;
            runFlags_dataStored = false;
            runFlags_dataWait = false;
            runFlags_dataReset = false;
            runFlags_postRun = false;
            fileListingEntry = null;

            tmpFileList = new List<string>();

            SLMicon = new BitmapImage(new Uri(@"..\Images\SlmIcon.png", UriKind.RelativeOrAbsolute));
			FFTicon = new BitmapImage(new Uri(@"..\Images\FftIcon.png", UriKind.RelativeOrAbsolute));
			RT60icon = new BitmapImage(new Uri(@"..\Images\RT60Icon.png", UriKind.RelativeOrAbsolute));
			ERRicon = new BitmapImage(new Uri(@"..\Images\ErrIcon.bmp", UriKind.RelativeOrAbsolute));
			HVMicon = new BitmapImage(new Uri(@"..\Images\HvmIcon.png", UriKind.RelativeOrAbsolute));
			RAWicon = new BitmapImage(new Uri(@"..\Images\RawIcon.png", UriKind.RelativeOrAbsolute));

			TabType = TabType.Meter;
			// The audit page is chosen by the current UI language and served from BaseUrl, and
			// each meter gets its own browser instance.
			var cochleaUri = $"/{Lang.Language}/AUDit/Cochlea.html";
			AudCalBrowser = new ChromiumWebBrowser();
			AudCalBrowserAddress = BaseUrl + cochleaUri;

			App.Messenger.Register<string>("AudCal data sync complete", RefreshAudCalView);

			JsSettingsMount = new JsonMount();

			// Every MeterViewModel registers these handlers, so each open meter receives every
			// message. The guards inside each handler decide which instance acts.
			App.Messenger.Register<string>("Cancel Meter Connection Attempt", p =>
			{
				// Only a meter still connecting is cancelled; the meter tabs already open stay.
				if (backgroundWorker == null || !backgroundWorker.IsBusy)
					return;
				IsClosing = true;
				processSuccess = false;
				if (backgroundWorker != null)
					if (backgroundWorker.IsBusy)
						backgroundWorker.CancelAsync();

				App.Messenger.NotifyColleagues("Close Active Tab Quietly",
																			 Header);
			});

			App.Messenger.Register<string>("Show the Delete Files From Meter Dialog", p =>
			{
				// The dialog covers every open meter, so only the first meter tab shows it; a
				// spreadsheet may finish loading off the UI thread.
				if (App.MeterVMList.FirstOrDefault() != this)
					return;
				// Dispatcher.Invoke blocks the sender until the dialog closes, so the deletions
				// below have finished when NotifyColleagues returns.
				Application.Current.Dispatcher.Invoke(() =>
				{
				var dlg = new DeleteFilesFromMeter();
				dlg.SerialNumbers = App.MeterVMList.ConvertAll(vm => vm.SerialNumber);
				dlg.SelectedSerialNumber = SerialNumber;
				// Each meter offers the files of its data file list, by their names on the meter.
				var meterFiles = new Dictionary<string, List<DeleteFilesFromMeter.MeterFile>>();
				foreach (var meterVM in App.MeterVMList)
				{
					// Meters with no serial number or no file list are left out of the dialog. The
					// key is the serial number, so two meters sharing a serial would share one
					// entry.
					if (!string.IsNullOrEmpty(meterVM.SerialNumber) && meterVM.MeasDataFileList != null)
						meterFiles[meterVM.SerialNumber] = meterVM.MeasDataFileList.Select(file => new DeleteFilesFromMeter.MeterFile(file.FileName + "." + file.Extension)).ToList();
				}
				dlg.MeterFiles = meterFiles;
				var result = dlg.ShowDialog();
				if (result == true)
				{
					// Only meters with an entry in FilesToDelete are touched, and each of them
					// refreshes its list once after all of its deletions.
					foreach (var meterVM in App.MeterVMList)
					{
						if (meterVM.SerialNumber != null && dlg.FilesToDelete.TryGetValue(meterVM.SerialNumber, out var filesList))
						{
							foreach (var fileCollection in filesList)
							{
								meterVM.DeleteFiles(Globals.REST_FILE_PATH + fileCollection.Filename);
							}
							meterVM.RefreshDataFileList();
						}
					}
				}
				});
			});

			App.Messenger.Register<string>("Get the time delta between PC and meter and prompt to adjust if necessary", p =>
			{
				// Sends the PC's current UTC time as milliseconds since the Unix epoch, cast to
				// UInt32, together with the local UTC offset in minutes. The meter answers with
				// the difference in deltatime.
				UInt32 time = (UInt32)(((DateTimeOffset)DateTime.Now).ToUniversalTime().ToUnixTimeMilliseconds() - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds());
				var timeUrl = $"sdk?func=GetSetRealTimeClock&Time={time}&TimeZoneOffset={TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes}";
				var actionResult = new Action<JObject>((JObject response) =>
				{
					// Keeps a running mean of the reported deltas. For example, replies of 10 and
					// 15 give DeltaSum 25 and DeltaCount 2, so DeltaAverage is 12 after the int
					// cast.
					this.DeltaSum += (int)response["deltatime"];

					this.DeltaCount++;
					this.DeltaAverage = (int)(this.DeltaSum / this.DeltaCount);

					return;
				});
				meterModel.GetJSONAsync(timeUrl, "Success", actionResult);
			});

			CalSettings.EnableCalibrateButton = true;
			CalSettings.EnableCalCheckButton = false;

			ScreengrabberZoomButtonEnabled = true;

            NaggedOnConnect = false;

			Password = password;

			// Only non-TCP/IP connections need the local daemon, and it is started from the
			// connection string. Dispose later sends closeDown only when this process exists.
			if (connType != ConnectionTypes.TCPIP)
			{
				mHLDProcess = CommandLineApp.LaunchLDDaemon(connString);
			}

			// Set background color to Tab background color
			TabColor = (Color)Application.Current.Resources["TabColorMeter"];

			// MeterModel shares this tab's address and port. Port 443 selects https for
			// HttpLdRootUri, and any other port selects http.
			meterModel = new MeterModel(catalogId)
			{
				IpAddress = this.IpAddress,
				DownloadPort = this.Port,
				HttpLdRootUri = string.Format($@"{(this.Port == 443 ? "https" : "http")}://{this.IpAddress}:{this.Port}"),
				ConnectionType = (MeterModel.ConnectionTypes)connType
			};

			MessagePump.SleepWithPump(200);

            // Use background thread so that Meters (Tabs) open up in parallel. The connect work
            // reports its outcome (and the upgrade case) through callback.
            CreateMeterViewModelAsync(connType, creationFlags, catalogId, callback);
        }

        /// <summary>
        /// Other meters ignore the broadcast because the serial number must match. Off the
        /// browser's thread, the call re-enters itself through the dispatcher, which then passes
        /// the CheckAccess test.
        /// </summary>
        private void RefreshAudCalView(string serialNumber)
		{
			// There is one AudCalBrowser per Meter - make sure they get their message when their audit data changes
			if (serialNumber == SerialNumber) 
			{
				if (AudCalBrowser != null)
				{
					if (AudCalBrowser.Dispatcher.CheckAccess())
					{
						// An uninitialised browser is not reloaded. It will load
						// AudCalBrowserAddress when it starts and so picks up current data then.
						if (AudCalBrowser.IsBrowserInitialized)
						{
							AudCalBrowser.Reload(ignoreCache: true);
						}
					}
					else
					{
						// We get here in the use case that you don't do any auditing, switch to another tab, 
						// then start the import process that imports some audit profiles.
						// Audit profiles are stored in and retrieved from this browser.
						AudCalBrowser.Dispatcher.Invoke(() =>
						{
							RefreshAudCalView(serialNumber);
						});
					}
				}
			}
		}

		/// <summary>
		/// Copies the meter session into CefSharp's global cookie store so the embedded pages are
		/// authenticated. The value is the text after the first '=', so "sessionid=abc" gives
		/// "abc", and a cookie with no '=' is used whole.
		/// </summary>
		public void GetSecureSession()
		{
			if (!String.IsNullOrEmpty(meterModel.SessionCookie))
			{
				var cookie = new CefSharp.Cookie
				{
					Name = "sessionid",
					Value = meterModel.SessionCookie.Substring(meterModel.SessionCookie.IndexOf('=') + 1)
				};

				Cef.GetGlobalCookieManager().SetCookieAsync(String.Format($"http://{ meterModel.IpAddress}:{ meterModel.DownloadPort}/"), cookie);
			}
		}

		/// <summary>
		/// Creates the shared logger at Debug level on first use, and reuses it on later
		/// reconnects.
		/// </summary>
		public void ConnectWebSocket()
		{
			if (Log == null)
			{
				// Change log level here
				Log = new BrireTo.SelmeVex.LDWebSockets.Logger(BrireTo.SelmeVex.LDWebSockets.LogLevel.Debug);
			}

			ConnectWebSocket(Log);
		}

		/// <summary>
		/// Does nothing once the tab is closing. Otherwise it replaces any existing client, which
		/// reconnects after a meter reset. The old client's four handlers are detached before it
		/// closes, so its late events cannot reach this view model twice.
		/// </summary>
		public void ConnectWebSocket(IWebSocketLogger log)
		{
			if (IsClosing) return;

			log.Debug("ConnectWebSocket(): Opening WebClient");
			string wsURL = String.Format("ws://{0}:{1}/websock", IpAddress, Port);
			if (WebClient != null) // This handles the case of reconnecting for a meter reset
			{
				WebClient.OnOpen -= Socket_OnOpen;
				WebClient.OnMessage -= Socket_OnMessage;
				WebClient.OnError -= Socket_OnError;
				WebClient.OnClose -= Socket_OnClose;
				WebClient.Close();
			}

			WebClient = new WebSocket(wsURL, log);
			WebClient.OnOpen += Socket_OnOpen;
			WebClient.OnMessage += Socket_OnMessage;
			WebClient.OnError += Socket_OnError;
			WebClient.OnClose += Socket_OnClose;

			// The websocket uses the same sessionid cookie value as GetSecureSession, taken from
			// the text after the first '='.
			if (!String.IsNullOrEmpty(meterModel.SessionCookie))
			{
				var newCookie = new BrireTo.SelmeVex.LDWebSockets.Net.Cookie();
				newCookie.Name = "sessionid";
				newCookie.Value = meterModel.SessionCookie.Substring(meterModel.SessionCookie.IndexOf('=') + 1);
				WebClient.SetCookie(newCookie);
			}

			WebClient.Connect();
			log.Debug("ConnectWebSocket(): WebClient.Connect() - Done");
		}

		/// <summary>
		/// Closes the client synchronously. Unlike CloseDownNicely it leaves Socket_OnClose
		/// attached, so that handler still logs and detaches itself when the close arrives.
		/// </summary>
		public void DisconnectWebSocket()
		{
			Log.Debug("DisconnectWebSocket(): Closing WebClient");
			WebClient.OnOpen -= Socket_OnOpen;
			WebClient.OnMessage -= Socket_OnMessage;
			WebClient.OnError -= Socket_OnError;
			WebClient.Close(); // synchronous
			Log.Debug("DisconnectWebSocket(): WebClient.Close() - Done");

		}

		private void Socket_OnOpen(object sender, System.EventArgs e)
		{
			Log.Debug("In Socket_OnOpen event handler");
		}

		/// <summary>
		/// Handles two kinds of text message. A message with sockID is the handshake and turns on
		/// the status stream. Any other message is processed only while this tab is active. Parse
		/// errors and any other exception are swallowed, so one bad message never ends the stream.
		/// </summary>
		private void Socket_OnMessage(object sender, MessageEventArgs e)
        {
			try
			{
				if (e.IsText)
				{
					JObject jsonObject = JObject.Parse(e.Data);
					int? sockID = (int?)jsonObject["sockID"];
					if (sockID.HasValue)
					{
						this.SockId = sockID.Value;
						// Turn on Status message stream
						var message = String.Format("{{\"command\": \"statuson\", \"rate\":{0}}}", ((ConnectionType == ConnectionTypes.TCPIP) ? 2000 : 1000));
						WebClient.Send(message);
					}
					else if (this.ActiveTab && jsonObject != null)
					{
						JObject newStatus = (JObject)jsonObject["Status"];
						JObject oldStatus = (JObject)lastStatus["Status"];

						if (newStatus != null && oldStatus != null)
						{
							this.PcTime = DateTime.Now; // message came from WebSocket so timestamp with time of acceptance
							lostConnectionCounter = 0;

							// Add new data and if key exists, overwrite old data
							foreach (var pair in newStatus)
							{
								oldStatus[pair.Key] = pair.Value;
							}

							// Save it locally
							this.lastStatus["Status"] = oldStatus;

							UpdateStatus(StatusType.Fast, this.lastStatus);
						}

						int? jsonConnected = (int?)jsonObject["Connected"];
						// Connected equal to 0 means the meter dropped the link. The IsClosing
						// check shows the lost-connection box only once, even if a close is
						// already under way.
						if (jsonConnected == 0)
						{
							if (!IsClosing) // scenario - click close during connect, then count == 5 gets triggered
							{
								Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
								{
									MsgBox.Show(string.Format(LDCommon.Properties.Resources.GIDS_LOST_CONNECTION), "");
								}));

								IsClosing = true;
							}

							// Pumps messages for half a second before asking the tab to close, so
							// the queued message box can be dispatched.
							MessagePump.SleepWithPump(500);

							LogFile.WriteLog("Socket_OnMessage() calling CloseTab() via message");
							App.Messenger.NotifyColleagues("Close Active Tab Quietly",
																			 Header);

							// For the case where more than one instance is open.
							try
							{
								// Resets the catalog entry so another instance does not treat this
								// meter as still connected. A failure here is ignored.
								MeterCatalog.SetProperty(meterModel.CatalogID, "ConnectionState",
									MeterUniqueId.ConnectionStates.Unknown);

								LogFile.WriteConnectionsLog($"Socket_OnMessage(): Setting meter connection state to 'Known' -- {Header}, {meterModel.SerialNumber}", false);
							}
							catch { } // Always make the attempt to reset the state, but if it doesn't work, shouldn't be a big deal
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}
		private void Socket_OnError(object sender, BrireTo.SelmeVex.LDWebSockets.ErrorEventArgs e)
		{
			Log.Debug("In Socket_OnError event handler");
		}

		/// <summary>
		/// Detaches itself, so it runs at most once for each client.
		/// </summary>
		private void Socket_OnClose(object sender, CloseEventArgs e)
		{
			Log.Debug("In Socket_OnClose event handler");
			WebClient.OnClose -= Socket_OnClose;
		}

		protected virtual void OnTranslateAndLoadFile(DisplayFileEventArgs e)
		{
			TranslateAndLoadFile?.Invoke(this, e);
		}
		#endregion

		/// <summary>
		/// True when the last known file count exceeds one page, which means the file list needs
		/// paging.
		/// </summary>
		public bool MultipleFilePages { get { return previousFileCount > FileListPageSize; } }

		#region Firmware Version Helpers

		/// <summary>
		/// Shows the message from CheckUpgradeStatusFlags unless postMsg is false or the message is
		/// empty. It defaults clearFlag to false, so by default the meter's flags are left in
		/// place, unlike a direct call to CheckUpgradeStatusFlags.
		/// </summary>
		public string InformUserOfUpgradeStatus(JObject jStatus, bool postMsg = true, bool clearFlag = false)
		{
			string message = CheckUpgradeStatusFlags(jStatus, clearFlag);

			if (postMsg && !String.IsNullOrEmpty(message))
			{
				MsgBox.Show(message, LDCommon.Properties.Resources.GIDS_INFO, dontShow: MsgBox.DontShowList.ShowAlways);
			}

			return message;
		}

		/// <summary>
		/// Forces a fresh firmware read, then decodes nErrorFlags. Bit 29 selects firmware-upgrade
		/// wording when set and options-upgrade wording when clear, and bits 26 to 28 hold the
		/// upgrade outcome as one field value.
		/// </summary>
		public string CheckUpgradeStatusFlags(JObject jStatus, bool clearFlag = true)
		{
			string messageText = "";
			string meterFirmwareVersion = GetMeterFirmwareVersion(null, true);
			meterFirmwareVersion = LocalizeFirmwareVersion(meterFirmwareVersion);
			UInt32 errorFlags = (UInt32)jStatus["nErrorFlags"];

			const UInt32 UPGRADE_SUCCESS = 0x20000000;
			const UInt32 UPGRADE_BITMASK = 0x1C000000; // bits 26,27,28
			const UInt32 UPGRADE_IN_PROGRESS = 0x04000000;
			const UInt32 UPGRADE_NEWER = 0x08000000;
			const UInt32 UPGRADE_TOOOLD = 0x0C000000;
			const UInt32 UPGRADE_SAME = 0x10000000;
			const UInt32 UPGRADE_SYSERR = 0x1C000000; 

			// Worked example: errorFlags 0x28000000 has bit 29 set, and its masked field
			// 0x08000000 matches UPGRADE_NEWER. The result is the firmware success message
			// followed by the firmware version.
			bool upgradeSuccess = (UPGRADE_SUCCESS == (errorFlags & UPGRADE_SUCCESS));
			UInt32 upgradeFlags = (UPGRADE_BITMASK & errorFlags);
			bool upgradeIsInProgress = (UPGRADE_IN_PROGRESS == upgradeFlags);
			bool upgradeIsSuccess = (UPGRADE_NEWER == upgradeFlags);
			bool upgradeIsGood = (UPGRADE_SAME == upgradeFlags);
			bool upgradeIsDowngrade = (UPGRADE_TOOOLD == upgradeFlags);
			bool upgradeFailed = (UPGRADE_SYSERR == upgradeFlags);

			var successMsg = upgradeSuccess ? LDCommon.Properties.Resources.GIDS_FIRMUPG_G4_SUCCESS : LDCommon.Properties.Resources.GIDS_OPTIONS_UPG_G4_SUCCESS;
			var sameMsg = upgradeSuccess ? LDCommon.Properties.Resources.GIDS_FIRMUPG_G4_SAME : LDCommon.Properties.Resources.GIDS_OPTIONS_UPG_G4_SAME;
			// When bit 29 is clear, a downgrade reuses the options success text.
			var downgradeMsg = upgradeSuccess ? LDCommon.Properties.Resources.GIDS_FIRMUPG_G4_SUCCESS_DWNGRADE : LDCommon.Properties.Resources.GIDS_OPTIONS_UPG_G4_SUCCESS;
			var failMsg = upgradeSuccess ? LDCommon.Properties.Resources.GIDS_FIRMUPG_G4_FAIL : LDCommon.Properties.Resources.GIDS_OPTIONS_UPG_G4_FAIL;

			// The success, same and downgrade outcomes need a readable firmware version. Without
			// one they fall through to the later branches and usually return an empty string.
			if (upgradeIsSuccess && !String.IsNullOrEmpty(meterFirmwareVersion))
			{
				messageText = (upgradeSuccess)
					? successMsg + "\n\n" + LDCommon.Properties.Resources.GIDS_FIRMWARE_VERSION + ": " + meterFirmwareVersion
					: successMsg;
			}
			else if (upgradeIsGood && !String.IsNullOrEmpty(meterFirmwareVersion))
			{
				messageText = (upgradeSuccess)
					? sameMsg + "\n\n" + LDCommon.Properties.Resources.GIDS_FIRMWARE_VERSION + ": " + meterFirmwareVersion
					: sameMsg;
			}
			else if (upgradeIsDowngrade && !String.IsNullOrEmpty(meterFirmwareVersion))
			{
				messageText = (upgradeSuccess)
					? downgradeMsg + "\n\n" + LDCommon.Properties.Resources.GIDS_FIRMWARE_VERSION + ": " + meterFirmwareVersion
					: downgradeMsg;
			}
			else if (upgradeFailed)
			{
				messageText = failMsg;
			}
			else if (upgradeIsInProgress)
			{
				messageText = LDCommon.Properties.Resources.GIDS_upgradeInProgress;
				clearFlag = false;
			}
			else
			{
				messageText = String.Empty;
				clearFlag = false;
			}

			if (clearFlag)
			{
				// The OR gives 0x3C000000 (1006632960), which covers bits 26 to 29. The request is
				// not awaited, and its reply is ignored.
				int errsToClear = (int)(UPGRADE_SUCCESS | UPGRADE_SAME | UPGRADE_TOOOLD | UPGRADE_SYSERR);
				var url = $"sdk?func=ClearErrors&codes={errsToClear}";
				var actionResult = new Action<JObject>((JObject response) => {return; });
				meterModel.GetJSONAsync(url, "Success", actionResult); // Fire and Forget
			}

			return messageText;
		}

		/// <summary>
		/// Returns the cached version unless it is empty or forceRead clears it. With no jStatus
		/// supplied it asks the meter up to three times, pumping messages for one second after each
		/// failure. If every attempt fails, the version stays empty.
		/// </summary>
		public string GetMeterFirmwareVersion(JObject jStatus = null, bool forceRead = false)
		{
			bool success = true;
			int retries = 3;

			if (forceRead) MeterFirmwareVersion = string.Empty;

			// read only once, polling this stuff is silly
			if (String.IsNullOrEmpty(MeterFirmwareVersion))
			{
				if (jStatus == null)
				{
					success = false;
					while (!success && (retries-- > 0))
					{
						success = meterModel.PostCommandToHLD(IpAddress, Port, "/sdk?func=getPageStatus", "Success", out JObject responseData);
						if (success)
						{
							jStatus = (JObject)responseData["Status"];
						}
						else
						{
							MessagePump.SleepWithPump(1000);
						}
					}
				}

				if (jStatus != null)
				{
					MeterFirmwareVersion = jStatus["fw_ver"].ToString();
				}
			}

			// if it still could wind up blank if it has never been read, just leave it blank
			MeterFirmwareVersion = (IsValidVersion(MeterFirmwareVersion)) ? MeterFirmwareVersion : string.Empty;

			return MeterFirmwareVersion;
		}

		public float GetMeterMajorMinorVersion()
		{
			string version = UnlocalizeFirmwareVersion(MeterFirmwareVersion);
			return GetMeterMajorMinorVersion(version);
		}

		/// <summary>
		/// Keeps only major.minor before parsing with the invariant culture, so "4.2.1" gives 4.2f
		/// and "10.3.5" gives 10.3f. A string with no dot is parsed whole. Text that does not parse
		/// gives 0. A leading dot is not split, so ".5" gives 0.5.
		/// </summary>
		public float GetMeterMajorMinorVersion(string version)
		{
			float major = 0;
			if (version.IndexOf('.') > 0)
			{
				var parts = version.Split('.');
				var M = parts[0];
				var m = parts[1];
				version = $"{M}.{m}";
			}

			float.TryParse(version, NumberStyles.Any, CultureInfo.InvariantCulture, out major);
			return major;
		}

		private static bool IsValidVersion(string ver)
		{
			// Ensure unicode chars of 2 bytes or higher weren't sent in JSON to us
			bool containsInvalidChars = (Encoding.UTF8.GetByteCount(ver) != ver.Length);
			return (!containsInvalidChars);
		}
		#endregion

		/// <summary>
		/// Returns the trailing run of digits, padded on the right with '0' to at least three
		/// characters. For example, "ABC12" gives "120", "12345" gives "12345", and "X" or "" gives
		/// "000".
		/// </summary>
		public string DigitsAtEndOfString(string str)
		{
			string digits = string.Empty;
			bool found = false;
			int index = (str.Length - 1);
			
			while (found == false && index >= 0)
			{
				if (System.Char.IsDigit(str[index]))
				{
					index--;
				}
				else
				{
					found = true;
				}
			}
			digits = str.Substring(index + 1);
			while (digits.Length < 3)
			{
				digits = digits + "0";
			}

			return digits;
		}

		// Read the IP string and convert value to LDC string 
		private LDError getINTVersion(out string version)
		{
			LDError result = LDError.LDERR_NoError;
			var endpoint = new IPEndPoint(IPAddress.Parse(IpAddress), Port);
			version = "0";

			using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				try { socket.Connect(endpoint); }
				catch { result = LDError.NET_ServerOffLine; }

				if (result == LDError.LDERR_NoError)
				{
					byte[] intVersionCmd = new byte[4]; // 00 00 00 13 (19) for ASCII version string cmd
					intVersionCmd[0] = 0x13;
					intVersionCmd[1] = 0x00;
					intVersionCmd[2] = 0x00;
					intVersionCmd[3] = 0x00;

					if (socket.Send(intVersionCmd, intVersionCmd.Length, 0) < intVersionCmd.Length)
					{
						result = LDError.NET_Send;
					}
				}

				// Reply format is int error (0 = success), int length, bytes for ascii msg
				if (result == LDError.LDERR_NoError)
				{
					try
					{
						using (var ns = new NetworkStream(socket))
						{
							using (var br = new BinaryReader(ns))
							{
								try
								{
									// BinaryReader reads both integers little-endian. The text is
									// decoded with the system default code page, not UTF-8.
									int error = br.ReadInt32();
									if (error == (int)LDError.LDERR_NoError)
									{
										int count = br.ReadInt32();
										if (count > 0)
										{
											byte[] verChars = br.ReadBytes(count);
											version = Encoding.Default.GetString(verChars, 0, count);
										}
									}
								}
								catch (Exception)
								{
									result = LDError.NET_Receive;
								}
							}
						}
					}
					catch (Exception)
					{
						result = LDError.NET_Receive;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Only a cancelled connect marks the tab as closing and failed. A normal completion leaves
		/// both flags alone.
		/// </summary>
		private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Cancelled)
			{
				IsClosing = true;
				processSuccess = false;
			}
		}

		/// <summary>
		/// Returns true when a close is already under way, after dismissing the cancel dialog, so
		/// the connect code can stop early.
		/// </summary>
		public bool CloseAndReturn(string errorMsg)
		{
			if (IsClosing)
			{
				App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");
				IsClosing = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Closes the socket synchronously with all of its handlers detached, so no close event is
		/// handled. It then asks the meter side to close down whether or not a socket was open.
		/// </summary>
		public void CloseDownNicely()
		{
			if (HasConnectedWebSocket)
			{
				Log.Debug("CloseDownNicely(): Closing WebClient");
				WebClient.OnClose -= Socket_OnClose;
				WebClient.OnOpen -= Socket_OnOpen;
				WebClient.OnError -= Socket_OnError;
				WebClient.OnMessage -= Socket_OnMessage;
				WebClient.Close();
				Log.Debug("CloseDownNicely(): WebClient.Close() - Done");
			}

			meterModel.PostCommandToHLD(IpAddress, Port, "/sdk?func=closeDown&Speed=1", "Success", out JObject responseData);
		}

		#region Properties

		public ObservableCollection<DataFileInfo> MeasDataFileList { get; set; }

		public ObservableCollection<SlmStatusItem> MeterStatusList { get; set; }
		public ObservableCollection<string> SetupFilesOnSlm { get; set; }
		public ObservableCollection<string> SetupFilesOnPc { get; set; }

		public bool ShowExpandedStatus { get; set; }

		public string OutputFilePath { get; set; }
		public string PathName { get; set; }

		public TileViewItemState MeterManagerState { get; set; }
		
		public bool MeterDataViewActive { get; set; }

		public bool EnableDataMgrButtons
		{
			get { return _enableDataMgrButtons; }
			set
			{
				_enableDataMgrButtons = value;
				OnPropertyChanged("EnableDataMgrButtons");
			}
		}

		public bool IsQueryingFileList
		{
			get { return _isQueryingFileList; }
			set
			{
				_isQueryingFileList = value;
				OnPropertyChanged("IsQueryingFileList");
			}
		}

		public bool IsCalibrateTabVisible
		{
			get { return _isCalibrateTabVisible; }
			set
			{
				_isCalibrateTabVisible = value;
				OnPropertyChanged("IsCalibrateTabVisible");
			}
		}

		public bool IsAudioStreamingVisible
		{
			get { return _isAudioStreamingVisible; }
			set
			{
				_isAudioStreamingVisible = value;
				OnPropertyChanged("IsAudioStreamingVisible");
			}
		}

		public bool IsAudioStreamingActive
		{
			get { return _isAudioStreamingActive; }
			set
			{
				_isAudioStreamingActive = value;
				OnPropertyChanged("IsAudioStreamingActive");
			}
		}

		public string SingleFileProgressBarLabel
		{
			get { return _singleFileProgressBarLabel; }
			set
			{
				_singleFileProgressBarLabel = value;
				OnPropertyChanged("SingleFileProgressBarLabel");
			}
		}

		public string AllFilesProgressBarLabel
		{
			get { return _allFilesProgressBarLabel; }
			set
			{
				_allFilesProgressBarLabel = value;
				OnPropertyChanged("AllFilesProgressBarLabel");
			}
		}

		// Updates the progress bar only when the new value is zero or larger than the current one.
		public double ProgressAllFiles
		{
			get { return _progressAllFiles; }
			set
			{
				if (value == 0 || value > _progressAllFiles)
				{
					_progressAllFiles = value;
					OnPropertyChanged("ProgressAllFiles");
				}
			}
		}

		public bool IsCalibratingWithScreengrabber
		{
			get { return _isCalibratingWithScreengrabber; }
			set
			{
				_isCalibratingWithScreengrabber = value;
				OnPropertyChanged("IsCalibratingWithScreengrabber");
			}
		}

		public bool CalibrateShowYesButton
		{
			get { return _calibrateShowYesButton; }
			set
			{
				_calibrateShowYesButton = value;
				OnPropertyChanged("CalibrateShowYesButton");
			}
		}

		public bool CalibrateShowNoButton
		{
			get { return _calibrateShowNoButton; }
			set
			{
				_calibrateShowNoButton = value;
				OnPropertyChanged("CalibrateShowNoButton");
			}
		}
		public bool CalibrateShowCancelButton
		{
			get { return _calibrateShowCancelButton; }
			set
			{
				_calibrateShowCancelButton = value;
				OnPropertyChanged("CalibrateShowCancelButton");
			}
		}

		public bool CalibrateShowOkayButton
		{
			get { return _calibrateShowOkayButton; }
			set
			{
				_calibrateShowOkayButton = value;
				OnPropertyChanged("CalibrateShowOkayButton");
			}
		}

		public string CalibrateDlgText
		{
			get { return _calibrateDlgText; }
			set
			{
				_calibrateDlgText = value;
				OnPropertyChanged("CalibrateDlgText");
			}
		}

		public bool ScreengrabberZoomButtonEnabled
		{
			get { return _screengrabberZoomButtonEnabled; }
			set
			{
				_screengrabberZoomButtonEnabled = value;
				OnPropertyChanged("ScreengrabberZoomButtonEnabled");
			}
		}

		/// <summary>
		/// These model flags raise PropertyChanged only on a real change, unlike the setters above,
		/// which raise it on every assignment.
		/// </summary>
		public bool Is831
		{
			get
			{
				return _is831;
			}
			set
			{
				if (_is831 != value)
				{
					_is831 = value;
                    OnPropertyChanged("Is831");
                }
			}
		}

        public bool Is831A
        {
            get
            {
                return _is831A;
            }
            set
            {
                if (_is831A != value)
                {
                    _is831A = value;
                    OnPropertyChanged("Is831A");
                }
            }
        }

		public bool Is831C
		{
			get
			{
				return _is831C;
			}
			set
			{
				if (_is831C != value)
				{
					_is831C = value;
					OnPropertyChanged("Is831C");
				}
			}
		}

		/// <summary>
		/// Setting IsHVM200 also sets IsHVM to the same value, so the two stay in step.
		/// </summary>
		public bool IsHVM200
		{
			get
			{
				return _isHVM200;
			}
			set
			{
				if (_isHVM200 != value)
				{
					_isHVM200 = value;
					IsHVM = value;
					OnPropertyChanged("IsHVM200");
				}
			}
		}
		#endregion

		#region Memory Management
		/// <summary>
		/// Runs once, guarded by IsDisposed. IsClosing is set first so that socket and connect
		/// handlers stop acting while resources are released.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				// Since cefSharp is hogging all the CPU on exit
				IsClosing = true;

				if (disposing)
				{
					if(_audCalBrowser != null)
					{
						AudCalBrowser.ConsoleMessage -= OnAudCalBrowserConsoleMessage;
						AudCalBrowser.LoadingStateChanged -= OnAudCalBrowserLoadingStateChanged;
						AudCalBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;

						// The browser is captured in a local because the field is cleared at once,
						// while the close and dispose run later on the browser's own thread.
						var browser = AudCalBrowser;
						AudCalBrowser.Dispatcher.BeginInvoke(new Action(() =>
						{
							browser?.GetBrowser()?.CloseBrowser(true);
							browser?.Dispose();
						}));
						_audCalBrowser = null;
					}

					if (HasConnectedWebSocket)
					{
						Log.Debug("OnDispose(): Closing WebClient");
						WebClient.OnClose -= Socket_OnClose;
						WebClient.OnOpen -= Socket_OnOpen;
						WebClient.OnError -= Socket_OnError;
						WebClient.OnMessage -= Socket_OnMessage;
						// Unlike CloseDownNicely, disposal closes the socket asynchronously and
						// does not wait for it.
						WebClient.CloseAsync();
						Log.Debug("OnDispose(): WebClient.CloseAsync() - Done");
					}
					
					// closeDown is sent only when this tab started a local daemon, that is, on
					// non-TCP/IP connections.
					if (mHLDProcess != null)
					{
						meterModel?.PostCommandToHLD(IpAddress, Port, "/sdk?func=closeDown&Speed=1", "Success", out JObject responseData);
					}

					// Returns the port to the app's pool so another meter tab can use it.
					App.MarkPortAsAvailable(Port);

					if (MeterStatusList != null)
					{
						MeterStatusList.Clear();
						MeterStatusList = null;
					}

					Disposed?.Invoke(this, new EventArgs());
				}
				IsDisposed = true;
			}
			// The base class is disposed on every call, including repeat calls after IsDisposed is
			// already set.
			base.Dispose(disposing);
		}
		#endregion
	}
}
