/*
 * Drives the heat map's trackball readout. As the pointer moves, it turns the pointer position
 * into a time index and a band row, looks up that cell in the view model's interval data and
 * writes the value into the legend text. The Left and Right arrow keys, passed in through
 * ProcessRightLeftArrowKeys, instead step the trackball one time stamp at a time. Both paths share
 * static state: index holds the arrow-key position and every real mouse move resets it to -1,
 * while keyDownEventInProgress keeps the arrow key's own pointer update from causing that reset.
 * valX and valY keep the last pointer position in axis values, and MouseEventsBehavior reads them
 * for its zoom band and annotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using Syncfusion.UI.Xaml.Charts;

namespace BrireTo.SelmeVex.MelvaNia.Behaviors
{
    public class HeatMapCrosshairBehavior : ChartTrackBallBehavior
    {
        /// <summary>
        /// Primary axis value under the pointer as an OLE Automation date, set by OnMouseMove;
        /// MouseEventsBehavior uses it as a zoom band edge.
        /// </summary>
        public double valX { get; set; }

        /// <summary>
        /// Secondary axis value under the pointer, rounded to five decimals; OnMouseMove also
        /// derives the band row from it.
        /// </summary>
        public double valY { get; set; }

        /// <summary>
        /// Static, like the two fields below, so every instance of this behavior shares it.
        /// </summary>
        static bool keyDownEventInProgress = false;
        static int loopCnt = 0;
        /// <summary>
        /// -1 means no arrow-key position is held, so the next arrow press starts from the time
        /// under the cursor.
        /// </summary>
        static int index = -1;

        // Constructor
        public HeatMapCrosshairBehavior()
        {
            valX = 0;
            valY = 0;
        }

        /// <summary>
        /// Marks every key event handled; arrow stepping happens only through
        /// ProcessRightLeftArrowKeys.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
        }

        public void ProcessRightLeftArrowKeys(KeyEventArgs e)
        {
            // While set, this makes OnMouseMove return early, so the pointer update below does not
            // reset the arrow key index.
            keyDownEventInProgress = true;
            Point mousepoint = new Point(0, 0);

            var chart = e.Source as SfChart;
            var viewModel = ChartArea.DataContext as MelvaNiaViewModel;

            // Read relative to the chart so it can be tested against SeriesClipRect.
            var mousePosition = System.Windows.Input.Mouse.GetPosition(chart);
            var seriesClipRect = chart.SeriesClipRect;
            // Strict comparisons: a cursor lying exactly on the plot edge makes the key do
            // nothing.
            if ((mousePosition.X > seriesClipRect.Left && mousePosition.X < seriesClipRect.Right) &&
                (mousePosition.Y > seriesClipRect.Top && mousePosition.Y < seriesClipRect.Bottom))
            {
                if (e.Key == Key.Right || e.Key == Key.Left)
                {
                    // Shifted into plot-area coordinates, the same origin OnMouseMove uses before
                    // calling PointToValue.
                    mousePosition.X = mousePosition.X - 
                        chart.SeriesClipRect.Left;
                    mousePosition.Y = mousePosition.Y - 
                        chart.SeriesClipRect.Top;
                    // On the first press after a mouse move, the step starts from the cursor's
                    // time index, e.g. cursor on index 5 plus Right gives 6; later presses step
                    // from the stored index.
                    if (index == -1)
                    {
                        if (e.Key == Key.Right)
                            index = GetDataIndexOfCursor(chart, viewModel, mousePosition) + 1;
                        else
                            index = GetDataIndexOfCursor(chart, viewModel, mousePosition) - 1;
                    }
                    else if (index >= 0)
                    {
                        index = e.Key == Key.Right ? index + 1 : index - 1;
                    }
                    // The index is clamped to the time stamps; the pointer goes to that time, on
                    // the band row under the cursor.
                    index = index < 0 ? 0 : index;
                    index = index >= viewModel.H200Data.Count ? viewModel.H200Data.Count - 1 : index;
                    // ValueToPoint turns that time stamp back into a pixel X, so the trackball
                    // lands exactly on a sample rather than between samples.
                    double mouseX = chart.ValueToPoint(chart.PrimaryAxis, viewModel.H200Data[index].TimeStamp.ToOADate());
                    double mouseY = mousePosition.Y;

                    mousepoint = new Point(mouseX, mouseY);
                    // Hands the computed point to the base trackball as if the pointer had moved
                    // there.
                    OnPointerPositionChanged(mousepoint);
                    loopCnt++;
                }
            }
            // Cleared again so the next real mouse move resets index.
            keyDownEventInProgress = false;
        }

        /// <summary>
        /// The time index under the cursor, found as OnMouseMove finds it: the heat map chart has
        /// no series to search for a nearest point.
        /// </summary>
        int GetDataIndexOfCursor(SfChart chart, MelvaNiaViewModel viewModel, Point cursor)
        {
            // The pixel X becomes an OLE Automation date and is rounded to the whole second before
            // the search; the result is not clamped here, the caller clamps it.
            double x = ChartArea.PointToValue(ChartArea.PrimaryAxis, cursor);
            int index = FindIndexOfValue(viewModel.H200Data, RoundToSeconds(DateTime.FromOADate(x)));
            return index;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (keyDownEventInProgress)
                return;
            // Any real pointer move drops the arrow-key position.
            index = -1;

            var viewModel = ChartArea.DataContext as MelvaNiaViewModel;

            // Without a MelvaNiaViewModel as DataContext the readout is left unchanged.
            if (viewModel != null)
            {
                // Any failure in the lookup, such as an index outside a band array, is only
                // logged, and the legend keeps its previous text.
                try
                {
                    Point mousepoint = e.GetPosition(AdorningCanvas);

                    mousepoint = new Point(mousepoint.X - ChartArea.SeriesClipRect.Left,
                                                    mousepoint.Y - ChartArea.SeriesClipRect.Top);
                    valX = ChartArea.PointToValue(ChartArea.PrimaryAxis, mousepoint);
                    valY = System.Math.Round(ChartArea.PointToValue(ChartArea.SecondaryAxis, mousepoint), digits: 5);

                    // Rounded to the nearest second because FindIndexOfValue compares time stamps
                    // exactly.
                    DateTime pointerTime = RoundToSeconds(DateTime.FromOADate(valX));
                    int startIndex = 0;

                    int xIndex = FindIndexOfValue(viewModel.H200Data, pointerTime, startLooking: startIndex);
                    xIndex = xIndex < 0 ? 0 : xIndex;
                    xIndex = xIndex >= viewModel.H200Data.Count - 1 ? viewModel.H200Data.Count - 1 : xIndex;
                    // Band row on a log scale, 10·log10(valY) + 4 rounded; for Full it is then
                    // scaled by 0.3324, offset by 0.1576 and truncated. E.g. valY 100 gives 24,
                    // and for Full 24 · 0.3324 + 0.1576 = 8.1352, so row 8.
                    int yIndex = (int)System.Math.Round((10 * System.Math.Log10(valY) + 4));
                    if (viewModel.ObaTypeSelected == ObaType.Full)
                    {
                        yIndex = (int)((.3324 * yIndex) + .1576);
                    }
                    // Rows are clamped to 0..12 for Full and to 0..38 otherwise, the ranges
                    // FindMagnitude then indexes with.
                    yIndex = yIndex < 0 ? 0 : yIndex;
                    if (viewModel.ObaTypeSelected == ObaType.Full)
                    {
                        yIndex = yIndex >= 13 ? 12 : yIndex;
                    }
                    else
                    {
                        yIndex = yIndex >= 39 ? 38 : yIndex;
                    }
                    double magnitude = FindMagnitude(viewModel, xIndex, yIndex);
                    // The unrounded OLE Automation date, as text.
                    viewModel.RawMousePoint = valX.ToString();
                    // The legend reads as "name: value units", with the value formatted by
                    // GetFiveCharString.
                    viewModel.LegendText = string.Format("{0}: {1} {2}", viewModel.SeriesName, GetFiveCharString(magnitude), viewModel.ZAxisUnits);
                    // PointInfos is empty while the trackball holds no point, so both uses are
                    // guarded.
                    if (PointInfos.Count > 0)
                        PointInfos[0].Series.Label = viewModel.LegendText;
                    if (PointInfos.Count > 0)
                        viewModel.DateTimeMousePoint = PointInfos[0].ValueX;
                }
                catch (Exception exc)
                {
                    ConsoleHelper.WriteLine(string.Format("Exception in OnMouseMove() [CustomHeatMapCrosshairBehavior.cs] Message: {0}",
                                                exc.Message));
                }
            }
        }

        /// <summary>
        /// Reads one cell. The band array comes from ObaTypeSelected (FullOba for Full, otherwise
        /// ThirdOba), the member from SelectedAxis, and RMS or peak from SeriesName. An axis
        /// outside the four cases leaves 0, and OnMouseMove clamps both indexes before the call.
        /// </summary>
        private static double
        FindMagnitude(MelvaNiaViewModel viewModel, int timeIndex, int freqIndex)
        {
            double retVal = 0;
            var h2Data = viewModel.H200Data[timeIndex] as H2IntervalData;
            if (viewModel.ObaTypeSelected == ObaType.Full)
            {
                switch (viewModel.SelectedAxis)
                {
                    case LDAxis.X:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.FullOba[freqIndex].RmsX
                                        : h2Data.FullOba[freqIndex].PeakX;
                        break;
                    case LDAxis.Y:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.FullOba[freqIndex].RmsY
                                        : h2Data.FullOba[freqIndex].PeakY;
                        break;
                    case LDAxis.Z:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.FullOba[freqIndex].RmsZ
                                        : h2Data.FullOba[freqIndex].PeakZ;
                        break;
                    case LDAxis.Combined:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.FullOba[freqIndex].RmsSum
                                        : h2Data.FullOba[freqIndex].PeakSum;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (viewModel.SelectedAxis)
                {
                    case LDAxis.X:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.ThirdOba[freqIndex].RmsX
                                    : h2Data.ThirdOba[freqIndex].PeakX;
                        break;
                    case LDAxis.Y:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.ThirdOba[freqIndex].RmsY
                                    : h2Data.ThirdOba[freqIndex].PeakY;
                        break;
                    case LDAxis.Z:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.ThirdOba[freqIndex].RmsZ
                                    : h2Data.ThirdOba[freqIndex].PeakZ;
                        break;
                    case LDAxis.Combined:
                        retVal = (viewModel.SeriesName == SeriesName.RMS) ? h2Data.ThirdOba[freqIndex].RmsSum
                                    : h2Data.ThirdOba[freqIndex].PeakSum;
                        break;
                }
            }
            // Negative values are shown as 0.
            retVal = retVal < 0 ? 0 : retVal;
            return retVal;
        }

        /// <summary>
        /// Linear scan over adjacent pairs for the first time stamp at or after val, assuming time
        /// stamps ascend. With samples at 10:00:00 and 10:00:05, val 10:00:00 gives 0 and 10:00:03
        /// gives 1. A val before data[startLooking] or after the last sample matches no pair and
        /// yields lastIndex; an empty list gives -1.
        /// </summary>
        private int FindIndexOfValue(List<SelmeVex.LDCommon.Legacy.H1IntervalData> data, 
                                            DateTime val, int startLooking = 0)
        {
            bool found = false;
            int foundIndex = -1;

            int lastIndex = data.Count() - 1;
            int result1 = 0;
            int result2 = 0;
            for (int i = startLooking; i < lastIndex; i++)
            {
                result1 = DateTime.Compare(val, data[i].TimeStamp);
                result2 = DateTime.Compare(val, data[i + 1].TimeStamp);
                if (result1 == 0 && result2 < 0)
                {
                    foundIndex = i;
                    found = true;
                    break;
                }
                else if (result1 == 1 && result2 <= 0)
                {
                    foundIndex = i + 1;
                    found = true;
                    break;
                }
            }
            if (!found)
                foundIndex = lastIndex;
            return foundIndex;
        }

        /// <summary>
        /// Nearest whole second with halves rounded up: 12:00:00.499 becomes 12:00:00 and
        /// 12:00:00.500 becomes 12:00:01.
        /// </summary>
        private DateTime RoundToSeconds(DateTime value)
        {
            //---- round milliseconds up to whole secs -------- 
            value = value.AddMilliseconds(500);
            // remove the milliseconds
            return value.AddMilliseconds(-value.Millisecond);
        }

        /// <summary>
        /// Fixed-point text whose decimals shrink as the value grows, e.g. 3.14159 gives "3.1416"
        /// and 123.456 gives "123.46". Values of 100000 or more, and NaN, pass every branch and
        /// give an empty string.
        /// </summary>
        private string GetFiveCharString(double value)
        {
            string retVal = string.Empty;
            if (value < 0)
            {
                retVal = value.ToString("0.00000");
            }
            else if (value < 10)
            {
                retVal = value.ToString("0.0000");
            }
            else if (value < 100)
            {
                retVal = value.ToString("00.000");
            }
            else if (value < 1000)
            {
                retVal = value.ToString("000.00");
            }
            else if (value < 10000)
            {
                retVal = value.ToString("0000.0");
            }
            else if (value < 100000)
            {
                retVal = value.ToString("000000");
            }
            return retVal;
        }
    }
}
