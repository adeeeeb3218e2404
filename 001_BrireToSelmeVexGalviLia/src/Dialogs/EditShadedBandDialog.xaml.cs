/*
 * Dialog for editing one shaded band of the chart: its start and end time, whether it is an
 * adjustment or an exclusion, and an adjustment offset. The constructor limits both date pickers
 * to the span of the data series. Each picker's change handler moves the view model's selected
 * strip line straight away and narrows the other picker so the band stays at least two seconds
 * wide. The delete, OK and cancel buttons only set flags and close the window; DeleteTheBand and
 * CancelButtonPressed expose those flags to be read after it closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;


using Syncfusion.UI.Xaml.Charts;


using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.LDCommon.Utilities;


namespace BrireTo.SelmeVex.GalviLia.Dialogs
{
    /// <summary>
    /// Interaction logic for EditShadedBandDialog.xaml
    /// </summary>
    public partial class EditShadedBandDialog : Window
    {
        public const int MIN_WIDTH_OF_BAND_INDEX = 2;
        /// <summary>
        /// Defaults to one day; it is only read and written through Value.
        /// </summary>
        private TimeSpan? _value = new TimeSpan(1, 0, 0, 0);
        private bool deleteTheBand;
        private bool cancelButtonPressed;

        private List<TimeHistPointModel> dataSeries;

        private ViewModels.LDChartViewModel viewModel;


        // Constructor
        public EditShadedBandDialog( List<TimeHistPointModel> _data, ViewModels.LDChartViewModel _viewModel)
        {
            InitializeComponent();

            deleteTheBand = false;
            cancelButtonPressed = false;

            dataSeries = _data;
            viewModel = _viewModel;


            // A null series leaves the pickers unbounded and makes both change handlers do
            // nothing; a non-null series must hold at least one point, since its first and last
            // entries are read here.
            if (dataSeries != null)
            {
                StartingDateTime.MinDateTime = dataSeries[0].TimeStamp;
                EndingDateTime.MaxDateTime = dataSeries[dataSeries.Count - 1].TimeStamp;

                StartingDateTime.CustomPattern = "MM/dd/yy HH:mm:ss";
                EndingDateTime.CustomPattern = "MM/dd/yy HH:mm:ss";
            }
            this.Loaded += new RoutedEventHandler(this.EditShadedBandDialog_Loaded);
        }

        #region Public members


        /// <summary>
        /// Applies the mode stored through BandInsertionMode once the window has loaded: the other
        /// radio button is checked first and the button for the current mode is checked last.
        /// </summary>
        private void EditShadedBandDialog_Loaded(object sender, RoutedEventArgs e)
        {
            //  Since BandInsertionMode is backed by RadioButtons
            //      we need to set these up on Dialog Load Event
            if (this.BandInsertionMode == EditBandType.Adjustment)
            {
                ExcludeBtn.IsChecked = true;    // Switch Radio button to correct selection
                AdjustBtn.IsChecked = true;
            }
            else
            {
                AdjustBtn.IsChecked = true;
                ExcludeBtn.IsChecked = true;    // Switch Radio button to correct selection
            }
            // Detaching the handler limits this setup to the first load of the window.
            this.Loaded -= new RoutedEventHandler(this.EditShadedBandDialog_Loaded); // unwire the handler
        }


        // Starting time
        public DateTime StartTime
        {
            get { return (DateTime)StartingDateTime.DateTime; }
            set { StartingDateTime.DateTime = value; }
        }
        public DateTime EndTime
        {
            get { return (DateTime)EndingDateTime.DateTime; }
            set { EndingDateTime.DateTime = value; }
        }

        public DateTime EndMinDateTime
        {
            set { EndingDateTime.MinDateTime = value; }
        }

        public DateTime StartMaxDateTime
        {
            set { StartingDateTime.MaxDateTime = value; }
        }



        // This is really backed by the Exclusion/Adjust radio buttons
        public EditBandType BandInsertionMode
        {
            get
            {
                // An indeterminate button counts as Adjustment, and reading the property also
                // checks that button.
                if (AdjustBtn.IsChecked == null)
                {
                    AdjustBtn.IsChecked = true;
                    return EditBandType.Adjustment;
                }

                if ((bool)AdjustBtn.IsChecked)
                    return EditBandType.Adjustment;
                else
                    return EditBandType.Exclusion;
            }

            set
            {
                if (value == EditBandType.Adjustment)
                {
                    AdjustBtn.IsChecked = true;
                    ExcludeBtn.IsChecked = false;
                }
                else
                {
                    ExcludeBtn.IsChecked = true;
                    AdjustBtn.IsChecked = false;
                }
            }
        }



        // Adjustment Offset
        public double AdjustmentOffset
        {
            get { return Convert.ToDouble(AdjOffset.Text); }
            set { AdjOffset.Text = value.ToString(); }
        }


        public bool DeleteTheBand
        {
            get
            {
                return deleteTheBand;
            }
        }

        public bool CancelButtonPressed
        {
            get
            {
                return cancelButtonPressed;
            }
        }


        public void SetNewEndMin(DateTime newStartTime)
        {
            try
            {
                // The end may not be earlier than two seconds after the start; for a start of
                // 10:00:00 the earliest allowed end becomes 10:00:02.
                DateTime minEndTime = newStartTime.AddSeconds(2);
                EndingDateTime.MinDateTime = minEndTime;
            }
            catch (Exception) {
                MessageBox.Show("Crash!");
            }
        }

        public void SetNewStartMax(DateTime newEndTime)
        {
            try 
            {
                // Mirror of SetNewEndMin: an end of 10:00:10 allows a start no later than
                // 10:00:08.
                DateTime maxStartTime = newEndTime.AddSeconds(-2);
                StartingDateTime.MaxDateTime = maxStartTime;
            
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("CRASH!!!");
            }
        }

        #endregion





        #region Private members

        private void DeleteBand_Click(object sender, RoutedEventArgs e)
        {
            this.deleteTheBand = true;
            this.cancelButtonPressed = false;
            this.Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.deleteTheBand = false;
            this.cancelButtonPressed = false;
            this.Close();
        }

        /// <summary>
        /// Cancelling while editing an existing band keeps that band, while for any other band the
        /// delete flag is set so that band is removed.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.cancelButtonPressed = true;

            // If we are editing a band
            if (viewModel.editingExistingBand)
                this.deleteTheBand = false;
            else
                this.deleteTheBand = true;

            this.Close();
        }


        // Value is in TimeSpan units
        public TimeSpan? Value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }


        // Converter class ( used to modify the DateTime into a string )
        //      Only returns the time of day
        public class TimeSpanConverter : IValueConverter
        {
            /// <summary>
            /// Turns an OLE Automation date number into its time of day; the hour is right-aligned
            /// in four characters, so 0.5 (noon) becomes "  12:00:00". A null value is passed
            /// through unchanged.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null)
                    return value;
                else
                {
                    if (value != null)
                    {
                        var tmp = DateTime.FromOADate((double)value);
                        var time = tmp.TimeOfDay;
                        return string.Format("{0,4:D2}:{1,2:D2}:{2,2:D2}", time.Hours, time.Minutes, time.Seconds);
                    }
                    else
                        return "TEST";
                }
            }

            /// <summary>
            /// Returns the value as given, so edited text is not turned back into a number.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return value;
            }
        }


        // This happens when the start time is changed
        //      Inside it, it calls the StripLine Update to update
        //      the actual strip line

        private void StartingDateTime_DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Skipped while the start still equals the first sample's time stamp.
            if ( dataSeries != null && dataSeries[0].TimeStamp != this.StartTime )
            {
                double newStart = StartTime.ToOADate();
                SetNewEndMin(StartTime);

                if (viewModel.selectedStripline != viewModel.NOT_A_STRIPLINE && viewModel.EditBandsList.Count > 0)
                {
                    // Strip line values are in OLE Automation days, and the width grows by as much
                    // as the start moves back, so the end stays put: start 5.0 and width 2.0 moved
                    // to 4.5 give a change of 0.5 and a width of 2.5, still ending at 7.0.
                    double change = viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Start - newStart;
                    viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Width += change;
                    viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Start = newStart;
                }
                else
                {
                    MessageBox.Show("Start: Why is selected StripLine not valid!");
                }

                MessagePump.SleepWithPump(50);
            }

        }


        // This happens when the end time is changed

        private void EndingDateTime_DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Mirror of the start handler: ignored while the end equals the last sample's time.
            if ( dataSeries != null && dataSeries[dataSeries.Count - 1].TimeStamp != this.EndTime )
            {
                double newEnd = EndTime.ToOADate();
                SetNewStartMax(EndTime);

                // Keeps the band's start fixed and moves its end to the new time.
                if (viewModel.selectedStripline != viewModel.NOT_A_STRIPLINE && viewModel.EditBandsList.Count > 0)
                {
                    // With the start at 5.0 and a new end of 7.5, the width becomes 2.5.
                    viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Width =
                        newEnd - viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Start;
                }

                MessagePump.SleepWithPump(50);
            }
        }

        #endregion
    }
}
