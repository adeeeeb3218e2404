using System;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Asks for the name of a meter entry made from two entries with different names. The text
    /// starts as the first name; OK needs a name that is not blank.
    /// </summary>
    public partial class EditCombinedMeterName : Window
    {
        public EditCombinedMeterName(string firstName, string secondName)
        {
            InitializeComponent();
            FirstMeterName.Text = firstName;
            SecondMeterName.Text = secondName;
            CombinedMeterName.Text = firstName ?? String.Empty;
            CombinedMeterName.SelectAll();
            CombinedMeterName.Focus();
        }

        private void CombinedMeterName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (OkButton != null)
            {
                OkButton.IsEnabled = !String.IsNullOrWhiteSpace(CombinedMeterName.Text);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            CombinedMeterName.Text = CombinedMeterName.Text.Trim();
            DialogResult = true;
        }
    }
}
