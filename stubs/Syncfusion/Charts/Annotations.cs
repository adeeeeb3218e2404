// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): the annotations.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syncfusion.UI.Xaml.Charts
{
    public class AnnotationCollection : ObservableCollection<Annotation>
    {
    }

    /// <summary>
    /// Something drawn on the chart between (X1, Y1) and (X2, Y2), in axis values or pixels as
    /// CoordinateUnit says, with an optional tooltip.
    /// </summary>
    public abstract class Annotation : ContentControl
    {
        public static readonly DependencyProperty X1Property =
            DependencyProperty.Register("X1", typeof(object), typeof(Annotation), new PropertyMetadata(null));

        public static readonly DependencyProperty X2Property =
            DependencyProperty.Register("X2", typeof(object), typeof(Annotation), new PropertyMetadata(null));

        public static readonly DependencyProperty Y1Property =
            DependencyProperty.Register("Y1", typeof(object), typeof(Annotation), new PropertyMetadata(null));

        public static readonly DependencyProperty Y2Property =
            DependencyProperty.Register("Y2", typeof(object), typeof(Annotation), new PropertyMetadata(null));

        public static readonly DependencyProperty CoordinateUnitProperty =
            DependencyProperty.Register("CoordinateUnit", typeof(CoordinateUnit), typeof(Annotation), new PropertyMetadata(CoordinateUnit.Axis));

        /// <summary>
        /// This property and CanResize are only stored. This stub takes no mouse input, so setting
        /// them moves or sizes nothing, unlike Syncfusion, where the user can then drag or resize
        /// the annotation.
        /// </summary>
        public static readonly DependencyProperty CanDragProperty =
            DependencyProperty.Register("CanDrag", typeof(bool), typeof(Annotation), new PropertyMetadata(false));

        public static readonly DependencyProperty CanResizeProperty =
            DependencyProperty.Register("CanResize", typeof(bool), typeof(Annotation), new PropertyMetadata(false));

        /// <summary>
        /// This stub never opens a tooltip, so ShowToolTip and the ToolTip properties below only
        /// hold their values. Syncfusion shows ToolTipContent when the pointer is over the
        /// annotation.
        /// </summary>
        public static readonly DependencyProperty ShowToolTipProperty =
            DependencyProperty.Register("ShowToolTip", typeof(bool), typeof(Annotation), new PropertyMetadata(false));

        public static readonly DependencyProperty ToolTipContentProperty =
            DependencyProperty.Register("ToolTipContent", typeof(object), typeof(Annotation), new PropertyMetadata(null));

        public static readonly DependencyProperty ToolTipPlacementProperty =
            DependencyProperty.Register("ToolTipPlacement", typeof(ToolTipLabelPlacement), typeof(Annotation), new PropertyMetadata(ToolTipLabelPlacement.Right));

        public static readonly DependencyProperty ToolTipShowDurationProperty =
            DependencyProperty.Register("ToolTipShowDuration", typeof(int), typeof(Annotation), new PropertyMetadata(5000));

        public object X1
        {
            get { return GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }

        public object X2
        {
            get { return GetValue(X2Property); }
            set { SetValue(X2Property, value); }
        }

        public object Y1
        {
            get { return GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public object Y2
        {
            get { return GetValue(Y2Property); }
            set { SetValue(Y2Property, value); }
        }

        public CoordinateUnit CoordinateUnit
        {
            get { return (CoordinateUnit)GetValue(CoordinateUnitProperty); }
            set { SetValue(CoordinateUnitProperty, value); }
        }

        public bool CanDrag
        {
            get { return (bool)GetValue(CanDragProperty); }
            set { SetValue(CanDragProperty, value); }
        }

        public bool CanResize
        {
            get { return (bool)GetValue(CanResizeProperty); }
            set { SetValue(CanResizeProperty, value); }
        }

        public bool ShowToolTip
        {
            get { return (bool)GetValue(ShowToolTipProperty); }
            set { SetValue(ShowToolTipProperty, value); }
        }

        public object ToolTipContent
        {
            get { return GetValue(ToolTipContentProperty); }
            set { SetValue(ToolTipContentProperty, value); }
        }

        public ToolTipLabelPlacement ToolTipPlacement
        {
            get { return (ToolTipLabelPlacement)GetValue(ToolTipPlacementProperty); }
            set { SetValue(ToolTipPlacementProperty, value); }
        }

        public int ToolTipShowDuration
        {
            get { return (int)GetValue(ToolTipShowDurationProperty); }
            set { SetValue(ToolTipShowDurationProperty, value); }
        }
    }

    public abstract class ShapeAnnotation : Annotation
    {
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(ShapeAnnotation), new PropertyMetadata(null));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(ShapeAnnotation), new PropertyMetadata(1d));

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
    }

    public abstract class LineAnnotation : ShapeAnnotation
    {
    }

    public abstract class StraightLineAnnotation : LineAnnotation
    {
    }

    /// <summary>
    /// Draws nothing in this stub. Syncfusion's HorizontalLineAnnotation draws a line across the
    /// series area at Y1, and its VerticalLineAnnotation draws one at X1.
    /// </summary>
    public class HorizontalLineAnnotation : StraightLineAnnotation
    {
    }

    public class VerticalLineAnnotation : StraightLineAnnotation
    {
    }

    public class ImageAnnotation : Annotation
    {
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(ImageAnnotation), new PropertyMetadata(null));

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
    }
}
