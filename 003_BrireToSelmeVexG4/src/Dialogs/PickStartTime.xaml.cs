/*
 * Lets the user pick a time window inside a recording, with all times in milliseconds since 1970.
 * The constructor proposes a window that starts at the data start. GetDuration sizes that window
 * from point limits read from the registry, and UpdateEndTime shows its length and an end time
 * clipped to the data end. Editing the start time box or toggling the Oba box runs that path
 * again, while isInit keeps the handlers idle during set-up. StartTime, EndTime, IncludeOba and
 * CancelGraphs hold the outcome when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Utilities;
using System.Globalization;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class PickStartTime : Window
    {
        private bool _includeOba;
        public bool IncludeOba
        {
            get { return _includeOba; }
            set { _includeOba = value; }
        }
        /// <summary>
        /// Only the Cancel button sets this; OK closes the window with it still false.
        /// </summary>
        public bool CancelGraphs = false;

        public double DataStart, DataEnd;
        public double StartTime;
        public double EndTime;

        private TimeSpan duration;
        private int NumOba;
        private int NumGraphMetrics;
        private double Period = 1;

        /// <summary>
        /// Stays false while the constructor runs, so checkbox events that set-up can raise, such
        /// as unchecking the Oba box when there are no Oba items, skip UpdateEndTime.
        /// </summary>
        private bool isInit = false;

        public PickStartTime(double dataStart, double dataEnd, int numOba, int numGraphMetrics, double period)
        {
            InitializeComponent();
            
            NumOba = numOba;
            NumGraphMetrics = numGraphMetrics;
            Period = period;

            DataStart = dataStart;
            DataEnd = dataEnd;

            if (NumOba <= 0)
            {
                this.cbIncludeOba.IsChecked = false;
                this.cbIncludeOba.IsEnabled = false;
            }

            double dur = GetDuration(NumOba, NumGraphMetrics, Period);
            StartTime = dataStart;
            EndTime = StartTime + dur;

            // set up date controls
            DateTime sdate = new DateTime(1970, 1, 1).AddMilliseconds(dataStart);
            DateTime edate = new DateTime(1970, 1, 1).AddMilliseconds(dataEnd);
            duration = TimeSpan.FromMilliseconds(dur);

            this.tbDateStart.Text = sdate.ToString("yyyy/MM/dd HH:mm:ss.f");
            this.tbDateEnd.Text = edate.ToString("yyyy/MM/dd HH:mm:ss.f");

            this.tbDuration.Text = duration.ToString(@"dd\.hh\:mm\:ss\.f");
            tbStartTime.Text = sdate.ToString("yyyy/MM/dd HH:mm:ss.f");
            tbEndTime.Text = (sdate + duration).ToString("yyyy/MM/dd HH:mm:ss.f");

            isInit = true;
        }

        /// <summary>
        /// Gives the window length in ms as a point budget times the period, capped at the data
        /// span. The budget is maxHighPoints split across the graph metrics, or maxObaPoints when
        /// Oba items exist and the box is checked. Example with 64-bit defaults: 8,000,000 / 4
        /// metrics = 2,000,000 points, times a 100 ms period = 200,000,000 ms, which a 36,000,000
        /// ms (10 hour) span cuts to 36,000,000. A registry string that is not an integer makes
        /// int.Parse throw.
        /// </summary>
        private double GetDuration(int numOba, int numGraphMetrics, double period)
        {
            double duration = 0;

            // With neither metrics nor Oba items there is nothing to budget, so the duration
            // already stored is returned unchanged.
            if (NumGraphMetrics <= 0 && numOba <= 0)
                return this.duration.TotalMilliseconds;

            var max = DataEnd - DataStart;

            int maxHighPoints;
            int maxObaPoints;
            if (Environment.Is64BitProcess)
            {
                maxHighPoints = int.Parse(RegistryAccess.Get<string>("Graphing", "maxHighPoints", "8000000"));
                maxObaPoints = int.Parse(RegistryAccess.Get<string>("Graphing", "maxObaPoints", "300000"));
            }
            else
            {
                maxHighPoints = int.Parse(RegistryAccess.Get<string>("Graphing", "maxHighPoints", "3500000"));
                maxObaPoints = int.Parse(RegistryAccess.Get<string>("Graphing", "maxObaPoints", "180000"));
            }

            var maxAllowed = (double)maxHighPoints;

            if (numGraphMetrics > 0)
                maxAllowed /= numGraphMetrics;

            if (numOba > 0)
            {
                if (cbIncludeOba.IsChecked == true)
                    maxAllowed = maxObaPoints;
            }

            duration = maxAllowed * period;

            if (duration > max)
                duration = max;

            return duration;
        }

        #region UI events

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void UpdateEndTime()
        {
            if (NumGraphMetrics <= 0 && NumOba <= 0)
                return;

            // set up date controls
            var start = new DateTime(1970, 1, 1).AddMilliseconds(StartTime);
            var dur = GetDuration(NumOba, NumGraphMetrics, Period);

            var edate = new DateTime(1970, 1, 1).AddMilliseconds(DataEnd);

            duration = TimeSpan.FromMilliseconds(dur);

            this.tbDuration.Text = duration.ToString(@"dd\.hh\:mm\:ss\.f");

            // The end is clamped to the data end, so a start near the end gives a shorter window
            // than the displayed duration.
            if (start + duration > edate)
                start = edate;
            else
                start += duration;

            tbEndTime.Text = start.ToString("yyyy/MM/dd HH:mm:ss.f");
            EndTime = (start - SlmConstants.Epoch).TotalMilliseconds;
        }

        private void cbIncludeOba_Changed(object sender, RoutedEventArgs e)
        {
            IncludeOba = (cbIncludeOba.IsChecked == true) ? true : false;

            if (isInit)
                UpdateEndTime();
        }

        private void tbStartTime_TextChanged(object sender, KeyEventArgs e)
        {
            DateTime start = new DateTime();
            // The text must match the display format exactly, down to tenths of a second; text
            // that does not parse is ignored until it does.
            if (isInit && DateTime.TryParseExact(tbStartTime.Text, "yyyy/MM/dd HH:mm:ss.f", null, DateTimeStyles.AdjustToUniversal, out start))
            {
                StartTime = (start - SlmConstants.Epoch).TotalMilliseconds;

                // min start is data start
                if (StartTime < DataStart)
                    StartTime = DataStart;

                // make sure start is before data end
                if (StartTime >= DataEnd)
                    StartTime = DataEnd - Period;

                // Rewrites the box only when clamping changed the value, so a valid entry is left
                // as typed.
                string d = (SlmConstants.Epoch.AddMilliseconds(StartTime)).ToString("yyyy/MM/dd HH:mm:ss.f");

                if (d != tbStartTime.Text)
                    tbStartTime.Text = d;

                UpdateEndTime();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelGraphs = true;
            Close();
        }
        #endregion
    }
}
