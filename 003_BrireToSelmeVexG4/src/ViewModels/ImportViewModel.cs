using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDTranslateManager;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BrireTo.SelmeVex.G4.ViewModels {
  /// <summary>
  /// This is an offline tab that starts a private local daemon on a given port and converts one
  /// instrument data file into an ldbin file.
  /// </summary>
  internal class ImportViewModel : BaseViewModel {
    public ImportViewModel(string header)
      : base(header, ConnectionTypes.Offline, "", 0) {
      IpAddress = "localhost";
      TabColor = (System.Windows.Media.Color?)System.Windows.Application.Current.Resources["TabColorFile"];
      TabType = TabType.Import;
    }

    private double value = 0;
    public double Value {
      get {
        return value;
      }
    }

    bool isDisposed = false;
    string fileName = "";

    /// <summary>
    /// The callback always runs on the UI thread. It gets false when the download throws, and an
    /// empty file name on failure.
    /// </summary>
    public Task ImportFile(string folderPath, int port, Func<bool, string, bool> callback) {
      return Task.Run(() => DownloadFile(folderPath, port)).Catch(() => false).ContinueWith((previous) => {
        System.Windows.Application.Current.Dispatcher.Invoke(() => {
          callback(previous.Result, fileName);
        });
      });
    }

    /// <summary>
    /// The folder name selects the instrument mode from its last character: 'r' means reverb, 'f'
    /// means flutter, and anything else means the standard mode. The same name is matched against
    /// the daemon's file list.
    /// </summary>
    private bool DownloadFile(string folderPath, int port) {
      bool result = true;
      DirectoryInfo fileDir = new DirectoryInfo(folderPath);

      uint fileSize = 0;
      int index = 0;
      InstrumentMode mode = InstrumentMode.SPECTRAN_V3;

      // create a temporary live instance of the device in standalone (s) mode
      // although this is actually offline mode, it uses all online mode functions
      // to successfully download files.
      switch (fileDir.Name.Last()) {
        case 'r': mode = InstrumentMode.SPECTRAN_REVERB_V3; break;
        case 'f': mode = InstrumentMode.SPECTRAN_FLUTTER_V3; break;
        case 's': mode = InstrumentMode.SPECTRAN_V3; break;
        default: mode = InstrumentMode.SPECTRAN_V3; break;
      }

      // Dispose closes the daemon on this port and gives the port back to the pool.
      Port = port;
      MeterModel model = new MeterModel();
      string args = string.Format("-p {0} -r Resources -c DIRECT;0;800", port);
      mHLDProcess = CommandLineApp.LaunchLDDaemon(args);
      model.HttpLdRootUri = string.Format("{0}://{1}:{2}", port == 443 ? "https" : "http", IpAddress, port);
      model.IpAddress = IpAddress;
      model.DownloadPort = port;

      // stage 1: do that into the ldbin file path
      // this is where the HTTPListenerThread will download the file to.
      fileName = Path.GetFileNameWithoutExtension(folderPath);
      // Dots are replaced so that the embedded name cannot be read as an extension in the
      // generated ldbin file name.
      fileName = fileName.Replace(".", "_");
      FileInfo outFileInfo = new FileInfo(model.GenerateDownloadFileName(mode, "", "File", fileName, "", "", "ldbin"));
      fileName = outFileInfo.FullName;

      // stage 2: tell instance about new file location
      string escapedRootPath = HttpUtility.UrlEncode(fileDir.Root.FullName);
      // This is the parent path relative to the drive root. For a folder directly under the root
      // it is empty, so "." is sent instead.
      string escapedDirName = HttpUtility.UrlEncode(fileDir.Parent.FullName.Substring(fileDir.Root.FullName.Length));
      if (string.IsNullOrEmpty(escapedDirName)) escapedDirName = HttpUtility.UrlEncode(".");

      try {
      result = model.PostCommandToHLD(IpAddress, port, string.Format("/sdk?func=setfilepath&root=" + escapedRootPath + "&dirname=" + escapedDirName), "Success", out JObject json);

      // stage 3: get data pertaining to the file
      if (result) {
        // start building the file table and check if its ready.
        JObject buildfiletabledata = null;
        bool ready = false;

        // The two helpers return true on failure, so their results are inverted here. Both must
        // report success before the file list is requested.
        result = !MeterViewModel.StartBuildingFileList(model, out buildfiletabledata) && !MeterViewModel.CheckIfFileListReady(model, ref ready, false);

        // get the file table
        if (result) {
          result = model.PostCommandToHLD(IpAddress, port, "/sdk?func=getDataFileList", "DataFiles", out json);
        }
      }

      if (result) {
        foreach (JToken file in json["DataFiles"]) {
          if ((string)file["name"] == fileDir.Name) {
            fileSize = (uint)file["size"];
            index = (short)file["index"];
            break;
          }
        }

        // A zero size means no entry with this name was found, or the file is empty, and both
        // cases count as failure.
        if (fileSize == 0) result = false;
      }

      // stage 4: create the file
      if (result && !outFileInfo.Directory.Exists) {
        outFileInfo.Directory.Create();
      }
      if (result) {
        // streams will auto-clean-up on fail
        using (var stream = new BinaryWriter(outFileInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read))) {
          // The ldbin header is five 32-bit ints (magic, magic, version, count, size), 20 bytes in
          // all, followed directly by the raw download.
          stream.Write(TranslateManager.LdbinMagic1); // magic 'LD\0\0'
          stream.Write(TranslateManager.LdbinMagic2); // magic 'BIN\0'
          stream.Write(TranslateManager.LdbinVersion); // version
          stream.Write(0x00000001); // count
          stream.Write((int)fileSize);   // file size
          model.StreamDownload(index, fileSize, stream.BaseStream, (MeterModel.DownloadState state, int downloaded, LDError error) => {
            // Progress is a fraction from 0 to 1 during streaming. Returning false from the
            // callback stops the stream on the first error.
            value = (double)downloaded / (double)fileSize;
            OnPropertyChanged("Value");
            result = (error == LDError.LDERR_NoError);
            return result;
          }).Wait();
        }
      }
      if (!result) {
        // delete errored file or it will be saved as the wrong instrument type
        try {
          // A partial file is removed so it is not later read as data of the wrong instrument
          // type. A failure to delete is ignored.
          outFileInfo.Delete();
        } catch { }

        fileName = "";
      } else {
        // Completion is reported as 100, not 1, unlike the fraction used during streaming.
        value = 100;
        OnPropertyChanged("Value");
        Thread.Sleep(0);
      }
      
      } finally {
      // close down
      TaskUtility.Catch(model.CallSdk("closeDown", new LDArgs { { "speed", 1 } }, true));
      // Dispose also asks the daemon to close down and releases the port, so it must run after the
      // last SDK call.
      Dispose();
      }
     
      return result;
    }
    protected override void Dispose(bool disposing) {
      if (!isDisposed) {
        if (disposing) {
          try {
            if (mHLDProcess != null) {
              var request = WebRequest.Create(BaseUrl + "/sdk?func=closeDown");
              request.Method = "GET";
              request.Timeout = 5000;
              using (request.GetResponse()) { }
            }
          } catch (Exception) {
          } finally {
            // The port is returned to the pool even when the closeDown request fails.
            App.MarkPortAsAvailable(Port);
          }
        }
        isDisposed = true;
      }
      base.Dispose(disposing);
    }
  }

}
