// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): the axes.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Charts
{
    public class ChartStripLines : ObservableCollection<ChartStripLine>
    {
    }

    public class ActualRangeChangedEventArgs : EventArgs
    {
        public ActualRangeChangedEventArgs(object actualMinimum, object actualMaximum)
        {
            ActualMinimum = actualMinimum;
            ActualMaximum = actualMaximum;
        }

        /// <summary>
        /// Ends of the new range, as DateTime for a DateTimeAxis and as double otherwise.
        /// </summary>
        public object ActualMinimum { get; }

        /// <summary>
        /// The stub's arguments are read-only and have no VisibleMinimum or VisibleMaximum, so a
        /// handler can only read the new range. Syncfusion's arguments let a handler set these
        /// values to change what the axis shows.
        /// </summary>
        public object ActualMaximum { get; }
    }

    /// <summary>
    /// An axis of a chart. Its actual range is its Minimum/Maximum where set, otherwise the extent
    /// of the chart's series data on this axis; ZoomPosition and ZoomFactor cut the visible range
    /// out of it. Values are placed linearly (logarithmically on a LogarithmicAxis) across the
    /// chart's series area.
    /// </summary>
    public abstract class ChartAxis : Control
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(ChartAxis), new PropertyMetadata(null));

        public static readonly DependencyProperty ZoomPositionProperty =
            DependencyProperty.Register("ZoomPosition", typeof(double), typeof(ChartAxis), new PropertyMetadata(0d, OnRangePropertyChanged));

        public static readonly DependencyProperty ZoomFactorProperty =
            DependencyProperty.Register("ZoomFactor", typeof(double), typeof(ChartAxis), new PropertyMetadata(1d, OnRangePropertyChanged));

        private DoubleRange actualRange = DoubleRange.Empty;

        protected ChartAxis()
        {
            StripLines = new ChartStripLines();
        }

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public double ZoomPosition
        {
            get { return (double)GetValue(ZoomPositionProperty); }
            set { SetValue(ZoomPositionProperty, value); }
        }

        public double ZoomFactor
        {
            get { return (double)GetValue(ZoomFactorProperty); }
            set { SetValue(ZoomFactorProperty, value); }
        }

        /// <summary>
        /// Held but never drawn in this stub. Syncfusion draws each ChartStripLine as a band across
        /// the series area.
        /// </summary>
        public ChartStripLines StripLines { get; }

        /// <summary>
        /// The part of the actual range that is shown.
        /// </summary>
        public DoubleRange VisibleRange
        {
            get
            {
                DoubleRange range = ActualRange;
                if (range.IsEmpty)
                    return range;
                double start = range.Start + range.Delta * ZoomPosition;
                return new DoubleRange(start, start + range.Delta * ZoomFactor);
            }
        }

        public DoubleRange ActualRange
        {
            get
            {
                if (actualRange.IsEmpty)
                    actualRange = CalculateActualRange();
                return actualRange;
            }
        }

        public event EventHandler<ActualRangeChangedEventArgs> ActualRangeChanged;

        internal SfChart Area { get; set; }

        internal bool IsVertical { get; set; }

        /// <summary>
        /// Set range (Minimum/Maximum) of the axis, NaN where unset.
        /// </summary>
        protected abstract DoubleRange SetRange { get; }

        protected virtual object ToActualValue(double value)
        {
            return value;
        }

        /// <summary>
        /// Where a value falls in the visible range, 0 at the start and 1 at the end.
        /// </summary>
        internal virtual double ValueToCoefficient(double value)
        {
            DoubleRange range = VisibleRange;
            if (range.IsEmpty || range.Delta == 0)
                return 0;
            return (value - range.Start) / range.Delta;
        }

        internal virtual double CoefficientToValue(double coefficient)
        {
            DoubleRange range = VisibleRange;
            if (range.IsEmpty)
                return double.NaN;
            return range.Start + coefficient * range.Delta;
        }

        /// <summary>
        /// Works the actual range out again and raises ActualRangeChanged when it moved.
        /// </summary>
        internal void UpdateActualRange()
        {
            DoubleRange old = actualRange;
            actualRange = CalculateActualRange();
            if (!actualRange.IsEmpty && (old.IsEmpty || old.Start != actualRange.Start || old.End != actualRange.End))
                ActualRangeChanged?.Invoke(this, new ActualRangeChangedEventArgs(ToActualValue(actualRange.Start), ToActualValue(actualRange.End)));
        }

        private DoubleRange CalculateActualRange()
        {
            DoubleRange set = SetRange;
            double min = set.Start;
            double max = set.End;
            if ((double.IsNaN(min) || double.IsNaN(max)) && Area != null)
            {
                DoubleRange data = Area.GetDataRange(IsVertical);
                if (double.IsNaN(min))
                    min = data.Start;
                if (double.IsNaN(max))
                    max = data.End;
            }
            return new DoubleRange(min, max);
        }

        private static void OnRangePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChartAxis)d).Area?.InvalidateVisual();
        }

        protected static void OnSetRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChartAxis)d).UpdateActualRange();
        }
    }

    public abstract class ChartAxisBase2D : ChartAxis
    {
    }

    public abstract class RangeAxisBase : ChartAxisBase2D
    {
    }

    public class NumericalAxis : RangeAxisBase
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double?), typeof(NumericalAxis), new PropertyMetadata(null, OnSetRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double?), typeof(NumericalAxis), new PropertyMetadata(null, OnSetRangeChanged));

        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.Register("Interval", typeof(double?), typeof(NumericalAxis), new PropertyMetadata(null));

        public double? Minimum
        {
            get { return (double?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double? Maximum
        {
            get { return (double?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Stored but read by nothing in this stub, which draws no labels. In Syncfusion it sets
        /// the step between the axis labels.
        /// </summary>
        public double? Interval
        {
            get { return (double?)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        protected override DoubleRange SetRange
        {
            get { return new DoubleRange(Minimum ?? double.NaN, Maximum ?? double.NaN); }
        }
    }

    /// <summary>
    /// A numerical axis whose values are placed by their base-10 logarithm.
    /// </summary>
    public class LogarithmicAxis : NumericalAxis
    {
        /// <summary>
        /// The base is fixed at 10 here. Syncfusion's LogarithmicAxis takes it from its
        /// LogarithmicBase property, which defaults to 10.
        /// </summary>
        internal override double ValueToCoefficient(double value)
        {
            DoubleRange range = VisibleRange;
            if (range.IsEmpty || range.Start <= 0 || range.End <= 0 || value <= 0)
                return 0;
            double logStart = Math.Log10(range.Start);
            double logDelta = Math.Log10(range.End) - logStart;
            return logDelta == 0 ? 0 : (Math.Log10(value) - logStart) / logDelta;
        }

        internal override double CoefficientToValue(double coefficient)
        {
            DoubleRange range = VisibleRange;
            if (range.IsEmpty || range.Start <= 0 || range.End <= 0)
                return double.NaN;
            double logStart = Math.Log10(range.Start);
            double logEnd = Math.Log10(range.End);
            return Math.Pow(10, logStart + coefficient * (logEnd - logStart));
        }
    }

    /// <summary>
    /// An axis of OLE Automation dates.
    /// </summary>
    public class DateTimeAxis : RangeAxisBase
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(DateTime?), typeof(DateTimeAxis), new PropertyMetadata(null, OnSetRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(DateTime?), typeof(DateTimeAxis), new PropertyMetadata(null, OnSetRangeChanged));

        public DateTime? Minimum
        {
            get { return (DateTime?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public DateTime? Maximum
        {
            get { return (DateTime?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        protected override DoubleRange SetRange
        {
            get { return new DoubleRange(Minimum?.ToOADate() ?? double.NaN, Maximum?.ToOADate() ?? double.NaN); }
        }

        protected override object ToActualValue(double value)
        {
            return DateTime.FromOADate(value);
        }
    }
}
