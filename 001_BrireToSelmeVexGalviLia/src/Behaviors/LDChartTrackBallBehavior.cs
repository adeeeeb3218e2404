using System;
using System.Linq;

using Syncfusion.UI.Xaml.Charts;
using System.Windows.Input;
using System.Windows;



using BrireTo.SelmeVex.GalviLia.ViewModels;



namespace BrireTo.SelmeVex.GalviLia.Behaviors
{
    public class LDChartTrackBallBehavior : ChartTrackBallBehavior
    {
        /// <summary>
        /// Written only by OnMouseMove. The arrow-key path declares locals of the same names and
        /// leaves these untouched.
        /// </summary>
        public double valX { get; set; }
        public double valY { get; set; }

        public Point LastCursorPos { get; set; }
        /// <summary>
        /// Static, shared by every instance. It is set by an arrow-key press, and the next
        /// OnMouseMove only clears it.
        /// </summary>
        static bool keyDownEventInProgress = false;

        static int loopCnt = 0;

        /// <summary>
        /// implementation of ctor
        /// </summary>
        public LDChartTrackBallBehavior()
        {
            valX = 0;
            valY = 0;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = true;  //  Need this to keep the textarea from getting moved when the
                                //  Right/Left Arrow keys are processed
        }

        /// <summary>
        /// Moves the trackball one data point per Right or Left press, only while the mouse is
        /// strictly inside the series area. e.Source must be the SfChart, and the DataContext an
        /// LDChartViewModel.
        /// </summary>
        public void ProcessRightLeftArrowKeys( KeyEventArgs e )
        {
            keyDownEventInProgress = true;  //  Custom test to know if we are in OnKeyDown or OnMouseMove

            SfChart chart = e.Source as SfChart;
            LDChartViewModel viewModel = this.ChartArea.DataContext as LDChartViewModel;
            Point mouseLocation = Mouse.GetPosition(chart);

            Rect bounds = chart.SeriesClipRect;
            if ( ( mouseLocation.X > bounds.Left ) && ( mouseLocation.X < bounds.Right ) &&
                    (mouseLocation.Y > bounds.Top ) && ( mouseLocation.Y < bounds.Bottom ) )
            {
                    if (e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Left)
                    {
                        Point mousePointerPosition = mouseLocation;
                        mousePointerPosition.X = mousePointerPosition.X - (chart.SeriesClipRect.Left);
                        mousePointerPosition.Y = mousePointerPosition.Y - (chart.SeriesClipRect.Top);

                        // Initialize the default, index moving function
                        if (index == -1)   
                        {
                            // The first press after a mouse move starts from the data point
                            // nearest the mouse.
                            if (e.Key == System.Windows.Input.Key.Right)
                                index = this.GetDataIndexOfCursor(chart, viewModel, mousePointerPosition) + 1; // Note: this does not modify mousePointerPosition's values as its value type
                            else
                                index = this.GetDataIndexOfCursor(chart, viewModel, mousePointerPosition) - 1; // Note: this does not modify mousePointerPosition's values as its value type
                        }
                        // Move to new values
                        else if( index >= 0 )
                        {
                            index = (e.Key == System.Windows.Input.Key.Right) ? index + 1 : index - 1;   // Note: this does not modify mousePointerPosition's values as its value type
                        }

                        // External validations 
                        index = index > viewModel.datalist.Count - 1 ? viewModel.datalist.Count - 1 : index;
                        // The index is clamped to the shorter of datalist and plotList[0], so
                        // stepping past either end holds the first or last point. If plotList[0]
                        // is empty the index is -1 and the lookup throws.
                        index = index < 0 ? 0 : index;
                        index = index >= viewModel.plotList[0].Count ? viewModel.plotList[0].Count - 1 : index;
                        // The point's data values are turned back into chart coordinates and fed
                        // to the trackball as if the pointer were there.
                        double pixelX = Math.Round( chart.ValueToPoint( chart.PrimaryAxis, viewModel.plotList[0][index].xDateTime.ToOADate() ), 12 );
                        double pixelY = Math.Round( chart.ValueToPoint( chart.SecondaryAxis, viewModel.plotList[0][index].yVal ), 5 );

                        Point pointerPosition = new Point(pixelX, pixelY);
                        this.OnPointerPositionChanged(pointerPosition);

                        loopCnt++;
                    }
            }

        }

        /// <summary>
        /// Implementation of GetDataIndexOfCursor
        /// </summary>
        private int GetDataIndexOfCursor( SfChart chart, LDChartViewModel viewModel, Point cursor)
        {
            double X = 0, Y = 0, stackedY = 0;
            int index = 0;
            this.ChartArea.Series[0].FindNearestChartPoint(cursor, out X, out Y, out stackedY);
            // Exact OA-date match against the nearest point of Series[0]. No match yields 0, the
            // first point. Duplicate times give the first.
            index = viewModel.plotList[0].Where(value => value.xDateTime.ToOADate() == X).Select(value => viewModel.plotList[0].IndexOf(value)).FirstOrDefault();
            if (index < 0) index = 0;
            if (index > viewModel.plotList[0].Count - 1) index = viewModel.plotList[0].Count - 1;

            return index;
        }



        // Override the getting of the cursor position
        private static int index = -1;
        protected override void OnPointerPositionChanged(Point point)
        {
            base.OnPointerPositionChanged(point);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (keyDownEventInProgress == false)
            {
                // index is static, so a mouse move over any chart resets arrow stepping for all.
                index = -1; // this gets set back to -1 because we have set our own cursor (by arrowing) and now we are back to a native cursor

                LDChartViewModel viewModel = this.ChartArea.DataContext as LDChartViewModel;
                if (viewModel != null)
                {
                    Point chart_point;
                    {
                        Point adornCanvasPoint = e.GetPosition(AdorningCanvas);
                        LastCursorPos = adornCanvasPoint;
                        // Offset by the series clip rect, the same offset the arrow-key path
                        // applies.
                        chart_point = new Point((adornCanvasPoint.X - ChartArea.SeriesClipRect.Left), adornCanvasPoint.Y - ChartArea.SeriesClipRect.Top);
                    }
                    // Twelve decimals of an OA day is about 86 ns, and Y keeps 5 decimals.
                    valX = Math.Round(ChartArea.PointToValue(ChartArea.PrimaryAxis, chart_point), 12); ;
                    valY = Math.Round(ChartArea.PointToValue(ChartArea.SecondaryAxis, chart_point), 5);

                    viewModel.RawMousePoint = valX.ToString();

                    base.OnMouseMove(e);

                    // Read only after the base handler has run for this move. When PointInfos is
                    // empty, DateTimeMousePoint keeps its last value.
                    if (PointInfos.Count > 0)
                        viewModel.DateTimeMousePoint = PointInfos[0].ValueX;
                }
            }
            else
            {
                keyDownEventInProgress = false;  // Done handling on key down event
            }
        }

    }
}
