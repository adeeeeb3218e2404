/*
 * Backs a dialog where the user picks a legacy AUDit .mdb file and can choose an AudCal folder
 * instead of the default. It then starts the import in the background. Each change to a path or to
 * UseDefault recalculates CanImport, and the Import command reads CanImport to decide whether it
 * may run. Import closes the dialog first, then runs a command-line import of the database file on
 * a worker thread. The result is reported in a message box marshalled to the UI thread. Only
 * AuditFilePath is handed to the import; the folder path only affects whether Import is allowed.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Microsoft.Win32;
using BrireTo.SelmeVex.LDCommon.Properties;

using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.ViewModels {
  /// <summary>
  /// Import AUDit database dialog viewmodel
  /// </summary>
  public class ImportAuditDbDlgViewModel : ObservableObject {
    #region Internal Variables ==========================================================
    /// <summary>
    /// Backing field for CanImport; UpdateCanImport writes it through the CanImport setter so the
    /// view is notified.
    /// </summary>
    private bool _canImport;
    /// <summary>
    /// Command fields are created lazily by their properties, and the same instance is returned
    /// afterwards.
    /// </summary>
    DelegateCommand _auditBrowseCommand;
    DelegateCommand _audCalBrowseCommand;
    DelegateCommand _cancelCommand;
    DelegateCommand _importCommand;
    private string _defaultAudCalFolder = string.Empty;
    #endregion ==========================================================================

    #region Public Properties ===========================================================
    /// <summary>
    /// File Path to AUDit database
    /// </summary>
    public string AuditFilePath {
      get {
        return _auditFilePath;
      }
      set {
        // CanImport is recalculated only when Set reports that the stored value changed.
        if ( Set( ref _auditFilePath, value, "AuditFilePath" ) ) {
          UpdateCanImport( );
        }
      }
    }
    private string _auditFilePath = string.Empty;

    /// <summary>
    /// File Path to AudCal data file folder
    /// </summary>
    public string AudCalFolderPath {
      get {
        return _audcalFolderPath;
      }
      set {
        if ( Set( ref _audcalFolderPath, value, "AudCalFolderPath" ) ) {
          UpdateCanImport( );
        }
      }
    }
    private string _audcalFolderPath = string.Empty;

    /// <summary>
    /// Use Default Check Box
    /// </summary>
    public bool UseDefault {
      get {
        return _useDefault;
      }
      set {
        Set( ref _useDefault, value, "UseDefault" );
        // Checking UseDefault clears the folder path so it plays no part in CanImport; unchecking
        // fills it from _defaultAudCalFolder. This setter recalculates even when the value is
        // unchanged.
        AudCalFolderPath = value ? string.Empty : _defaultAudCalFolder;
        UpdateCanImport( );
      }
    }
    private bool _useDefault = true;

    /// <summary>
    /// Allow Import
    /// </summary>
    public bool CanImport {
      get {
        return _canImport;
      }
      set {
        Set( ref _canImport, value, "CanImport" );
      }
    }

    /// <summary>
    /// Whitespace-only paths count as empty. Example: UseDefault true with AuditFilePath "C:\a.mdb"
    /// gives true; UseDefault false with the same file but an empty folder gives false.
    /// </summary>
    private void UpdateCanImport( ) {
      CanImport = UseDefault
        ? !string.IsNullOrWhiteSpace( _auditFilePath )
        : !string.IsNullOrWhiteSpace( _auditFilePath ) && !string.IsNullOrWhiteSpace( _audcalFolderPath );
    }
    #endregion ==========================================================================



    #region Public Properties ===========================================================
    /// <summary>
    /// Method to close the window from the viewmodel through the MVVM pattern
    /// </summary>
    public Action CloseAction {
      get; set;
    }
    #endregion ==========================================================================


    #region Delegate Properties =========================================================
    /// <summary>
    /// Command for AUDit Browse Button
    /// </summary>
    public DelegateCommand AUDitBrowseCommand {
      get { return _auditBrowseCommand ?? ( _auditBrowseCommand = new DelegateCommand( OnAUDitBrowse ) ); }
    }

    private void OnAUDitBrowse( ) {
      OpenFileDialog openFileDialog1 = new OpenFileDialog {
        FileName = "AUDit.mdb",
        DefaultExt = ".mdb",
        Filter = "Legacy AUDit Database File (.mdb)|*.mdb"
      };
      bool? result = openFileDialog1.ShowDialog();

      // ShowDialog returns true only when the user confirms, so a cancelled dialog leaves
      // AuditFilePath untouched.
      if ( result.Value ) {
        AuditFilePath = openFileDialog1.FileName;
      }
    }

    /// <summary>
    /// Command for AudCal Folder Browse Button
    /// </summary>
    public DelegateCommand AudCalBrowseCommand {
      get { return _audCalBrowseCommand ?? ( _audCalBrowseCommand = new DelegateCommand( OnAudCalBrowse ) ); }
    }

    private void OnAudCalBrowse( ) {
      OpenFileDialog openFileDialog1 = new OpenFileDialog {
        // Validate names is false
        // CheckFileExists is set to false to enable the selection of directories instead
        FileName = "AudCal data file folder",
        ValidateNames = false,
        CheckFileExists = false
      };
      bool? result = openFileDialog1.ShowDialog();

      if ( result.Value ) {
        // The dialog's FileName is stored exactly as returned, and no folder part is extracted
        // from it.
        AudCalFolderPath = openFileDialog1.FileName;
      }
    }

    /// <summary>
    /// Command to cancel the dialog
    /// </summary>
    public DelegateCommand CancelCommand { get { return _cancelCommand ?? ( _cancelCommand = new DelegateCommand( OnCancel, ( ) => { return true; } ) ); } }

    private void OnCancel( ) {
      // The null-conditional call does nothing if the view never assigned CloseAction.
      CloseAction?.Invoke( );
    }

    /// <summary>
    /// Command to Import the database
    /// </summary>
    public DelegateCommand ImportCommand { get { return _importCommand ?? ( _importCommand = new DelegateCommand( OnImport, CanImportExecute ) ); } }

    private bool CanImportExecute( ) {
      return CanImport;
    }

    private void OnImport( ) {
      // The dialog closes before the import starts, so the outcome can only reach the user through
      // the message box shown later.
      CloseAction?.Invoke( );

      try {
        // The import runs on the thread pool and returns an int. The continuation treats 0 as
        // success and any other value as failure.
        Task.Run( ( ) => CommandLineApp.LaunchImportAuditDB( AuditFilePath ) ).ContinueWith( ( Task<int> t ) => {
          string msg = "AUDit database import complete.";

          if ( t.Result != 0 ) {
            msg = "There was a problem importing the AUDit database.";
          } else {
            // Other listeners are notified only on success, and the message is the key they match.
            App.Messenger.NotifyColleagues( "AUDit database import complete", "" );
          }

          // The continuation runs off the UI thread, so the message box has to be shown through
          // the application dispatcher.
          Application.Current.Dispatcher.Invoke( ( ) => {
            MsgBox.Show( msg, Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways );
          } );
        } );
      } catch ( AggregateException ex ) {
        throw new Exception( "Caught an AggregateException", ex );
      }
    }
    #endregion ==========================================================================
  }
}
