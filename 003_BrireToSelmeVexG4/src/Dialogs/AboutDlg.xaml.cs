/*
 * Shows an about window with the executing assembly's version, a build stamp derived from the
 * entry assembly's version numbers, a localized title and the license state read from the main
 * window view model. The OK button closes it.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for AboutDlg.xaml
    /// </summary>
    public partial class AboutDlg : Window
    {
        public AboutDlg()
        {
            InitializeComponent();

            tbVersioning.Text = $"Assembly: {Assembly.GetExecutingAssembly().GetName().Version}";

            Version v = Assembly.GetEntryAssembly().GetName().Version;
            // The build stamp counts days from 1 January 2000 using Build and two-second steps
            // using Revision. For example, Build 100 and Revision 3600 give 100 days plus 7200
            // seconds, which is 2 hours, after that base.
            DateTime date = new DateTime(2000, 1, 1).Add(new TimeSpan(TimeSpan.TicksPerDay * v.Build +
                                                                      TimeSpan.TicksPerSecond * 2 * v.Revision));
            // The format is month.day.hourminute and leaves out the year.
            tbDate.Text = date.ToString("MM.dd.HHmm");

            this.Title = LDCommon.Properties.Resources.GIDS_ABOUT_G4;


            // Any license value not matched below leaves the text empty after the colon.
            string tLicenseType = string.Empty;
            switch (MainWindowViewModel.HvmLicenseValid)
            {
                case Core.LicenseType.None:
                    tLicenseType = "No Licensed Features";
                    break;
                case Core.LicenseType.Eval:
                    tLicenseType = "Evaluation License";
                    break;
                case Core.LicenseType.HVM:
                    tLicenseType = "HVM License";
                    break;
            }

            G4LicenseText.Text = string.Format("Installed G4 Licenses: {0}", tLicenseType);

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
