/*
 * Turns left-button drags on the heat map into time zooms and right-button presses into annotation
 * positions, reading axis values from the view's HeatMapCrosshairBehavior (valX, valY) rather than
 * converting pixels itself. A left press drops a translucent strip line on the time axis at the
 * crosshair time, and mouse moves stretch it between that anchor and the current time. On release
 * the band is either discarded (a click, or a release outside the plot) or removed while the heat
 * map is regenerated for the spanned dates. The press position doubles as state: (0,0) means no
 * press is tracked, and a completed release resets it to that.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.MelvaNia.Views;
using Syncfusion.UI.Xaml.Charts;

namespace BrireTo.SelmeVex.MelvaNia.Behaviors
{
    public class MouseEventsBehavior : Behavior<MelvaNiaView>
    {
        /// <summary>
        /// A release whose horizontal distance from the press is below this many pixels counts as a
        /// click, not a zoom.
        /// </summary>
        private const int MIN_ZOOM_DRAG_PIXELS = 1;
        /// <summary>
        /// The band being dragged; while it is non-null, a new left press does not start another.
        /// </summary>
        private ChartStripLine zoomBand;
        private double rightMouseDownPosX = 0;
        private double rightMouseDownPosY = 0;
        private double leftMouseDownPosX = 0;
        private double leftMouseDownPosY = 0;
        /// <summary>
        /// Crosshair time (OLE Automation date) at the press, which is the fixed edge of the band.
        /// </summary>
        private double zoomAnchorX = 0;

        protected override void OnAttached()
        {
            // Mouse handlers are attached in the Loaded handler, not here.
            this.AssociatedObject.Loaded += AssociatedObject_Loaded;
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {

            try
            {
                this.AssociatedObject.MouseRightButtonDown += Chart_MouseRightButtonDown;
                this.AssociatedObject.MouseLeftButtonDown += Chart_MouseLeftButtonDown;
                this.AssociatedObject.MouseLeftButtonUp += Chart_MouseLeftButtonUp;
                this.AssociatedObject.MouseMove += Chart_MouseMove;
                this.AssociatedObject.MouseWheel += Chart_MouseWheel;
            }
            catch (Exception exc)
            {
                MessageBox.Show(string.Format("MouseEventsBehavior - exception occurred: {0}", exc.Message));
            }
        }

        void Chart_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            Brush fill = null;

            MelvaNiaView view = sender as MelvaNiaView;
            // Taken from the crosshair behavior, so the band starts at the time the crosshair
            // shows.
            double valX = view.CrosshairBehavior.valX;
            leftMouseDownPosX = e.GetPosition(view.HeatMap).X;
            leftMouseDownPosY = e.GetPosition(view.HeatMap).Y;

            try
            {
                // Adding the Stripline to the X axis
                if (zoomBand != null) return;
                zoomAnchorX = valX;
                fill = new SolidColorBrush(Colors.Cyan);
                fill.Opacity = 0.4;
                // With IsPixelWidth false the width is in axis units, here days of the OLE
                // Automation date; Chart_MouseMove grows it from 0.
                this.zoomBand = new ChartStripLine()
                {
                    Background = fill,
                    BorderBrush = new SolidColorBrush(Colors.Black),
                    BorderThickness = new Thickness(2),
                    Start = valX,
                    Width = 0,
                    IsPixelWidth = false
                };

                // Adding the strip line for selection
                view.HeatMap.PrimaryAxis.StripLines.Add(this.zoomBand);

                view.zoomInProgress = true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(string.Format("Exception Occurred: {0}", exc.Message));
            }
            //Focus on heat map view for keyboard events
            view.HeatMap.Focus();
            // Focus is taken after every press, even one that failed, so key events reach the heat
            // map.
            Keyboard.Focus(view.HeatMap);
        }

        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            // While a splitter is dragged, moves leave both the band and the focus alone.
            if (SplitterDragging.InProgress)
                return;

            MelvaNiaView view = sender as MelvaNiaView;

            double valX = view.CrosshairBehavior.valX;
           
            // (0,0) means no left press is tracked, so only focus is taken.
            if(leftMouseDownPosX == 0 && leftMouseDownPosY == 0)
            {
                //Focus on heat map view for keyboard events
                view.HeatMap.Focus();
                Keyboard.Focus(view.HeatMap);
                return;
            }
            
            if (Keyboard.Modifiers == ModifierKeys.Shift )
            {
                if(valX > 0)
                {
                }
            }
            else if (this.zoomBand != null)
            {
                double start = zoomAnchorX;
                double end = valX;
                // When the drag goes left of the press point, the band is flipped so Start stays
                // the smaller value and the press point becomes the end.
                if (valX <= zoomAnchorX)
                {
                    end = zoomAnchorX;
                    start = valX;
                }
                zoomBand.Start = start;

                // E.g. anchor 45000.50 with pointer 45000.40 gives Start 45000.40 and width 0.10,
                // never less than one second.
                double width = GetWidthFromEndMinusStart(start, end);
                zoomBand.Width = width;
            }
            //Focus on heat map view for keyboard events
            view.HeatMap.Focus();
            Keyboard.Focus(view.HeatMap);
        }

        private void Chart_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            // Cleared before the press check, so any release ends a splitter drag.
            SplitterDragging.InProgress = false;
            if (leftMouseDownPosX == 0 && leftMouseDownPosY == 0)
                return;

            MelvaNiaView view = sender as MelvaNiaView;
            HeatMapCrosshairBehavior behavior = view.CrosshairBehavior;

            double mouseX = e.GetPosition(view.HeatMap).X;
            double mouseY = e.GetPosition(view.HeatMap).Y;
            double valX = behavior.valX;

            var seriesRect = view.HeatMap.SeriesClipRect;
            // A release on or outside the plot edges cancels the zoom: the band is removed without
            // any regeneration.
            if (mouseX <= seriesRect.Left || mouseX >= seriesRect.Right || mouseY <= seriesRect.Top || mouseY >= seriesRect.Bottom)
            {
                if (this.zoomBand != null)
                {
                    view.HeatMap.PrimaryAxis.StripLines.Remove(this.zoomBand);
                    zoomBand = null;
                }
                return;
            }

            // Only horizontal travel counts; under MIN_ZOOM_DRAG_PIXELS it is a click, and the
            // band is dropped unless Shift is held.
            if (Math.Abs(mouseX - leftMouseDownPosX) < MIN_ZOOM_DRAG_PIXELS)
            {
                //Do nohting.Clik happened at same position or user not traveling beyond band width
                if (Keyboard.Modifiers != ModifierKeys.Shift && this.zoomBand != null)
                {
                    view.HeatMap.PrimaryAxis.StripLines.Remove(this.zoomBand);
                    zoomBand = null;
                }
            }
            else
            {
                if (this.zoomBand != null)
                {
                    Double end = valX;
                    double start = zoomAnchorX;
                    if (valX <= zoomAnchorX)
                    {
                        end = zoomAnchorX;
                        start = valX;
                    }
                    zoomBand.Start = start;

                    double width = GetWidthFromEndMinusStart(start, end);
                    zoomBand.Width = width;

                    // The band is taken off the axis first, but its Start and Width still give the
                    // zoom range.
                    view.HeatMap.PrimaryAxis.StripLines.Remove(this.zoomBand);
                    DateTime beginDate = DateTime.FromOADate(zoomBand.Start);
                    DateTime endDate = DateTime.FromOADate(zoomBand.Start + zoomBand.Width);
                    try
                    {
                        // A MemberAccessException from the regeneration is swallowed, so the drag
                        // state below is still reset.
                        AssociatedObject.ClearAndRegenerateHeatMap(beginDate, endDate, false);
                    }
                    catch (MemberAccessException)
                    {

                    }
                }
                zoomBand = null;
                view.zoomInProgress = false;
            }
            // Back to the (0,0) no-press state.
            leftMouseDownPosX = 0;
            leftMouseDownPosY = 0;

        }

        private void Chart_MouseRightButtonDown(object sender, MouseEventArgs e)
        {
            MelvaNiaView view = sender as MelvaNiaView;
            if (view != null)
            {
                rightMouseDownPosX = e.GetPosition(view.HeatMap).X;
                rightMouseDownPosY = e.GetPosition(view.HeatMap).Y;
                HeatMapCrosshairBehavior behavior = view.CrosshairBehavior;
                double valX = behavior.valX;
                double valY = behavior.valY;
                var seriesClipRect = view.HeatMap.SeriesClipRect;
                // Edges count as inside here, unlike the left-button release check.
                if (rightMouseDownPosX >= seriesClipRect.Left && rightMouseDownPosX <= seriesClipRect.Right
                    && rightMouseDownPosY >= seriesClipRect.Top && rightMouseDownPosY <= seriesClipRect.Bottom)
                {
                    // Invariant culture keeps '.' as the decimal mark so the comma only separates
                    // the values, e.g. "45000.25,12.5".
                    view.viewModel.AnnotationLocation = string.Format(CultureInfo.InvariantCulture, "{0},{1}", valX, valY);
                }
            }
        }

        private void Chart_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public void LoadSeriesIntoChart(DateTime beginXVal, DateTime endXVal)
        {
        }

        /// <summary>
        /// Width in OLE Automation days between start and end, floored at one second (1/86400 ≈
        /// 0.0000116 days). E.g. start 45000.0 and end 45000.000005 (about 0.43 s) give 0.0000116,
        /// while a 2-second span keeps its own width. Both callers pass start ≤ end.
        /// </summary>
        private double GetWidthFromEndMinusStart(double start, double end)
        {
            double width = 1;
            TimeSpan widthTS = TimeSpan.FromSeconds(width);
            DateTime startDate = DateTime.FromOADate(start);
            DateTime endDate = DateTime.FromOADate(end);
            width = Math.Abs(end - start);
            if (endDate < startDate + widthTS)
            {
                width = widthTS.TotalDays;
            }
            return width;
        }
    }
}
