using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Asks for a new name for a file. The name is typed without its extension, which is kept:
    /// "SysProp.sp" is edited as "SysProp" and returned as "&lt;new name&gt;.sp".
    /// </summary>
    public partial class NewNameDlg : Window
    {
        private readonly string _extension;

        private NewNameDlg(string currentName, int maxLength)
        {
            InitializeComponent();
            _extension = Path.GetExtension(currentName ?? String.Empty);
            PromptText.Text = String.Format(CultureInfo.CurrentCulture, "New name for {0} (at most {1} characters):", currentName, maxLength);
            NameTextBox.MaxLength = Math.Max(0, maxLength);
            NameTextBox.Text = Path.GetFileNameWithoutExtension(currentName ?? String.Empty);
            NameTextBox.SelectAll();
            NameTextBox.Focus();
        }

        /// <summary>
        /// Shows the dialog over owner. True when the user gave a name with OK; newName is then
        /// the name with the current name's extension, otherwise it is left as it was.
        /// </summary>
        public static bool ShowDialog(string currentName, Window owner, int maxLength, ref string newName)
        {
            var dialog = new NewNameDlg(currentName, maxLength);
            if (owner != null && owner.IsLoaded)
            {
                dialog.Owner = owner;
            }

            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            newName = dialog.NameTextBox.Text.Trim() + dialog._extension;
            return true;
        }

        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (OkButton != null)
            {
                string name = NameTextBox.Text.Trim();
                OkButton.IsEnabled = name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
