using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Shows how many bytes of the current transfer are done. Value is shared: setting it updates
    /// every status bar that is loaded, on its own thread.
    /// </summary>
    public partial class TransferCompleteStatusBar : UserControl
    {
        private static uint _value;

        public static event EventHandler ValueChanged;

        public TransferCompleteStatusBar()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                ValueChanged += OnValueChanged;
                ShowValue();
            };
            Unloaded += (s, e) => ValueChanged -= OnValueChanged;
        }

        public static uint Value
        {
            get { return _value; }
            set
            {
                _value = value;
                ValueChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                ShowValue();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(ShowValue));
            }
        }

        private void ShowValue()
        {
            ValueText.Text = String.Format(CultureInfo.CurrentCulture, "{0:N0} bytes transferred", _value);
        }
    }
}
