// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): the series.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syncfusion.UI.Xaml.Charts
{
    public class ChartSeriesCollection : ObservableCollection<ChartSeries>
    {
    }

    public class ChartColorModel
    {
        public List<Brush> CustomBrushes { get; set; } = new List<Brush>();
    }

    /// <summary>
    /// Marker settings of a series.
    /// </summary>
    public class ChartAdornmentInfo : DependencyObject
    {
        public ChartSymbol Symbol { get; set; }
        public Brush SymbolInterior { get; set; }
        public Brush SymbolStroke { get; set; }
        public bool ShowMarker { get; set; }
        public double SymbolHeight { get; set; } = 10;
        public double SymbolWidth { get; set; } = 10;
    }

    /// <summary>
    /// A data series: ItemsSource holds the points, XBindingPath and YBindingPath name the
    /// properties read for x and y (a DateTime is read as an OLE Automation date).
    /// </summary>
    public abstract class ChartSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(object), typeof(ChartSeries), new PropertyMetadata(null, OnDataChanged));

        public static readonly DependencyProperty XBindingPathProperty =
            DependencyProperty.Register("XBindingPath", typeof(string), typeof(ChartSeries), new PropertyMetadata(null, OnDataChanged));

        public static readonly DependencyProperty YBindingPathProperty =
            DependencyProperty.Register("YBindingPath", typeof(string), typeof(ChartSeries), new PropertyMetadata(null, OnDataChanged));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(ChartSeries), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsSeriesVisibleProperty =
            DependencyProperty.Register("IsSeriesVisible", typeof(bool), typeof(ChartSeries), new PropertyMetadata(true));

        /// <summary>
        /// Stored only. This stub plays no animation, unlike Syncfusion, which animates the series
        /// when it is loaded.
        /// </summary>
        public static readonly DependencyProperty EnableAnimationProperty =
            DependencyProperty.Register("EnableAnimation", typeof(bool), typeof(ChartSeries), new PropertyMetadata(false));

        public static readonly DependencyProperty TrackBallLabelTemplateProperty =
            DependencyProperty.Register("TrackBallLabelTemplate", typeof(DataTemplate), typeof(ChartSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty VisibilityOnLegendProperty =
            DependencyProperty.Register("VisibilityOnLegend", typeof(Visibility), typeof(ChartSeries), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Palette and ColorModel are only held here, and the stub gives the series no colours.
        /// Syncfusion fills the series from the palette, or from CustomBrushes when Palette is
        /// Custom.
        /// </summary>
        public static readonly DependencyProperty PaletteProperty =
            DependencyProperty.Register("Palette", typeof(ChartColorPalette), typeof(ChartSeries), new PropertyMetadata(ChartColorPalette.Metro));

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(ChartSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(ChartSeries), new PropertyMetadata(1d));

        /// <summary>
        /// No markers are drawn by this stub. In Syncfusion, ShowMarker draws the chosen Symbol at
        /// each point.
        /// </summary>
        public static readonly DependencyProperty AdornmentsInfoProperty =
            DependencyProperty.Register("AdornmentsInfo", typeof(ChartAdornmentInfo), typeof(ChartSeries), new PropertyMetadata(null));

        protected ChartSeries()
        {
            ColorModel = new ChartColorModel();
        }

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

        public string YBindingPath
        {
            get { return (string)GetValue(YBindingPathProperty); }
            set { SetValue(YBindingPathProperty, value); }
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public bool IsSeriesVisible
        {
            get { return (bool)GetValue(IsSeriesVisibleProperty); }
            set { SetValue(IsSeriesVisibleProperty, value); }
        }

        public bool EnableAnimation
        {
            get { return (bool)GetValue(EnableAnimationProperty); }
            set { SetValue(EnableAnimationProperty, value); }
        }

        public DataTemplate TrackBallLabelTemplate
        {
            get { return (DataTemplate)GetValue(TrackBallLabelTemplateProperty); }
            set { SetValue(TrackBallLabelTemplateProperty, value); }
        }

        public Visibility VisibilityOnLegend
        {
            get { return (Visibility)GetValue(VisibilityOnLegendProperty); }
            set { SetValue(VisibilityOnLegendProperty, value); }
        }

        public ChartColorPalette Palette
        {
            get { return (ChartColorPalette)GetValue(PaletteProperty); }
            set { SetValue(PaletteProperty, value); }
        }

        public ChartColorModel ColorModel { get; set; }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public ChartAdornmentInfo AdornmentsInfo
        {
            get { return (ChartAdornmentInfo)GetValue(AdornmentsInfoProperty); }
            set { SetValue(AdornmentsInfoProperty, value); }
        }

        internal SfChart Area { get; set; }

        /// <summary>
        /// The x and y values of the points, in ItemsSource order; items whose values can't be read
        /// are left out.
        /// </summary>
        internal IEnumerable<Point> GetValues()
        {
            if (!(ItemsSource is IEnumerable items))
                yield break;
            foreach (object item in items)
            {
                double x = ReadValue(item, XBindingPath);
                double y = ReadValue(item, YBindingPath);
                if (!double.IsNaN(x))
                    yield return new Point(x, y);
            }
        }

        /// <summary>
        /// Finds the point nearest the given position in the series area (pixels); x and y are its
        /// values and stackedYValue its y. Returns without a point (NaN) when there is no data.
        /// </summary>
        public void FindNearestChartPoint(Point point, out double x, out double y, out double stackedYValue)
        {
            x = y = stackedYValue = double.NaN;
            if (Area == null)
                return;

            double best = double.MaxValue;
            foreach (Point value in GetValues())
            {
                if (double.IsNaN(value.Y))
                    continue;
                double px = Area.ValueToSeriesAreaPoint(Area.PrimaryAxis, value.X);
                double py = Area.ValueToSeriesAreaPoint(Area.SecondaryAxis, value.Y);
                double distance = Math.Abs(px - point.X) + Math.Abs(py - point.Y) * 1e-6;
                if (distance < best)
                {
                    best = distance;
                    x = value.X;
                    y = value.Y;
                }
            }
            stackedYValue = y;
        }

        private static double ReadValue(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path))
                return double.NaN;
            PropertyInfo property = item.GetType().GetProperty(path);
            object value = property != null ? property.GetValue(item, null) : item.GetType().GetField(path)?.GetValue(item);
            switch (value)
            {
                case DateTime dateTime:
                    return dateTime.ToOADate();
                case null:
                    return double.NaN;
                case IConvertible convertible:
                    return convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return double.NaN;
            }
        }

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChartSeries)d).Area?.OnSeriesDataChanged();
        }
    }

    public abstract class CartesianSeries : ChartSeries
    {
    }

    public abstract class XyDataSeries : CartesianSeries
    {
    }

    /// <summary>
    /// This stub draws no series. Syncfusion's LineSeries and FastLineSeries draw lines through the
    /// points of ItemsSource.
    /// </summary>
    public class LineSeries : XyDataSeries
    {
    }

    public class FastLineSeries : XyDataSeries
    {
        public static readonly DependencyProperty ShowEmptyPointsProperty =
            DependencyProperty.Register("ShowEmptyPoints", typeof(bool), typeof(FastLineSeries), new PropertyMetadata(true));

        public static readonly DependencyProperty StrokeDashCapProperty =
            DependencyProperty.Register("StrokeDashCap", typeof(PenLineCap), typeof(FastLineSeries), new PropertyMetadata(PenLineCap.Flat));

        public bool ShowEmptyPoints
        {
            get { return (bool)GetValue(ShowEmptyPointsProperty); }
            set { SetValue(ShowEmptyPointsProperty, value); }
        }

        public PenLineCap StrokeDashCap
        {
            get { return (PenLineCap)GetValue(StrokeDashCapProperty); }
            set { SetValue(StrokeDashCapProperty, value); }
        }
    }

    /// <summary>
    /// The chart's legend. CheckBoxVisibility shows a check box per series that toggles its
    /// IsSeriesVisible (this stand-in draws none).
    /// </summary>
    public class ChartLegend : ContentControl
    {
        public static readonly DependencyProperty CheckBoxVisibilityProperty =
            DependencyProperty.Register("CheckBoxVisibility", typeof(Visibility), typeof(ChartLegend), new PropertyMetadata(Visibility.Collapsed));

        public Visibility CheckBoxVisibility
        {
            get { return (Visibility)GetValue(CheckBoxVisibilityProperty); }
            set { SetValue(CheckBoxVisibilityProperty, value); }
        }
    }

    /// <summary>
    /// What the trackball shows for one series: the series and the point's values as text.
    /// </summary>
    public class ChartPointInfo
    {
        public ChartSeries Series { get; set; }
        public string ValueX { get; set; }
        public string ValueY { get; set; }
        /// <summary>
        /// The stub's trackball never sets Item, so it stays null. In Syncfusion it holds the data
        /// object behind the point.
        /// </summary>
        public object Item { get; set; }
    }

    public class ChartAxisLabel
    {
        public object LabelContent { get; set; }
        public double Position { get; set; }
    }
}
