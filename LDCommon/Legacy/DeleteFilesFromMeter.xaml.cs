using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Lets the user pick, meter by meter, files to delete from the open meters. MeterFiles holds
    /// the files each meter (by serial number) offers; after OK, FilesToDelete holds the ones
    /// ticked, by serial number, and only meters with at least one file ticked.
    /// </summary>
    public partial class DeleteFilesFromMeter : Window
    {
        /// <summary>
        /// A file on a meter, by its name there.
        /// </summary>
        public class MeterFile
        {
            public MeterFile(string filename)
            {
                Filename = filename;
            }

            public string Filename { get; private set; }

            public bool IsSelected { get; set; }
        }

        private List<string> _serialNumbers = new List<string>();
        private string _selectedSerialNumber;
        private Dictionary<string, List<MeterFile>> _meterFiles = new Dictionary<string, List<MeterFile>>();

        public DeleteFilesFromMeter()
        {
            InitializeComponent();
            FilesToDelete = new Dictionary<string, List<MeterFile>>();
            UpdateOkButton();
        }

        /// <summary>
        /// The meters to choose from.
        /// </summary>
        public List<string> SerialNumbers
        {
            get { return _serialNumbers; }
            set
            {
                _serialNumbers = value ?? new List<string>();
                MeterComboBox.ItemsSource = _serialNumbers;
                MeterComboBox.SelectedItem = _selectedSerialNumber;
            }
        }

        /// <summary>
        /// The meter shown first.
        /// </summary>
        public string SelectedSerialNumber
        {
            get { return _selectedSerialNumber; }
            set
            {
                _selectedSerialNumber = value;
                MeterComboBox.SelectedItem = value;
            }
        }

        /// <summary>
        /// The files each meter offers, by serial number.
        /// </summary>
        public Dictionary<string, List<MeterFile>> MeterFiles
        {
            get { return _meterFiles; }
            set
            {
                _meterFiles = value ?? new Dictionary<string, List<MeterFile>>();
                ShowFiles();
                UpdateOkButton();
            }
        }

        /// <summary>
        /// The files ticked, by serial number; filled when the user confirms.
        /// </summary>
        public Dictionary<string, List<MeterFile>> FilesToDelete { get; private set; }

        private void MeterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedSerialNumber = MeterComboBox.SelectedItem as string;
            ShowFiles();
        }

        private void ShowFiles()
        {
            List<MeterFile> files = null;
            if (_selectedSerialNumber != null)
            {
                _meterFiles.TryGetValue(_selectedSerialNumber, out files);
            }
            FileListBox.ItemsSource = files;
        }

        private void FileCheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateOkButton();
        }

        private void UpdateOkButton()
        {
            OkButton.IsEnabled = _meterFiles.Values.Any(files => files != null && files.Any(file => file.IsSelected));
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            FilesToDelete = _meterFiles
                .Where(pair => pair.Value != null && pair.Value.Any(file => file.IsSelected))
                .ToDictionary(pair => pair.Key, pair => pair.Value.Where(file => file.IsSelected).ToList());
            DialogResult = true;
        }
    }
}
