using System;
using System.Globalization;
using System.Windows;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Asks for the general information stored with downloaded files: user, location, job and
    /// note, and an optional limit line in the units of the file's data.
    /// </summary>
    public partial class DownloadInfoDialog : Window
    {
        /// <summary>
        /// units labels the limit-line value; hideLimitLine leaves the limit line out.
        /// </summary>
        public DownloadInfoDialog(string units, bool hideLimitLine)
        {
            InitializeComponent();
            UnitsText.Text = units;
            if (hideLimitLine)
            {
                DisplayLimitLineCheckBox.Visibility = Visibility.Collapsed;
                LimitLineTextBox.Visibility = Visibility.Collapsed;
                UnitsText.Visibility = Visibility.Collapsed;
            }
            UserTextBox.Focus();
        }

        public string UserString { get; private set; } = String.Empty;

        public string LocationString { get; private set; } = String.Empty;

        public string JobString { get; private set; } = String.Empty;

        public string NoteString { get; private set; } = String.Empty;

        public bool DisplayLimitLine { get; private set; }

        public double LimitLineValue { get; private set; }

        private void DisplayLimitLineCheckBox_Click(object sender, RoutedEventArgs e)
        {
            LimitLineTextBox.IsEnabled = DisplayLimitLineCheckBox.IsChecked == true;
            UpdateOkButton();
        }

        private void LimitLineTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateOkButton();
        }

        /// <summary>
        /// With the limit line on, OK waits for a number.
        /// </summary>
        private void UpdateOkButton()
        {
            if (OkButton != null)
            {
                OkButton.IsEnabled = DisplayLimitLineCheckBox.IsChecked != true || TryReadLimitLine(out _);
            }
        }

        private bool TryReadLimitLine(out double value)
        {
            return Double.TryParse(LimitLineTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            UserString = UserTextBox.Text;
            LocationString = LocationTextBox.Text;
            JobString = JobTextBox.Text;
            NoteString = NoteTextBox.Text;
            DisplayLimitLine = DisplayLimitLineCheckBox.IsChecked == true && TryReadLimitLine(out _);
            LimitLineValue = 0;
            if (DisplayLimitLine && TryReadLimitLine(out double value))
            {
                LimitLineValue = value;
            }
            DialogResult = true;
        }
    }
}
