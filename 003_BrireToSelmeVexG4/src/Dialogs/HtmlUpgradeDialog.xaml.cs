/*
 * Hosts a Chromium page that drives a meter's firmware upgrade and reacts to the status lines the
 * page writes to its console. Once the browser is ready it loads the meter's streaming page in
 * upgrade mode. Console messages then show errors, close the dialog, or, after a reboot,
 * disconnect and reconnect to the meter. Reconnection runs through errorRetry and checkForConnect,
 * which call each other until the meter reports running flags or the retry count runs out.
 * IsClosing is shared by all of these and halts the retries once the window begins to close.
 */
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.Utilities;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.Dialogs
{
	public partial class HtmlUpgradeDialog : Window
	{
		/// <summary>
		/// Set by OnClosing and on successful completion; the retry and connect-check paths do
		/// nothing once it is true.
		/// </summary>
		bool IsClosing = false;
		public int directPort = 2508;
		public MeterViewModel viewModel = null;

		public HtmlUpgradeDialog()
		{
			InitializeComponent();

			viewModel = new MeterViewModel();
		}
		
		public HtmlUpgradeDialog(MeterViewModel mvm)
		{
			InitializeComponent();

			viewModel = mvm;

			if (!String.IsNullOrWhiteSpace(mvm.SerialNumber))
			{
				Title = "Upgrading: " + mvm.ModelNumber + "-" + mvm.SerialNumber;
			}
			// Waits about 1.2 seconds while pumping messages, then appends the fifth status entry
			// to the title as the version. The title change goes through the dispatcher because
			// the task runs on a pool thread.
			Task t = new Task(() =>
			{
				MessagePump.SleepWithPump(1200);
				if (mvm.MeterStatusList[4] != null && !string.IsNullOrWhiteSpace(mvm.MeterStatusList[4].Value.ToString()))
				{
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						Title = Title + " (ver. " + mvm.MeterStatusList[4].Value.ToString() + ")";
					}));
				}
			});
			t.Start();

			// Only a message for this dialog's own meter closes it; senders name the tab by its
			// header, as MainWindow.FindTab reads it.
			App.Messenger.Register<String>("Close Active Tab Quietly", p =>
			{
				if (p == viewModel.Header)
				{
					this.Close();
				}
			});
		}

		private void UpgradeBrowser_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((e.NewValue as bool?).HasValue ? (e.NewValue as bool?).GetValueOrDefault() : false)
			{
				try
				{
					string htmlScript = String.Format("window.location='{0}://{1}:{2}/HVM/StreamingData.html?HVM200&Upgrade=true&g4=true';",
											   viewModel.Port == 443 ? "https" : "http",
											   viewModel.IpAddress, viewModel.Port);
					UpgradeBrowser.ExecuteScriptAsync(htmlScript);
				}
				catch( Exception ex )
				{
					LogFile.WriteLog(String.Format("Exception occurred in UpgradeBrowser_IsBrowserInitializedChanged().  Exc: {0}", ex.Message));
				}
			}
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			IsClosing = true;
			// Marks the dialog as closing first so that pending reconnect callbacks return at
			// once, then shuts the view model down.
			viewModel.CloseDown(false);

			base.OnClosing(e);
		}

		private void errorRetry(LDError error, string message, int cnt)
		{
			if (!IsClosing)
			{
				// cnt is the number of attempts left. Starting from 10, each pass decrements it,
				// and a failure reported with 0 shows the message and closes, so ten reconnects
				// are tried before giving up.
				if (cnt <= 0)
				{
					MsgBox.Show("After reboot, I could not reconnect to the meter.  Please try manually connecting to the meter and the status of the upgrade will be provided.", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);

					this.Close();

					return;
				}
				cnt--;
				MessagePump.SleepWithPump(2000);
				viewModel.meterModel.PostCommandToHLD("/sdk?func=Disconnect", "Success", out JObject disconnData);
				// A successful Connect hands control to an async status read whose failure
				// re-enters here with the reduced count. A failed Connect waits two more seconds
				// and retries synchronously.
				if (viewModel.meterModel.PostCommandToHLD("/sdk?func=Connect", "Success", out JObject connData))
				{
					viewModel.meterModel.GetJSONAsync("/sdk?func=getPageStatus&Startup", "Success",
						p => checkForConnect(p),
						(err, mess) => errorRetry(err, mess, cnt));

					return;
				}
				MessagePump.SleepWithPump(2000);
				errorRetry(error, message, cnt);
			}
		}

		private void checkForConnect(JObject data)
		{
			if (!IsClosing && Visibility == Visibility.Visible)
			{
				if (data != null)
				{
					// A nonzero uiRunFlags means the meter is back, so the page is told to restart
					// its view. Anything else, including null data, starts a new round of eight
					// attempts.
					if (data["Status"] != null && (int)data["Status"]["uiRunFlags"] != 0)
					{
						UpgradeBrowser.ExecuteScriptAsync("restartView();");
					}
					else
					{
						errorRetry(LDError.TimeoutOccurred, "Not Connected", 8);
					}
				}
				else
				{
					errorRetry(LDError.TimeoutOccurred, "Not Connected", 8);
				}
			}
		}

		public void UpgradeBrowser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
		{
			int numRetries = 10;

			// While closing, the page is sent to a blank screen before the message is handled.
			if (IsClosing)
			{
				string htmlScript = String.Format("window.location='{0}://{1}:{2}/BlankScreen.html'",
								   viewModel.Port == 443 ? "https" : "http",
								   viewModel.IpAddress, viewModel.Port);

				UpgradeBrowser.ExecuteScriptAsync(htmlScript);
			}

			// The browser raises console events off the WPF thread, so handling moves onto the
			// window's dispatcher.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (e.Message.Contains("Reboot Sent"))
				{
					if (viewModel.IpAddress == "192.168.1.1")
					{
						//
						// USB Meter, just wait a while and then close
						//
						MessagePump.SleepWithPump(2000);

						this.Close();

					}
					else
					{
						//
						// This is the meter going down, we now have to reconnect
						//
						viewModel.meterModel.PostCommandToHLD("/sdk?func=Disconnect", "Success", out JObject data);
						// Gives the rebooting meter eight seconds before reconnecting and checking
						// its status.
						MessagePump.SleepWithPump(8000);
						viewModel.meterModel.PostCommandToHLD("/sdk?func=Connect", "Success", out data);
						viewModel.meterModel.GetJSONAsync("/sdk?func=getPageStatus&Startup", "Success",
							p => checkForConnect(p),
							(err, message) => errorRetry(err, message, numRetries));
					
					if (!String.IsNullOrWhiteSpace(viewModel.SerialNumber))
					{
						Title = LDCommon.Properties.Resources.GIDS_Upgrading + ": " + viewModel.ModelNumber + "-" + viewModel.SerialNumber;
					}
				}
					return;
				}
				else if (e.Message.Contains("FW Failed to reboot meter"))
				{
					MsgBox.Show(LDCommon.Properties.Resources.GIDS_FailedToReboot,
						"",
						MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
				}
				else if (e.Message.Contains("FW Get File"))
				{
					OpenFileDialog dlog = new OpenFileDialog();
					dlog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + @"Firmware";
				}
				else if (e.Message.Contains("FW Failed to stop meter"))
				{
					MsgBox.Show(LDCommon.Properties.Resources.GIDS_FailedToStopAndReboot,
						"",
						MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);

				}
				else if (e.Message.Contains("FW Failed to upload to the meter"))
				{
					MsgBox.Show(@"Failed to upload to the meter",
						"",
						MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
				}
				else if (e.Message.Contains("Successfull Complete - User OK"))
				{
					// Set before Close so that retry callbacks already queued see it.
					IsClosing = true;

					this.Close();
				}
			}));
		}


	}
}
