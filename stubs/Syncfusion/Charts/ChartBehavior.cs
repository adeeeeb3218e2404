// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): chart behaviours and the trackball.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syncfusion.UI.Xaml.Charts
{
    /// <summary>
    /// The behaviours of a chart; each one added is attached to the chart that owns the collection.
    /// </summary>
    public class ChartBehaviorsCollection : ObservableCollection<ChartBehavior>
    {
        private readonly SfChart chart;

        public ChartBehaviorsCollection(SfChart chart)
        {
            this.chart = chart;
        }

        protected override void InsertItem(int index, ChartBehavior item)
        {
            base.InsertItem(index, item);
            item.Attach(chart);
        }
    }

    /// <summary>
    /// A behaviour of a chart: it receives the chart's mouse and key input through the On...
    /// methods while it is attached (ChartArea is the chart).
    /// </summary>
    public abstract class ChartBehavior : DependencyObject
    {
        public SfChart ChartArea { get; private set; }

        /// <summary>
        /// The canvas over the chart that behaviours draw on and measure mouse positions against.
        /// </summary>
        public Canvas AdorningCanvas
        {
            get { return ChartArea?.AdorningCanvas; }
        }

        internal void Attach(SfChart chart)
        {
            ChartArea = chart;
            chart.MouseMove += Chart_MouseMove;
            chart.KeyDown += Chart_KeyDown;
            chart.MouseLeave += Chart_MouseLeave;
        }

        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove(e);
        }

        private void Chart_KeyDown(object sender, KeyEventArgs e)
        {
            OnKeyDown(e);
        }

        private void Chart_MouseLeave(object sender, MouseEventArgs e)
        {
            OnMouseLeave(e);
        }

        protected internal virtual void OnMouseMove(MouseEventArgs e)
        {
        }

        protected internal virtual void OnMouseLeave(MouseEventArgs e)
        {
        }

        protected internal virtual void OnKeyDown(KeyEventArgs e)
        {
        }
    }

    /// <summary>
    /// Follows the pointer over the series area and lists, in PointInfos, the nearest point of every
    /// visible series.
    /// </summary>
    public class ChartTrackBallBehavior : ChartBehavior
    {
        public ChartTrackBallBehavior()
        {
            PointInfos = new ObservableCollection<ChartPointInfo>();
        }

        public ObservableCollection<ChartPointInfo> PointInfos { get; }

        protected internal override void OnMouseMove(MouseEventArgs e)
        {
            if (ChartArea == null)
                return;
            Point position = e.GetPosition(AdorningCanvas ?? (IInputElement)ChartArea);
            Rect area = ChartArea.SeriesClipRect;
            OnPointerPositionChanged(new Point(position.X - area.Left, position.Y - area.Top));
        }

        protected internal override void OnMouseLeave(MouseEventArgs e)
        {
            PointInfos.Clear();
        }

        /// <summary>
        /// point is relative to the series area.
        /// </summary>
        protected virtual void OnPointerPositionChanged(Point point)
        {
            PointInfos.Clear();
            if (ChartArea == null)
                return;

            foreach (ChartSeries series in ChartArea.Series)
            {
                if (!series.IsSeriesVisible)
                    continue;
                series.FindNearestChartPoint(point, out double x, out double y, out double stacked);
                if (double.IsNaN(x))
                    continue;
                PointInfos.Add(new ChartPointInfo
                {
                    Series = series,
                    ValueX = ChartArea.PrimaryAxis is DateTimeAxis
                        ? DateTime.FromOADate(x).ToString(CultureInfo.CurrentCulture)
                        : x.ToString(CultureInfo.CurrentCulture),
                    ValueY = y.ToString(CultureInfo.CurrentCulture)
                });
            }
        }
    }
}
