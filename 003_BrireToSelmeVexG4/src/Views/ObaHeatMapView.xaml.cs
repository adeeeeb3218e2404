/*
 * Hosts two stacked heat-map panes, RMS and peak, each with a colour-scale strip, separated by a
 * grid splitter. The constructor paints both scale strips with one shared bitmap brush and sets a
 * minimum pane height. The two min/max click handlers share the singlePaneEnlarged flag: a click
 * from the split layout collapses the other pane, and the next click on either button restores the
 * split. Right-clicking a scale strip opens a range dialog whose accepted values are written to
 * the view model's z-axis strings, and that series is then redrawn.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Legacy;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for ObaHeatMapView.xaml
    /// </summary>
    public partial class ObaHeatMapView : UserControl
    {
        #region Constants

        private const int MIN_HEIGHT = 60;

        #endregion Constants

        #region Fields

        private ObaHeatMapViewModel viewModel;

        /// <summary>
        /// True while one pane fills the grid. Both toggle handlers read and flip this one flag, so
        /// a click on either button restores the split view.
        /// </summary>
        private bool singlePaneEnlarged = false;

        #endregion Fields

        #region Constructors

        public ObaHeatMapView(ObaHeatMapViewModel _viewModel)
        {
            InitializeComponent();

            this.DataContext = _viewModel;
            viewModel = _viewModel;
            // Everything after the brush load shares this try block. If the bitmap fails to load,
            // the exception is logged and the MinHeight limits below are never set.
            try
            {
                ImageBrush myBrush = new ImageBrush();
                // The path is built by plain concatenation onto the application base directory,
                // then loaded as an absolute URI.
                var scaleImage = AppDomain.CurrentDomain.BaseDirectory + @"Images\Spectrogram_ColorScale.bmp";
                myBrush.ImageSource = new BitmapImage(new Uri(scaleImage, UriKind.Absolute));

                myBrush.Stretch = Stretch.Fill;
                RmsScalePosition.Background = myBrush;
                PeakScalePosition.Background = myBrush;

                RmsPane.MinHeight = MIN_HEIGHT;
                PeakPane.MinHeight = MIN_HEIGHT;
            }
            catch (Exception exception)
            {
                LogFile.WriteLog($"Exception while loading scale:\r\n{exception.Message}");
            }
        }

        #endregion Constructors

        #region Methods

        private void RmsMinMaxButton_Click(object sender, RoutedEventArgs e)
        {
            if(singlePaneEnlarged)
            {
                PeakSprectrogram.Visibility = Visibility.Visible;
                GridSplitterCell.Visibility = Visibility.Visible;
                // Equal 1* star heights split the available space evenly between the two panes.
                RmsPane.Height = new GridLength(1, GridUnitType.Star);
                PeakPane.Height = new GridLength(1, GridUnitType.Star);
                // Restores the minimum height that was cleared when the other pane was collapsed.
                RmsPane.MinHeight = MIN_HEIGHT;
                PeakPane.MinHeight = MIN_HEIGHT;
                singlePaneEnlarged = false;
            }
            else
            {
                // A 0* height gives the peak row no share of the space. MinHeight must also drop
                // to 0, or the row would still keep 60 pixels.
                PeakPane.Height = new GridLength(0, GridUnitType.Star);
                PeakPane.MinHeight = 0;
                PeakSprectrogram.Visibility = Visibility.Hidden;
                GridSplitterCell.Visibility = Visibility.Hidden;
                singlePaneEnlarged = true;
            }
        }

        private void PeakMinMaxButton_Click(object sender, RoutedEventArgs e)
        {
            if (singlePaneEnlarged)
            {
                RmsSprectrogram.Visibility = Visibility.Visible;
                GridSplitterCell.Visibility = Visibility.Visible;
                PeakPane.Height = new GridLength(1, GridUnitType.Star);
                RmsPane.Height = new GridLength(1, GridUnitType.Star);
                RmsPane.MinHeight = MIN_HEIGHT;
                PeakPane.MinHeight = MIN_HEIGHT;
                singlePaneEnlarged = false;
            }
            else
            {
                // Mirrors the RMS handler: zeroing both the star share and MinHeight lets the peak
                // pane take the whole grid.
                RmsPane.Height = new GridLength(0, GridUnitType.Star);
                RmsPane.MinHeight = 0;
                RmsSprectrogram.Visibility = Visibility.Hidden;
                GridSplitterCell.Visibility = Visibility.Hidden;
                singlePaneEnlarged = true;
            }
        }

        private void GridSplitterCell_DragStarted(object sender, DragStartedEventArgs e)
        {
            // The handler only sets the shared flag here and does not reset it.
            SplitterDragging.InProgress = true;
        }

        private void RmsScalePosition_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            HeatMapRangeScaleDialog scaleDialog = new HeatMapRangeScaleDialog();
            scaleDialog.Owner = Application.Current.MainWindow;
            scaleDialog.Title = "RMS Spectrogram";
            // The dialog opens pre-filled with the current RMS range strings from the view model.
            scaleDialog.ScaleMaxValue.Text = viewModel.ZAxisMaxValRms;
            scaleDialog.ScaleMinValue.Text = viewModel.ZAxisMinValRms;

            var result = scaleDialog.ShowDialog().Value;

            if (result)
            {
                // The accepted numbers are stored with one decimal place, so 12.345 becomes
                // "12.3".
                viewModel.ZAxisMaxValRms = scaleDialog.MaxScaleValue.ToString("F1");
                viewModel.ZAxisMinValRms = scaleDialog.MinScaleValue.ToString("F1");
                // Auto-scale is switched off before the redraw, so the chart uses the range just
                // entered.
                viewModel.autoScaleOption = false;
                viewModel.UpdateMelvaNia(SeriesName.OBA_RMS);
            }
        }

        private void PeakScalePosition_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            HeatMapRangeScaleDialog scaleDialog = new HeatMapRangeScaleDialog();
            scaleDialog.Owner = Application.Current.MainWindow;
            scaleDialog.Title = "Peak Spectrogram";
            scaleDialog.ScaleMaxValue.Text = viewModel.ZAxisMaxValPeak;
            scaleDialog.ScaleMinValue.Text = viewModel.ZAxisMinValPeak;

            var result = scaleDialog.ShowDialog().Value;

            if (result)
            {
                viewModel.ZAxisMaxValPeak = scaleDialog.MaxScaleValue.ToString("F1");
                viewModel.ZAxisMinValPeak = scaleDialog.MinScaleValue.ToString("F1");
                // The peak path mirrors the RMS one but writes the peak range fields and redraws
                // the OBA_PEAK series.
                viewModel.autoScaleOption = false;
                viewModel.UpdateMelvaNia(SeriesName.OBA_PEAK);
            }
        }

        #endregion Methods
    }
}
