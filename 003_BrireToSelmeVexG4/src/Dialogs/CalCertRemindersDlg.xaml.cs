/*
 * Shows the meter's certification interval and reminder settings and sends the chosen values back.
 * The settings come from the view model's callback, which fills two combo boxes with index values
 * and shows the last and next certification dates. Upload sends the selected indexes and sets
 * UpdateMeter. Only the view-model constructor sets _vm, which loading and upload both use.
 */
using BrireTo.SelmeVex.G4.ViewModels;

using System;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for CalCertRemindersDlg.xaml
    /// </summary>
    public partial class CalCertRemindersDlg : Window
    {
        /// <summary>
        /// UpdateMeter, Interval and Reminder are set only by Upload, for the caller to read after
        /// the dialog closes.
        /// </summary>
        public bool UpdateMeter;
        public int Interval;
        public int Reminder;
        public DateTime LastCert;
        
        MeterViewModel _vm;

        public CalCertRemindersDlg()
        {
            InitializeComponent();
        }

        public CalCertRemindersDlg(MeterViewModel VM)
        {
            InitializeComponent();
            _vm = VM;

           this.Title = LDCommon.Properties.Resources.GIDS_CERTIFICATION_REMINDER;
            
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _vm.GetCertSettingsFromMeter(settings =>
            {
                try
                {
                    // Setting values are used directly as combo indexes. An OverflowException
                    // skips any assignments that come after it.
                    cmbxCertInterval.SelectedIndex = Convert.ToInt16(settings.Interval);
                    cmbxCertReminder.SelectedIndex = Convert.ToInt16(settings.Reminder);
                    tbLastCert.Text = settings.LastCert;
                    tbNextCert.Text = settings.NextCert;
                }
                catch (OverflowException) { }
            });
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateMeter = true;

            // The selected index is the value sent to the meter, or -1 if nothing is selected.
            Interval = cmbxCertInterval.SelectedIndex;
            Reminder = cmbxCertReminder.SelectedIndex;
            _vm.SendCalCertInfoToMeter(Interval, Reminder);

            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
