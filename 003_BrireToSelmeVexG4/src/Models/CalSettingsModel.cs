/*
 * Holds the calibration settings bound to the UI: the calibrator and microphone lists, the chosen
 * preamp, sensitivities and noise, and flags that enable the calibration buttons. Each scalar
 * setter raises PropertyChanged with the property's name, so bound views refresh on every
 * assignment, even when the value is unchanged. The copy constructor builds a separate object with
 * new list items, so edits to the copy leave the original untouched. CalibratorModel is a plain
 * holder for one calibrator's description, level and frequency.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BrireTo.SelmeVex.G4.Models
{
    /// <summary>
    /// Plain data holder; its values change only through the setters, which raise no notification.
    /// </summary>
    public class CalibratorModel
    {
        private string _description;
        private float _level;
        private float _frequency;

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public float Level
        {
            get { return _level; }
            set { _level = value; }
        } 

        public float Frequency
        {
            get { return _frequency; }
            set { _frequency = value; }
        } 

        public CalibratorModel(string description, float level, float frequency)
        {
            _description = description;
            _level = level;
            _frequency = frequency;
        }
     }


     public class CalSettingsModel : INotifyPropertyChanged
     {
        private string _preampName;
        public string PreampName
        {
            get { return _preampName; }
            set
            {
                _preampName = value;
                // The string passed must match the property name exactly for bindings to pick up
                // the change; every setter below follows the same pattern.
                this.NotifyPropertyChanged("PreampName");
            }
        }

        private int _preampID;
        public int PreampID
        {
            get { return _preampID; }
            set
            {
                _preampID = value;
                this.NotifyPropertyChanged("PreampID");
            }
        }

        private float _systemSensitivity;
        public float SystemSensitivity
        {
            get { return _systemSensitivity; }
            set
            {
                _systemSensitivity = value;
                this.NotifyPropertyChanged("SystemSensitivity");
            }
        }

        private float _nominalSensitivity;
        public float NominalSensitivity
        {
            get { return _nominalSensitivity; }
            set
            {
                _nominalSensitivity = value;
                this.NotifyPropertyChanged("NominalSensitivity");
            }
        }

        private float _selfNoise;
        public float SelfNoise
        {
            get { return _selfNoise; }
            set
            {
                _selfNoise = value;
                this.NotifyPropertyChanged("SelfNoise");
            }
        }

        private string _selectedMicName;
        public string SelectedMicName
        {
            get { return _selectedMicName; }
            set
            {
                _selectedMicName = value;
                this.NotifyPropertyChanged("SelectedMicName");
            }
        }

        private float _calibratorLevel;
        public float CalibratorLevel
        {
            get { return _calibratorLevel; }
            set
            {
                _calibratorLevel = value;
                this.NotifyPropertyChanged("CalibratorLevel");
            }
        }

        private bool _enableEditCalSettingsButton;
        public bool EnableEditCalSettingsButton
        {
            get { return _enableEditCalSettingsButton; }
            set
            {
                _enableEditCalSettingsButton = value;
                this.NotifyPropertyChanged("EnableEditCalSettingsButton");
            }
        }

        private bool _enableCalibrateButton;
        public bool EnableCalibrateButton
        {
            get { return _enableCalibrateButton; }
            set
            {
                _enableCalibrateButton = value;
                this.NotifyPropertyChanged("EnableCalibrateButton");
            }
        }

        private bool _enableCalCheckButton;
        public bool EnableCalCheckButton
        {
            get { return _enableCalCheckButton; }
            set
            {
                _enableCalCheckButton = value;
                this.NotifyPropertyChanged("EnableCalCheckButton");
            }
        }

        private int _selectedCalibrator;
        public int SelectedCalibrator
        {
            get { return _selectedCalibrator; }
            set
            {
                _selectedCalibrator = value;
                this.NotifyPropertyChanged("SelectedCalibrator");
            }
        }

        /// <summary>
        /// Auto-properties with no notification: replacing a collection does not tell bindings,
        /// while adding or removing items raises the collection's own change events.
        /// </summary>
        public ObservableCollection<CalibratorModel> CalibratorList { get; set; }

        public ObservableCollection<MicrophoneModel> MicrophonesList { get; set; }

        /// <summary>
        /// Sets the lists to empty collections and the preamp fields to empty and zero; every other
        /// field keeps its type default, so SelectedMicName starts as null.
        /// </summary>
        public CalSettingsModel()
        {
            CalibratorList = new ObservableCollection<CalibratorModel>();
            MicrophonesList = new ObservableCollection<MicrophoneModel>();
            _preampName = "";
            _preampID = 0;
            _systemSensitivity = 0f;
        }

        /// <summary>
        /// Copies both lists item by item into new CalibratorModel and MicrophoneModel instances,
        /// then copies the scalar settings. The three Enable flags and SelectedCalibrator are not
        /// copied, so they start as false and 0.
        /// </summary>
        public CalSettingsModel(CalSettingsModel original)
        {
            CalibratorModel tCalModel = null;
            CalibratorList = new ObservableCollection<CalibratorModel>();
            // original and both of its lists must be non-null; the copy reads each list through
            // Count and the indexer.
            for (int i = 0; i < original.CalibratorList.Count; ++i)
            {
                tCalModel = new CalibratorModel(original.CalibratorList[i].Description,
                    original.CalibratorList[i].Level, original.CalibratorList[i].Frequency);
                CalibratorList.Add(tCalModel);
            }

            MicrophoneModel tMicModel = null;
            MicrophonesList = new ObservableCollection<MicrophoneModel>();
            for (int i = 0; i < original.MicrophonesList.Count; ++i)
            {
                tMicModel = new MicrophoneModel(original.MicrophonesList[i].Name,
                    original.MicrophonesList[i].NomSensitivity, original.MicrophonesList[i].SelfNoise);
                MicrophonesList.Add(tMicModel);
            }

            // These assignments go through the setters and raise PropertyChanged, but a new object
            // has no subscribers yet, so no handler runs.
            PreampName = original.PreampName;
            PreampID = original.PreampID;
            SystemSensitivity = original.SystemSensitivity;
            NominalSensitivity = original.NominalSensitivity;
            SelfNoise = original.SelfNoise;
            SelectedMicName = original.SelectedMicName;
            CalibratorLevel = original.CalibratorLevel;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
