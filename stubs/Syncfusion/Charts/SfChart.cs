// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): the chart control. A renderer, so
// it draws only its area background and children; it keeps the series, axes, annotations and
// behaviours and converts between values and positions as the parts ask.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace Syncfusion.UI.Xaml.Charts
{
    [ContentProperty("Series")]
    public class SfChart : Control
    {
        public static readonly DependencyProperty PrimaryAxisProperty =
            DependencyProperty.Register("PrimaryAxis", typeof(ChartAxisBase2D), typeof(SfChart), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty SecondaryAxisProperty =
            DependencyProperty.Register("SecondaryAxis", typeof(RangeAxisBase), typeof(SfChart), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty LegendProperty =
            DependencyProperty.Register("Legend", typeof(object), typeof(SfChart), new PropertyMetadata(null));

        public static readonly DependencyProperty AreaBackgroundProperty =
            DependencyProperty.Register("AreaBackground", typeof(Brush), typeof(SfChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PaletteProperty =
            DependencyProperty.Register("Palette", typeof(ChartColorPalette), typeof(SfChart), new PropertyMetadata(ChartColorPalette.Metro));

        private int suspendCount;

        public SfChart()
        {
            Series = new ChartSeriesCollection();
            Series.CollectionChanged += Series_CollectionChanged;
            Behaviors = new ChartBehaviorsCollection(this);
            Annotations = new AnnotationCollection();
            ColorModel = new ChartColorModel();
            AdorningCanvas = new Canvas();
            AddVisualChild(AdorningCanvas);
        }

        public ChartSeriesCollection Series { get; }

        public ChartBehaviorsCollection Behaviors { get; }

        public AnnotationCollection Annotations { get; }

        public ChartColorModel ColorModel { get; set; }

        public Canvas AdorningCanvas { get; }

        public ChartAxisBase2D PrimaryAxis
        {
            get { return (ChartAxisBase2D)GetValue(PrimaryAxisProperty); }
            set { SetValue(PrimaryAxisProperty, value); }
        }

        public RangeAxisBase SecondaryAxis
        {
            get { return (RangeAxisBase)GetValue(SecondaryAxisProperty); }
            set { SetValue(SecondaryAxisProperty, value); }
        }

        public object Legend
        {
            get { return GetValue(LegendProperty); }
            set { SetValue(LegendProperty, value); }
        }

        public Brush AreaBackground
        {
            get { return (Brush)GetValue(AreaBackgroundProperty); }
            set { SetValue(AreaBackgroundProperty, value); }
        }

        public ChartColorPalette Palette
        {
            get { return (ChartColorPalette)GetValue(PaletteProperty); }
            set { SetValue(PaletteProperty, value); }
        }

        /// <summary>
        /// The plot area inside the chart, in the chart's coordinates: the chart less its padding.
        /// </summary>
        public Rect SeriesClipRect
        {
            get
            {
                // In this stub the plot area is only the chart less its padding, whereas
                // Syncfusion's SeriesClipRect also leaves out the room that the axes and the
                // legend take.
                Thickness p = Padding;
                double width = Math.Max(0, ActualWidth - p.Left - p.Right);
                double height = Math.Max(0, ActualHeight - p.Top - p.Bottom);
                return new Rect(p.Left, p.Top, width, height);
            }
        }

        /// <summary>
        /// Pixel position (from the chart's left or top edge) of a value on the axis.
        /// </summary>
        public double ValueToPoint(ChartAxis axis, double value)
        {
            Rect area = SeriesClipRect;
            return IsVerticalAxis(axis)
                ? area.Top + ValueToSeriesAreaPoint(axis, value)
                : area.Left + ValueToSeriesAreaPoint(axis, value);
        }

        /// <summary>
        /// Axis value at a position in the series area.
        /// </summary>
        public double PointToValue(ChartAxis axis, Point point)
        {
            if (axis == null)
                return double.NaN;
            Rect area = SeriesClipRect;
            if (IsVerticalAxis(axis))
                return area.Height == 0 ? double.NaN : axis.CoefficientToValue(1 - point.Y / area.Height);
            return area.Width == 0 ? double.NaN : axis.CoefficientToValue(point.X / area.Width);
        }

        internal double ValueToSeriesAreaPoint(ChartAxis axis, double value)
        {
            if (axis == null)
                return double.NaN;
            Rect area = SeriesClipRect;
            double coefficient = axis.ValueToCoefficient(value);
            return IsVerticalAxis(axis) ? (1 - coefficient) * area.Height : coefficient * area.Width;
        }

        private bool IsVerticalAxis(ChartAxis axis)
        {
            // Only the SecondaryAxis counts as vertical in this stub, whatever IsVertical was set
            // to, so any other axis maps across the width; Syncfusion goes by the axis orientation
            // instead.
            return axis == SecondaryAxis;
        }

        /// <summary>
        /// Extent of the visible series' x values (or y values) over all series.
        /// </summary>
        internal DoubleRange GetDataRange(bool vertical)
        {
            double min = double.NaN, max = double.NaN;
            foreach (ChartSeries series in Series)
            {
                foreach (Point value in series.GetValues())
                {
                    double v = vertical ? value.Y : value.X;
                    if (double.IsNaN(v) || double.IsInfinity(v))
                        continue;
                    min = double.IsNaN(min) ? v : Math.Min(min, v);
                    max = double.IsNaN(max) ? v : Math.Max(max, v);
                }
            }
            return new DoubleRange(min, max);
        }

        public void SuspendSeriesNotification()
        {
            suspendCount++;
        }

        public void ResumeSeriesNotification()
        {
            if (suspendCount > 0 && --suspendCount == 0)
                OnSeriesDataChanged();
        }

        internal void OnSeriesDataChanged()
        {
            if (suspendCount > 0)
                return;
            PrimaryAxis?.UpdateActualRange();
            SecondaryAxis?.UpdateActualRange();
            InvalidateVisual();
        }

        /// <summary>
        /// Writes the chart as it is shown now through the encoder (PNG, BMP, ...).
        /// </summary>
        public void Save(Stream stream, BitmapEncoder encoder)
        {
            int width = Math.Max(1, (int)Math.Ceiling(ActualWidth));
            int height = Math.Max(1, (int)Math.Ceiling(ActualHeight));
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }

        /// <summary>
        /// Besides its template the chart hosts the adorning canvas and its two axes, so that the
        /// axes load and inherit the chart's DataContext for their bindings.
        /// </summary>
        private Visual[] HostedVisuals
        {
            get { return new Visual[] { AdorningCanvas, PrimaryAxis, SecondaryAxis }.Where(v => v != null).ToArray(); }
        }

        protected override int VisualChildrenCount
        {
            get { return base.VisualChildrenCount + HostedVisuals.Length; }
        }

        protected override Visual GetVisualChild(int index)
        {
            int templateChildren = base.VisualChildrenCount;
            return index < templateChildren ? base.GetVisualChild(index) : HostedVisuals[index - templateChildren];
        }

        protected override Size MeasureOverride(Size constraint)
        {
            Size size = base.MeasureOverride(constraint);
            foreach (UIElement element in HostedVisuals.OfType<UIElement>())
                element.Measure(constraint);
            return size;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            Size size = base.ArrangeOverride(arrangeBounds);
            AdorningCanvas.Arrange(new Rect(arrangeBounds));
            // The axes get a zero-size slot here, so they load and bind but show no line, ticks or
            // labels, whereas Syncfusion lays them out beside the plot area.
            PrimaryAxis?.Arrange(new Rect(0, 0, 0, 0));
            SecondaryAxis?.Arrange(new Rect(0, 0, 0, 0));
            PrimaryAxis?.UpdateActualRange();
            SecondaryAxis?.UpdateActualRange();
            return size;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Only this background rectangle is drawn; the series, gridlines and axes that
            // Syncfusion renders never appear, so Save writes just this rectangle, the template
            // and whatever sits on the adorning canvas.
            Brush background = AreaBackground ?? Background;
            if (background != null)
                drawingContext.DrawRectangle(background, null, SeriesClipRect);
        }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ChartSeries series in e.OldItems.Cast<ChartSeries>())
                    series.Area = null;
            }
            foreach (ChartSeries series in Series)
                series.Area = this;
            OnSeriesDataChanged();
        }

        private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (SfChart)d;
            if (e.OldValue is ChartAxis oldAxis)
            {
                oldAxis.Area = null;
                chart.RemoveVisualChild(oldAxis);
            }
            if (e.NewValue is ChartAxis newAxis)
            {
                chart.AddVisualChild(newAxis);
                newAxis.Area = chart;
                newAxis.IsVertical = e.Property == SecondaryAxisProperty;
                newAxis.UpdateActualRange();
            }
        }
    }

    /// <summary>
    /// The scroll bar part of a range navigator.
    /// </summary>
    public class ResizableScrollBar : Control
    {
    }

    /// <summary>
    /// A time range selector over a small chart (Content). ZoomPosition and ZoomFactor give the
    /// selected part of the whole range as fractions; ValueChanged is raised when either changes.
    /// </summary>
    public class SfDateTimeRangeNavigator : ContentControl
    {
        /// <summary>
        /// ItemsSource and XBindingPath are only stored in this stub; no date labels, preview or
        /// scroll bar are built from them as in Syncfusion's navigator.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(object), typeof(SfDateTimeRangeNavigator), new PropertyMetadata(null));

        public static readonly DependencyProperty XBindingPathProperty =
            DependencyProperty.Register("XBindingPath", typeof(string), typeof(SfDateTimeRangeNavigator), new PropertyMetadata(null));

        public static readonly DependencyProperty ZoomPositionProperty =
            DependencyProperty.Register("ZoomPosition", typeof(double), typeof(SfDateTimeRangeNavigator), new PropertyMetadata(0d, OnZoomChanged));

        public static readonly DependencyProperty ZoomFactorProperty =
            DependencyProperty.Register("ZoomFactor", typeof(double), typeof(SfDateTimeRangeNavigator), new PropertyMetadata(1d, OnZoomChanged));

        public static readonly DependencyProperty ShowToolTipProperty =
            DependencyProperty.Register("ShowToolTip", typeof(bool), typeof(SfDateTimeRangeNavigator), new PropertyMetadata(false));

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string XBindingPath
        {
            get { return (string)GetValue(XBindingPathProperty); }
            set { SetValue(XBindingPathProperty, value); }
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

        public bool ShowToolTip
        {
            get { return (bool)GetValue(ShowToolTipProperty); }
            set { SetValue(ShowToolTipProperty, value); }
        }

        public event EventHandler ValueChanged;

        /// <summary>
        /// This stub has no thumb for the user to drag, so ZoomPosition and ZoomFactor change only
        /// when code sets them, and each such change raises ValueChanged.
        /// </summary>
        private static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var navigator = (SfDateTimeRangeNavigator)d;
            navigator.ValueChanged?.Invoke(navigator, EventArgs.Empty);
        }
    }
}
