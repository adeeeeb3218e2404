/*
 * Asks for a new name. The text box accepts only typed letters, digits and underscores, and OK
 * stays enabled only while the box is not empty. On OK the text is copied to FileName and the
 * window is hidden rather than closed.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class RenameDlg : Window
    {
        public string FileName { get; set; }

        public RenameDlg(string description, string filename="")
        {
            InitializeComponent();
            lbDescription.Text = description;
            tbFileName.Focus();
            FileName = filename;
            tbFileName.Text = filename;
        }

        private void ValidBtnOk()
        {
            if (BtnOk is null)
                return;

            if (tbFileName.Text.Length > 0)
                BtnOk.IsEnabled = true;
            else
                BtnOk.IsEnabled = false;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidBtnOk();
        }

        /// <summary>
        /// Accepts 1 to 10 characters, all ASCII letters, digits or underscores; null, empty or
        /// longer text is refused. It is applied to each piece of typed input, not to the whole
        /// name.
        /// </summary>
        public static bool TextAllowed(string text)
        {
            bool rtn = false;
            if (text is null || text.Length > 10)
                return rtn;

            var rgx = new Regex("^[a-zA-Z0-9_]+$");
            rtn = rgx.IsMatch(text);

            return rtn;
        }
       

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            FileName = tbFileName.Text;
            Owner?.Activate();
            Hide();
        }

        private void tbFileName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !TextAllowed(e.Text);
        }
    }
}
