// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): ChartStripLine.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Charts
{
    /// <summary>
    /// A shaded band across the chart from Start, Width wide, in axis units (pixels when
    /// IsPixelWidth), with a label. Background, BorderBrush, BorderThickness and Margin come from
    /// Control.
    /// </summary>
    public class ChartStripLine : Control
    {
        /// <summary>
        /// Only these values are stored in this stub, and nothing here draws the band or its label,
        /// whereas in Syncfusion the chart renders the strip lines of its axes in the series area.
        /// </summary>
        public static readonly DependencyProperty StartProperty =
            DependencyProperty.Register("Start", typeof(double), typeof(ChartStripLine), new PropertyMetadata(0d));

        public static readonly DependencyProperty StripWidthProperty =
            DependencyProperty.Register("Width", typeof(double), typeof(ChartStripLine), new PropertyMetadata(0d));

        public static readonly DependencyProperty IsPixelWidthProperty =
            DependencyProperty.Register("IsPixelWidth", typeof(bool), typeof(ChartStripLine), new PropertyMetadata(false));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(ChartStripLine), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty LabelHorizontalAlignmentProperty =
            DependencyProperty.Register("LabelHorizontalAlignment", typeof(HorizontalAlignment), typeof(ChartStripLine), new PropertyMetadata(HorizontalAlignment.Center));

        public static readonly DependencyProperty LabelVerticalAlignmentProperty =
            DependencyProperty.Register("LabelVerticalAlignment", typeof(VerticalAlignment), typeof(ChartStripLine), new PropertyMetadata(VerticalAlignment.Center));

        public double Start
        {
            get { return (double)GetValue(StartProperty); }
            set { SetValue(StartProperty, value); }
        }

        public new double Width
        {
            get { return (double)GetValue(StripWidthProperty); }
            set { SetValue(StripWidthProperty, value); }
        }

        public bool IsPixelWidth
        {
            get { return (bool)GetValue(IsPixelWidthProperty); }
            set { SetValue(IsPixelWidthProperty, value); }
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public HorizontalAlignment LabelHorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(LabelHorizontalAlignmentProperty); }
            set { SetValue(LabelHorizontalAlignmentProperty, value); }
        }

        public VerticalAlignment LabelVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(LabelVerticalAlignmentProperty); }
            set { SetValue(LabelVerticalAlignmentProperty, value); }
        }
    }
}
