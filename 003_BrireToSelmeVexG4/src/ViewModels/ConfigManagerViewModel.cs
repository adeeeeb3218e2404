/*
 * Runs a setup tab that starts its own local daemon process when constructed, moves property files
 * between meters and the PC over HTTP, and tracks which meter is selected. The constructor
 * launches the daemon on Port, builds one PropertyState per PropsIndex value and subscribes to
 * connection-status messages; Dispose asks a started daemon to close and frees the port.
 * TransferPropertyFile downloads a file from one address and posts it to another, optionally
 * running page rules through the supplied browser first. SavePropertyFile instead builds the
 * binary file from an SlmRecord and sends a raw HTTP request through UploadFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.ViewModels
{
	public class ConfigManagerViewModel : BaseViewModel
	{
		/// <summary>
		/// Compared against the meter name in RemoveLostConnOverlay; it is kept apart from
		/// SelectedMeterHeader.
		/// </summary>
		public string setupMgrDropDownSelection;

		private string previouslySelectedMeterHeader = null;
		private string selectedMeterHeader = null;
		public string SelectedMeterHeader
		{
			get { return selectedMeterHeader; }
			// Clearing the cached activeMeter makes the next ActiveMeter read look the meter up
			// again under the new header.
			set
			{
				previouslySelectedMeterHeader = selectedMeterHeader;
				selectedMeterHeader = value;
				activeMeter = null;
			}
		}

		private MeterViewModel activeMeter = null;
		public MeterViewModel ActiveMeter
		{
			get
			{
				if (activeMeter == null)
				{
					// Items that are not MeterViewModel are skipped. With no match, activeMeter
					// stays null, null is returned, and the lookup repeats on the next read.
					var query = MainWindow.mainWindowViewModel.MeterCollection.Where(x => (x as MeterViewModel) != null && (x as MeterViewModel).Header == SelectedMeterHeader);
					if (query.Count() > 0)
						activeMeter = (MeterViewModel)query.First();
				}

				return activeMeter;
			}
		}

		/// <summary>
		/// Decides which refresh flag PropertiesChanged sets on the selected meter.
		/// </summary>
		public PropertyType WhichPropertyType;

		/// <summary>
		/// Uses a direct connection with an empty connection string and USB id 0.
		/// </summary>
		public ConfigManagerViewModel() : this(LDCommon.Properties.Resources.GIDS_SETUP_MANAGER, ConnectionTypes.Direct, string.Empty, 0) { }

		public bool IsMeasurementPropertiesOpen = true;
		List<string> _storedConfigs = new List<string>();       // so we don't set it to null by mistake

		public ConfigManagerViewModel(string header, ConnectionTypes connType, string connString, int usbID) :
			base(header, connType, connString, usbID)
		{
			this.ShowSetupNotRcvgDataPanel = false;

			string dbPath = string.Empty;
			// The registry value is optional: a path such as C:\data gives ` -db "C:\data"`;
			// without it the argument is empty.
			string dbArg = RegistryAccess.TryGet("Options", "AudCalDataPath", out dbPath) ? " -db \"" + dbPath + "\"" : string.Empty;
			// The process handle is kept so Dispose knows a daemon was started and must be shut
			// down.
			mHLDProcess = CommandLineApp.LaunchLDDaemon($"-p {Port} -r Resources -c DIRECT{dbArg}");

			TabColor = (Color)App.Current.Resources["TabColorConfig"];
			this.TabType = TabType.Setup;

			// Each enum value is used as an array index, so this relies on PropsIndex values
			// running from 0 to count minus one.
			this.PropertiesObjects = new PropertyState[Enum.GetNames(typeof(PropsIndex)).Length];
			foreach (PropsIndex item in Enum.GetValues(typeof(PropsIndex)))
			{
				this.PropertiesObjects[(int)item] = new PropertyState();
				// Entries whose enum name contains "Pc" are PC-managed and get no StateChanged
				// handler, so only SLM-managed changes reach PropertiesChanged and flag a meter
				// for refresh.
				if (Enum.GetName(typeof(PropsIndex), item).ToString().Contains("Pc"))
					this.PropertiesObjects[(int)item].Manager = PropertyState.ManagerType.PC;
				else
				{
					this.PropertiesObjects[(int)item].Manager = PropertyState.ManagerType.SLM;

					this.PropertiesObjects[(int)item].StateChanged += PropertiesChanged;
				}
			}

			this.ShowSetupNotRcvgDataPanel = false;

			// Item1 is the panel visibility to show and Item2 the meter header it applies to.
			App.Messenger.Register<Tuple<bool, string>>("Connection status has changed", p => UpdateConnectionStatus(p));
		}

		protected override void Dispose(bool disposing)
		{
			// The guard keeps the shutdown request from being sent twice, while base.Dispose is
			// still called on every call.
			if (!this.isDisposed)
			{
				if (disposing)
				{
					if (mHLDProcess != null)
					{
						try
						{
							// Any failure of the close request, including the 5 second timeout, is
							// swallowed; the finally block still returns the port.
							WebRequest request = WebRequest.Create(this.BaseUrl + "/sdk?func=closeDown");
							if (request != null)
							{
								request.Method = "GET";
								request.Timeout = 5000;
								using (var response = request.GetResponse())
								{
								}
							}
						}
						catch (Exception) { }
						finally
						{
							App.MarkPortAsAvailable(Port);
						}
					}

					this.ShowSetupNotRcvgDataPanel = false;
				}

				this.isDisposed = true;
			}

			base.Dispose(disposing);
		}

		public List<string> StoredConfigs
		{
			get
			{
				return _storedConfigs;
			}

			set
			{
				// Only assigning a different list instance raises a change; adding to or removing
				// from the current list raises nothing.
				if (_storedConfigs != value)
				{
					_storedConfigs = value;
					this.OnPropertyChanged("StoredConfigs");
				}
			}
		}

		bool _metersConnected = false;
		public bool MetersConnected
		{
			get
			{
				return _metersConnected;
			}

			set
			{
				// A change is raised on every set, even when the value is unchanged.
				_metersConnected = value;
				this.OnPropertyChanged("MetersConnected");
			}
		}

		bool _showSetupNotRcvgDataPanel = false;
		public bool ShowSetupNotRcvgDataPanel
		{
			get { return _showSetupNotRcvgDataPanel; }
			set
			{
				_showSetupNotRcvgDataPanel = value;
				this.OnPropertyChanged("ShowSetupNotRcvgDataPanel");
			}
		}

		/// <summary>
		/// Returns false only when the reply parses and ResultCode is not 0: {"ResultCode":0} gives
		/// true, {"ResultCode":2} false, and {} false because the null cast differs from 0. An
		/// unparseable reply gives true; errors from GetResponse reach the caller.
		/// </summary>
		public bool SwitchDirectToMeterType(MeterType mType)
		{
			bool bRetVal = true;

			WebRequest request = WebRequest.Create("http://localhost:" + Port.ToString() + "/sdk?func=directsetupconfig&meterType=" + mType);
			request.Method = "GET";

			using (WebResponse response = request.GetResponse())
			using (Stream stream = response.GetResponseStream())
			using (StreamReader reader = new StreamReader(stream))
			{
				string responseFromServer = reader.ReadToEnd();
				try
				{
					var sObj = JObject.Parse(responseFromServer);

					if ((int?)sObj["ResultCode"] != 0)
						bRetVal = false;
				}
				catch (System.Exception)
				{
				}
			}

			return bRetVal;
		}

		public async Task TransferPropertyFile(string sourceHLD, string destinationHLD, PropertyType propType, TransferDirection dir, ChromiumWebBrowser browser, string model = "831", string filename = null)
		{
			// The cursor is restored on every exit: in the finally block, or directly on the early
			// cancel return.
			Application.Current.MainWindow.Cursor = Cursors.Wait;

			bool fromCache = false;
			string request_str = string.Empty;
			WebRequest request;

			// Going to the meter, the source first stages the file in its cache, so page rules can
			// adjust it before the real download.
			if (dir == TransferDirection.ToMeter)
			{
				this.RunRulesChanged = false;

				// Determine Default values 
				try
				{
					string theTag = "TAG_FILE_NAME";
					if (PropertyType.System == propType)
					{
						// System files use the file name held in the System PropertyState and the
						// mask-option tag; measurement files use the file-name tag.
						request_str = sourceHLD + "/sdk?func=downloadSysPropToCache&name=" + this.PropertiesObjects[(int)PropsIndex.System].FileName;
						theTag = "TAG_MASK_OPTION";
					}
					else
					{
						request_str = sourceHLD + "/sdk?func=downloadSettingsToCache";
					}

					request = WebRequest.Create(request_str);

					// The session id is read from the SessionID global of the page loaded in the
					// browser.
					var res = await browser.EvaluateScriptAsync("(function(){return SessionID;})()");
					request.Headers["X-SessionId"] = res.Result.ToString();
					request.Method = "GET";

					using (WebResponse response = request.GetResponse())
					using (var stream = response.GetResponseStream())
					{
						// The loop reads until exactly ContentLength bytes have arrived, since one
						// Read may return fewer.
						long CONTENT_LENGTH = response.ContentLength;
						int index = 0;
						byte[] buffer = new byte[CONTENT_LENGTH];
						while (index < CONTENT_LENGTH)
						{
							index += stream.Read(buffer, index, (int)(CONTENT_LENGTH - index));
						}

						String str = Encoding.ASCII.GetString(buffer);
						if (str.Contains("Success"))
						{
							// Rules run except for measurement files on models starting with
							// "HVM"; for model "HVM200" with a measurement file, fromCache stays
							// false and the rules are skipped.
							if (("TAG_FILE_NAME" != theTag || !(model.StartsWith("HVM"))))
							{
								//get all params on FileNameTag and create load data webpage

								var sc = "getAllPropertyData('" + theTag + "', wrapFunction(RunRules, this, ['" + (propType == PropertyType.System ? "System" : "Measure") + "', '" + model + "', true]));";
								// The rules script gets up to 25 seconds.
								await browser.EvaluateScriptAsync(sc, TimeSpan.FromSeconds(25));
								// The rules script is awaited, and a short non-blocking wait
								// follows so RunRules can set RunRulesChanged before it is
								// read below.
								await Task.Delay(1000);

								// Reset to false at the start of this path, so it is true here
								// only if the rules changed something during this call.
								if (RunRulesChanged)
								{
									if (MsgBox.Show("Changes are needed to allow these properties to be transfered to your meter. Continue?", "Changes", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.Cancel)
									{
										Application.Current.MainWindow.Cursor = Cursors.Arrow;
										return;
									}
								}

								fromCache = true;
							}
							else
							{
								fromCache = false;
							}
						}
					}
				}
				catch (System.Exception) { }
			}

			try
			{
				if (PropertyType.System == propType)
					request_str = sourceHLD + $"/sdk?func=downloadSysPropFile&fromCache=" + fromCache.ToString();
				else
					request_str = sourceHLD + $"/sdk?func=downloadSettingsFile&fromCache=" + fromCache.ToString();

				request = WebRequest.Create(request_str);

				var res = await browser.EvaluateScriptAsync("(function(){return SessionID;})()");
				request.Headers["X-SessionId"] = res.Result.ToString();
				request.Method = "GET";

				// The session cookie goes only on the request sent to the meter: the download when
				// going to the PC, the upload when going to the meter. ActiveMeter is read first, as
				// the activeMeter field stays null until something has read it.
				if (dir == TransferDirection.ToPc)
				{
					if (!string.IsNullOrEmpty(this.ActiveMeter.meterModel.SessionCookie))
						request.Headers.Add("Cookie", activeMeter.meterModel.SessionCookie);
				}

				using (WebResponse response = request.GetResponse())
				using (var stream = response.GetResponseStream())
				{
					int index = 0;
					int i = 0;

					long CONTENT_LENGTH = response.ContentLength;
					// The whole file is held in memory, sized from ContentLength, and posted
					// unchanged.
					byte[] buffer = new byte[CONTENT_LENGTH];
					while (index < CONTENT_LENGTH)
					{
						index += stream.Read(buffer, index, (int)(CONTENT_LENGTH - index));
					}

					if (PropertyType.System == propType)
						request_str = destinationHLD + "/setData.js?uploadSysPropFile=1";
					else
						request_str = destinationHLD + "/setData.js?uploadSettingsFile=1";

					// An optional name parameter lets the destination store the file under a given
					// name.
					if (!string.IsNullOrWhiteSpace(filename))
						request_str += "&name=" + filename;

					HttpWebRequest post_request = (HttpWebRequest)WebRequest.Create(request_str);
					post_request.Method = "POST";
					post_request.KeepAlive = true;
					post_request.ContentType = "application/octet-stream; charset=ISO-8859-1";
					post_request.ContentLength = CONTENT_LENGTH;

					post_request.Headers.Set("cache-control", "no-cache");

					if (dir == TransferDirection.ToMeter)
					{
						if (!string.IsNullOrEmpty(this.ActiveMeter.meterModel.SessionCookie))
							post_request.Headers.Add("Cookie", activeMeter.meterModel.SessionCookie);
					}

					// - send file
					using (var post_stream = post_request.GetRequestStream())
					{
						// The offset i is always 0, so the whole buffer is written.
						post_stream.Write(buffer, i, (int)CONTENT_LENGTH);

						using (WebResponse post_response = post_request.GetResponse())
						using (Stream post_resp_stream = post_response.GetResponseStream())
						using (StreamReader post_reader = new StreamReader(post_resp_stream))
						{
							string post_ReponseFromServer = post_reader.ReadToEnd();
							try
							{
								var sObj = JObject.Parse(post_ReponseFromServer);

								// Only ResultCode 1 shows a message; other codes and unparseable
								// replies end silently.
								if ((int?)sObj["ResultCode"] == 1)
								{
									// successful transfer
									MsgBox.Show(LDCommon.Properties.Resources.GIDS_SettingResetToDefaultValue, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None);
								}
							}
							catch { }
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure in download or upload is shown to the user instead of reaching the
				// caller.
				MsgBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None);
			}
			finally
			{
				Application.Current.MainWindow.Cursor = Cursors.Arrow;
			}
		}

		/// <summary>
		/// Set by the page rules through the browser; read by TransferPropertyFile after the rules
		/// script and a one second wait.
		/// </summary>
		public bool RunRulesChanged { get; set; }

		public bool UploadFile(string address, byte[] byteArray)
		{
			int sepPos = ((address.IndexOf(":", 6) > 0) ? address.IndexOf(":", 6) : address.Length);
			string hld = address.Substring(7, sepPos - 7);

			int port = this.Port;
			// The port parsed from the address replaces Port, so the address must include one.
			port = Int32.Parse(address.Substring(sepPos + 1));

			return Utility.UploadFile(hld, port, byteArray);
		}


		/// <summary>
		/// Builds the binary property file and a raw HTTP request around it, then sends both
		/// through UploadFile; a property type with no case here returns false without sending.
		/// </summary>
		public bool SavePropertyFile(SlmRecord rec, PropertyType propType, string hld, string filename)
		{
			bool retVal = false;
			uint length = 0;
			byte[] byte_array = null;
			string msg = string.Empty;

			switch (propType)
			{
				case PropertyType.Measurement:
					BareMeasPropFile_t measPropFile = new BareMeasPropFile_t();
					measPropFile.PropHeader.BlockHead.tag = 2;
					// The block length covers the header and the measurement controls block, and
					// only that many bytes of the serialized struct are sent.
					measPropFile.PropHeader.BlockHead.length = (UInt32)(Marshal.SizeOf(measPropFile.PropHeader) + rec.MeasControlsBlockSize);
					measPropFile.PropHeader.BlockHead.records = 1;

					measPropFile.PropHeader.name = Path.GetFileName(filename);
					// Names longer than 10 characters are cut: "measurement.dat" becomes
					// "measuremen".
					if (measPropFile.PropHeader.name.Length > 10)
						measPropFile.PropHeader.name = measPropFile.PropHeader.name.Substring(0, 10);

					measPropFile.MeasProps = rec.MeasProperties;


					length = measPropFile.PropHeader.BlockHead.length;
					byte_array = LDConvert.StructToByteArray(measPropFile);
					msg = "POST /setData.js?uploadSettingsFile=1 HTTP/1.0\r\n";

					break;

				case PropertyType.System:
					BareSystemPreferencesFile_t sysPropFile = new BareSystemPreferencesFile_t();

					int offset = 0;
					sysPropFile.PropHeader.BlockHead.tag = 1;
					// Layout is header, user block size and system block size as two 4-byte
					// fields, then the user block, then the system block.
					sysPropFile.PropHeader.BlockHead.length = (UInt32)(Marshal.SizeOf(sysPropFile.PropHeader) +
						rec.SysPropertiesBlockSize +
						rec.UserPropsBlockSize +
						sizeof(UInt32) + sizeof(UInt32));
					sysPropFile.PropHeader.BlockHead.records = 1;

					sysPropFile.PropHeader.name = Path.GetFileName(filename);

					sysPropFile.SysPrefs.userPropSiz = rec.UserPropsBlockSize;
					sysPropFile.SysPrefs.sysPropSize = rec.SysPropertiesBlockSize;

					sysPropFile.SysPrefs.UserProps = rec.UserProperties;
					sysPropFile.SysPrefs.SysProps = rec.SysProperties;

					length = sysPropFile.PropHeader.BlockHead.length;
					byte_array = new byte[length];
					byte[] header = LDConvert.StructToByteArray(sysPropFile.PropHeader);
					Array.Copy(header, byte_array, header.Length);
					offset += header.Length;

					Array.Copy(BitConverter.GetBytes(rec.UserPropsBlockSize), 0, byte_array, offset, 4);
					offset += 4;
					Array.Copy(BitConverter.GetBytes(rec.SysPropertiesBlockSize), 0, byte_array, offset, 4);
					offset += 4;

					var userPropsBlock = LDConvert.StructToByteArray(sysPropFile.SysPrefs.UserProps);
					// At most the declared block size is copied; a shorter serialized struct
					// leaves zeros, and the offset still advances by the full declared size.
					Array.Copy(userPropsBlock, 0, byte_array, offset, Math.Min(rec.UserPropsBlockSize, userPropsBlock.Length));
					offset += rec.UserPropsBlockSize;

					var sysPropsBlock = LDConvert.StructToByteArray(sysPropFile.SysPrefs.SysProps);
					Array.Copy(sysPropsBlock, 0, byte_array, offset, Math.Min(rec.SysPropertiesBlockSize, sysPropsBlock.Length));

					msg = "POST /setData.js?uploadSysPropFile=1 HTTP/1.0\r\n";
					break;
			}

            if (byte_array != null)
            {
                msg += string.Format("Content-Length: {0}\r\n", length) +
                   "Content-Type: application/octet-stream; charset=ISO-8859-1\r\n" +
                   "cache-control: no-cache\r\n" +
                   "Connection: Keep-alive\r\n\r\n";

                // msg.Length is used as its byte count, which holds because ASCII uses one byte
                // per character.
                byte[] bArr = new byte[msg.Length + length];
                Encoding.ASCII.GetBytes(msg).CopyTo(bArr, 0);
                Array.Copy(byte_array, 0, bArr, msg.Length, length);

                // hld is passed as the full address, so UploadFile takes host and port from it.
                retVal = UploadFile(hld, bArr);
            }

			return retVal;
		}

		public bool LoadPropertyFile(SlmRecord rec, PropertyType propType, string hld, string filename)
		{
			return true;
		}

		void PropertiesChanged(PropertyState state)
		{
			if (!string.IsNullOrWhiteSpace(SelectedMeterHeader))
			{
				// Matches on Header only, so the first meter with that header gets the flag.
				BaseViewModel[] modelArray = MainWindow.mainWindowViewModel.MeterCollection.Where(x => x.Header.Equals(SelectedMeterHeader)).ToArray();
				if (modelArray.Count() > 0)
				{
					MeterViewModel model = (MeterViewModel)modelArray[0];
					if (state.Manager == PropertyState.ManagerType.SLM)
					{
						// OR keeps any flags already set; a property type that is neither
						// Measurement nor System sets nothing.
						if (this.WhichPropertyType == PropertyType.Measurement)
							model.meterModel.flagRefreshSettings |= RefreshSettingsFlags.Measurement;
						else if (PropertyType.System == this.WhichPropertyType)
							model.meterModel.flagRefreshSettings |= RefreshSettingsFlags.System;
					}
				}
			}
		}

		public PropertyState[] PropertiesObjects;

		void UpdateConnectionStatus(Tuple<bool, string> parms)
		{
			// Messages for other meters are ignored, so only the selected meter's status drives
			// the panel.
			bool sameMeter = (this.SelectedMeterHeader == parms.Item2);
			if (sameMeter)
				this.ShowSetupNotRcvgDataPanel = parms.Item1;
		}

		public void RemoveLostConnOverlay(string meterName)
		{
			// Compares against the drop-down selection rather than SelectedMeterHeader, and can
			// only hide the panel.
			bool sameMeter = (this.setupMgrDropDownSelection == meterName);
			if (sameMeter)
				this.ShowSetupNotRcvgDataPanel = false;
		}

		bool isDisposed = false;
	}
}
