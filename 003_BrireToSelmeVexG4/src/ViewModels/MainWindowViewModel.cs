/*
 * Holds the main window's tabs as a collection of view models. It also keeps the application-wide
 * options as static properties. The constructor loads these from the "Options" registry section,
 * and the finalizer writes most of them back. It numbers new building-spreadsheet tabs and runs
 * AudCal database syncs between the local setup-manager daemon and either the selected meter or a
 * backup database file. Each sync shows progress gears, runs on a background task and reports
 * counts in a message box. A meter sync can be followed by a calibration-due report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDCommon.Properties;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels {
  /// <summary>
  /// MainWindow ViewModel
  /// </summary>
  public class MainWindowViewModel : ObservableObject {

    #region Public Properties ===========================================================
    /// <summary>
    /// MeterColelction
    /// </summary>
    public ObservableCollection<BaseViewModel> MeterCollection { get; set; }
    #endregion ==========================================================================

    #region Internal Variables ==========================================================
    private const string englishLanguageMenuItem = "English";
    private const string frenchLanguageMenuItem = "Français";
    private const string italianLanguageMenuItem = "Italiano";
    /// <summary>
    /// Index of the active tab; SyncDatabases reads the meter at this position in MeterCollection.
    /// </summary>
    private int _selectedIndex = 0;
    private bool _enableAudCal;
    #endregion ==========================================================================

    #region Public Properties ===========================================================
    /// <summary>
    /// The index of the tab selected for viewing setup
    /// </summary>
    public int SetupSelectedMeterIndex { get; set; }

    /// <summary>
    /// Should the files for all modes be pulled down?
    /// </summary>
    public static bool ShowFilesForAllModes { get; set; }

    /// <summary>
    /// Should the files be opened after download
    /// </summary>
    public static bool OpenFilesAfterDownload { get; set; }

    /// <summary>
    /// Should the file be exported as XLSX file after download
    /// </summary>
    public static bool ExportFilesToXlsx { get; set; }

    /// <summary>
    /// Should the general info dialog be shown after a spreadsheet is opened
    /// </summary>
    public static bool ShowGeneralInfoDialog { get; set; }

    /// <summary>
    /// Should HVM100 records be merged automatically
    /// </summary>
    public static bool AutomergeHVM100Records { get; set; }

    /// <summary>
    /// Should a download subfolder be specified
    /// </summary>
    public static bool SpecifyDownloadSubfolder { get; set; }

    /// <summary>
    /// Should a summary of the files be shown after a download
    /// </summary>
    public static bool ShowFileSummaryAfterDownload { get; set; }

    /// <summary>
    /// Loaded from the "EnableAudCal" registry value with a default of false. Unlike the static
    /// options, the finalizer does not write it back.
    /// </summary>
    public bool EnableAudCal {
      get {
        return _enableAudCal;
      }
      set {
        Set( ref _enableAudCal, value, "EnableAudCal" );
      }
    }

    /// <summary>
    /// MeterModel Selected
    /// </summary>
    /// <returns> Selected MeterModel </returns>
    public BaseViewModel SelectedMeter {
      get {
        // Any out-of-range index yields null instead of throwing, which includes the -1 set by the
        // constructor.
        if ( SetupSelectedMeterIndex < 0 || SetupSelectedMeterIndex >= MeterCollection.Count )
          return null;
        else
          return MeterCollection[SetupSelectedMeterIndex];
      }
    }

    /// <summary>
    /// SelectedIndex
    /// </summary>
    public int SelectedIndex {
      get {
        return _selectedIndex;
      }
      set {
        Set( ref _selectedIndex, value, "SelectedIndex" );
      }
    }

    /// <summary>
    /// Static, so it is shared by all instances; every new MainWindowViewModel resets it to None.
    /// </summary>
    public static LicenseType HvmLicenseValid { get; set; }
    #endregion ==========================================================================

    /// <summary>
    /// constructor
    /// </summary>
    public MainWindowViewModel( ) {
      MeterCollection = new ObservableCollection<BaseViewModel>( );

      // -1 means no meter is selected for setup, so SelectedMeter returns null until this is
      // assigned.
      SetupSelectedMeterIndex = -1;

      HvmLicenseValid = LicenseType.None;

      // Each option reads the "Options" section, and the last argument is the default used when
      // the value is absent.
      ShowFilesForAllModes = RegistryAccess.Get<bool>( "Options", "ShowFilesForAllModes", false );

      OpenFilesAfterDownload = RegistryAccess.Get<bool>( "Options", "OpenFilesAfterDownload", true );
      LogFile.WriteLog(string.Format("MainWindowViewModel() Reading 'OpenFilesAfterDownload' from Registry: {0}", OpenFilesAfterDownload));

      ExportFilesToXlsx = RegistryAccess.Get<bool>( "Options", "ExportFilesToXlsx", false );

      ShowGeneralInfoDialog = RegistryAccess.Get<bool>( "Options", "ShowGeneralInfoDialog", true );
      AutomergeHVM100Records = RegistryAccess.Get<bool>( "Options", "AutomergeHVM100Records", true );

      SpecifyDownloadSubfolder = RegistryAccess.Get<bool>( "Options", "SpecifyDownloadSubfolder", false );
      ShowFileSummaryAfterDownload = RegistryAccess.Get<bool>( "Options", "ShowFileSummaryAfterDownload", false );

      EnableAudCal = RegistryAccess.Get<bool>( "Options", "EnableAudCal", false );
    }

    /// <summary>
    /// Runs when the garbage collector finalizes the object, so when these registry writes happen
    /// is not deterministic.
    /// </summary>
    ~MainWindowViewModel( ) {
      RegistryAccess.Set( "Options", "ShowFilesForAllModes", ShowFilesForAllModes );

      LogFile.WriteLog( string.Format("~MainWindowViewModel() Writing 'OpenFilesAfterDownload' to Registry: {0}", OpenFilesAfterDownload) );
      RegistryAccess.Set( "Options", "OpenFilesAfterDownload", OpenFilesAfterDownload );
      RegistryAccess.Set( "Options", "ExportFilesToXlsx", ExportFilesToXlsx );
      RegistryAccess.Set( "Options", "ShowGeneralInfoDialog", ShowGeneralInfoDialog );
      RegistryAccess.Set( "Options", "AutomergeHVM100Records", AutomergeHVM100Records );
      RegistryAccess.Set( "Options", "SpecifyDownloadSubfolder", SpecifyDownloadSubfolder );
      RegistryAccess.Set( "Options", "ShowFileSummaryAfterDownload", ShowFileSummaryAfterDownload );
    }

    /// <summary>
    /// Finds a free number for a tab whose header contains headerText. Replace removes every
    /// occurrence of headerText, and the rest is parsed as an int. An empty rest counts as 0, and a
    /// rest that won't parse is only counted. Example: headers "X", "X2" and "X5" give numbers 0, 2
    /// and 5, so the result is 6. With only unparsable matches, the result is the number of
    /// matches; with no matches it is 0.
    /// </summary>
    public int NextBuildingNumber( string headerText = "" ) {
      List<int> numbers = new List<int>( );
      // assign default building virtual instr
      int maxCount = 0;
      if ( headerText == string.Empty ) {
        // The empty default is replaced by the localized building-spreadsheets header.
        headerText = Resources.GIDS_BUILDING_SPREADSHEETS;
      }
      foreach ( BaseViewModel b in MeterCollection ) {
        if ( b.Header.Contains( headerText ) ) {
          maxCount++;
          string s = b.Header.Replace( headerText, "" );
          if ( s.Length > 0 ) {
            int i = 0;
            if ( int.TryParse( s, out i ) ) {
              numbers.Add( i );
            }
          } else {
            numbers.Add( 0 );
          }
        }
      }
      if ( numbers.Count > 0 ) {
        maxCount = numbers.Max( ) + 1;
      }
      return maxCount;
    }

    private MeterModel CreateLocalHostMeterModel( int port, string serialNumber = null ) {
      return new MeterModel( ) {
        IpAddress = "localhost",
        DownloadPort = port,
        SerialNumber = serialNumber,
        HttpLdRootUri = string.Format( "{0}://localhost:{1}", port == 443 ? "https" : "http", port ),
        ConnectionType = MeterModel.ConnectionTypes.Direct
      };
    }

    public void SyncDatabases( bool suppressEmptyReport = false ) {
      // The as cast yields null for tabs that are not meters, and these fall through to the
      // failure message together with meters that are not 831C.
      MeterViewModel model = MeterCollection[SelectedIndex] as MeterViewModel;

      if ( model != null && model.Is831C ) {
        // This side is the PC database served by the setup-manager daemon.
        MeterModel g4DbMeter = CreateLocalHostMeterModel( App.SetupManagerPort );

        SyncBetween( g4DbMeter, model.meterModel, false, suppressEmptyReport )
          .Then( ( SyncMetrics metrics ) => {
            if ( metrics.Status ) {
              // The cal-due report is considered only when the PC side gained or updated records
              // and the NotifyOfCalDue option is set.
              if ( metrics.UpdatedOnPC > 0 || metrics.AddedOnPC > 0 ) {
                if ( RegistryAccess.Get<bool>( "Options", "NotifyOfCalDue", false ) ) {
                  GenerateAndDisplayCalDueReport( );
                }
              }
            }
          } );
      } else {
        MsgBox.Show( Resources.GIDS_SyncAudCalDataFailedMsg,
                                 Resources.GIDS_SyncAudCalDataFailed, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways );
      }
    }

    /// <summary>
    /// Sync the database with the main AudCal database
    /// </summary>
    /// <param name="fileName"></param>
    public void SyncWithBackup( string fileName ) {
      // The comparison ignores case, so syncing the main database with itself is skipped.
      if ( fileName.ToLower( ) != RegistryAccess.Get<string>( "Options", "AudCalDataPath", "" ).ToLower( ) ) {
        // backup database
        if ( !File.Exists( fileName ) ) {
          // A backup that does not exist yet is created by copying the main database file, with no
          // daemon and no sync.
          File.Copy( RegistryAccess.Get<string>( "Options", "AudCalDataPath", "" ), fileName );
        } else {
          // An existing backup gets its own daemon on a free port, with -db pointing at that file.
          int port = App.GetNextAvailablePort( );

          using ( System.Diagnostics.Process dbProc = CommandLineApp.LaunchLDDaemon( string.Format( "-p {0} -c DIRECT;0;500 -db \"{1}\"", port, fileName ) ) ) {
            JObject json;

            // The hash of the file name is used as the SerialNumber that SyncBetween passes to
            // NotifyColleagues.
            MeterModel backupMeterModel = CreateLocalHostMeterModel( port, fileName.GetHashCode( ).ToString( ) );
            MeterModel g4DbMeter = CreateLocalHostMeterModel( App.SetupManagerPort );

            // After the sync, the backup daemon is asked to close down. If that request does not
            // return Success, Close is called on the process object.
            SyncBetween( g4DbMeter, backupMeterModel, true ).Then( ( ) => {
              if ( !backupMeterModel.GetJSON( "/sdk?func=closeDown&Speed=1", "Success", out json ) ) {
                dbProc.Close( );
              }
            } );
          }
        }
      }
    }

    /// <summary>
    /// Shows the gears on the calling thread, then runs the sync in a task that is started before
    /// it is returned. The third argument to Sync is true for meter syncs and false for backups.
    /// </summary>
    private Task<SyncMetrics> SyncBetween( IMeter g4DB, IMeter other, bool backup, bool suppressEmptyReport = false ) {
      MainWindow.ShowProcGears( Resources.GIDS_SYNCING_AUD_CAL_DB );

      Task<SyncMetrics> t = new Task<SyncMetrics>( ( ) => {
        SyncMetrics metrics = DataBaseSync.Sync( g4DB, other, !backup );
        if ( metrics.Status ) {
          // Example: all four counts are 0 and suppressEmptyReport is true, so there is no report
          // and no notification.
          if ( metrics.AddedOnMeter > 0 || metrics.UpdatedOnMeter > 0 || metrics.AddedOnPC > 0 || metrics.UpdatedOnPC > 0 || !suppressEmptyReport ) {
            if ( backup ) {
              // The "\n" argument lets the resource string place line breaks at its first format
              // slot.
              MsgBox.Show( string.Format(
                Resources.GIDS_SyncAudCalDataWithBackupReport,
                "\n", metrics.AddedOnPC, metrics.UpdatedOnPC, metrics.AddedOnMeter, metrics.UpdatedOnMeter ),
                Resources.GIDS_SyncAudCalDataComplete, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways );
            } else {
              MsgBox.Show( string.Format(
                Resources.GIDS_SyncAudCalDataReport2,
                "\n", other.SerialNumber, metrics.AddedOnPC, metrics.UpdatedOnPC, metrics.AddedOnMeter, metrics.UpdatedOnMeter ),
                Resources.GIDS_SyncAudCalDataComplete, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways );
            }
            App.Messenger.NotifyColleagues( "AudCal data sync complete", other.SerialNumber );
          }
        }
        // The gears are hidden for both a successful and an unsuccessful status.
        MainWindow.HideProcGears( );
        return metrics;
      } );
      t.Start( );
      return t;
    }

    public void GenerateAndDisplayCalDueReport( ) {
      // The dialog is shown on the UI thread, also when called from a sync continuation.
      Application.Current.Dispatcher.Invoke( ( ) => {
        // The report is built from the PC database behind the setup-manager daemon.
        CalDueReport cdReport = DataBaseSync.GenerateCalDueReport( CreateLocalHostMeterModel( App.SetupManagerPort ) );
        // A report with customers opens as a modal dialog owned by the main window; an empty one
        // gives a plain message instead.
        if(cdReport.Customers.Count > 0) {
            AudCalDueNotificationDlg dlg = new AudCalDueNotificationDlg() {
                DataContext = cdReport,
                Owner = Application.Current.MainWindow
            };
            dlg.ShowDialog();
        } else {
            MsgBox.Show(Resources.GIDS_No_Audiometers_Due, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
        }
      } );
    }
  }

  /// <summary>
  /// Event arguments that carry a MessageBoxResult, which a handler can replace through the Result
  /// setter.
  /// </summary>
  public class CalArgs : EventArgs {
    private MessageBoxResult result;
    public CalArgs( MessageBoxResult calResult ) {
      result = calResult;
    }
    public MessageBoxResult Result {
      get { return result; }
      set { result = value; }
    }
  }
}
