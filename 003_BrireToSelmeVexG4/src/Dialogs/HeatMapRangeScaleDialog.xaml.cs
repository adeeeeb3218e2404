/*
 * Collects a heat-map scale range in two text boxes. Each box is checked on every key release, and
 * its last text that parsed as a double is put back whenever new text does not parse. OK parses
 * both boxes again. Only if both succeed does it copy them into MaxScaleValue and MinScaleValue
 * and close with DialogResult true, so callers read those properties after ShowDialog returns
 * true.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace BrireTo.SelmeVex.G4.Dialogs
{
	public partial class HeatMapRangeScaleDialog : Window
	{
		/// <summary>
		/// Holds the last text in the box that parsed. It stays null until a valid value is typed,
		/// so a bad first entry has no earlier text to restore.
		/// </summary>
		string lastMaxVal;
		string lastMinVal;

		public HeatMapRangeScaleDialog()
		{
			this.InitializeComponent();
		}
				
		public double MaxScaleValue { set; get; }
		public double MinScaleValue { set; get; }

		private void OkayButton_Click(object sender, RoutedEventArgs e)
		{
			// Empty boxes get past the key handlers, so both are parsed again here. The || stops
			// at the first failure, and the dialog stays open after the warning.
			if (!double.TryParse(ScaleMaxValue.Text, out double maxValue) || !double.TryParse(ScaleMinValue.Text, out double minValue))
			{
				MsgBox.Show(LDCommon.Properties.Resources.GIDS_INVALID_NUMBER, LDCommon.Properties.Resources.GIDS_WARNING,
					MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None,
					MsgBox.DontShowList.ShowAlways);
				return;
			}

			MaxScaleValue = maxValue;

			MinScaleValue = minValue;

			this.DialogResult = true;
			this.Close();
		}
		
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void ScaleMaxValue_KeyUp(object sender, KeyEventArgs e)
		{
			// Empty text is allowed so the user can clear the box. For example, typing 1.5x shows
			// the warning and puts 1.5 back.
			if (!String.IsNullOrEmpty(ScaleMaxValue.Text))
			{
				if (double.TryParse(ScaleMaxValue.Text, out double valueMax))
				{
					lastMaxVal = ScaleMaxValue.Text;
				}
				else
				{
					MsgBox.Show(LDCommon.Properties.Resources.GIDS_INVALID_NUMBER, LDCommon.Properties.Resources.GIDS_WARNING,
						MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None,
						MsgBox.DontShowList.ShowAlways);
					ScaleMaxValue.Text = lastMaxVal;
				}
			}
		}

		private void ScaleMinValue_KeyUp(object sender, KeyEventArgs e)
		{
			if (!String.IsNullOrEmpty(ScaleMinValue.Text))
			{
				if (double.TryParse(ScaleMinValue.Text, out double valueMin))
				{
					lastMinVal = ScaleMinValue.Text;
				}
				else
				{
					MsgBox.Show(LDCommon.Properties.Resources.GIDS_INVALID_NUMBER, LDCommon.Properties.Resources.GIDS_WARNING,
						MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None,
						MsgBox.DontShowList.ShowAlways);
					ScaleMinValue.Text = lastMinVal;
				}
			}
		}
	}
}
