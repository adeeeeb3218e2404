/*
 * Zooms or pans the chart's range navigator, where ZoomFactor is the visible fraction of the full
 * time range and ZoomPosition is the fraction at which the visible part starts, then redraws the
 * view. A positive direction zooms in or moves later, a negative one zooms out or moves earlier,
 * and zero does nothing.
 */
using BrireTo.SelmeVex.GalviLia.Views;
using Syncfusion.UI.Xaml.Charts;
using System;

namespace BrireTo.SelmeVex.GalviLia.Utilities
{
    public class ZoomPanUtility
    {
        private const double SCROLL_FACTOR = .05;
        private const double ZOOM_FACTOR = .8;

        public static void ZoomAndPan(LDChartView view, DateTime fullRangeStartTime, DateTime fullRangeEndTime, int zoomPanDirection, bool zoom = false)
        {
            if (view != null && zoomPanDirection != 0)
            {
                if (zoom)
                {
                    if (zoomPanDirection < 0 && view.RangeNavigator.ZoomFactor == 1 && view.RangeNavigator.ZoomPosition == 0)
                        return;
                    if (zoomPanDirection > 0 && view.RangeNavigator.ZoomFactor < .000125)
                        return;

                    TimeSpan timeSpan = fullRangeEndTime.Subtract(fullRangeStartTime);
                    int delta = timeSpan.Days;
                    // The fallback centre counts whole days only: a 9-day range puts it 4 days
                    // before the end.
                    DateTime mid = fullRangeEndTime.AddDays(-1 * (delta / 2));
                    try
                    {
                        // The track ball's last mouse X value replaces the fallback when it
                        // converts to a date.
                        mid = DateTime.FromOADate(view.TrackBallBehavior.valX);
                    }
                    catch { }
                    double zoomFactor = zoomPanDirection > 0 ? view.RangeNavigator.ZoomFactor * ZOOM_FACTOR : view.RangeNavigator.ZoomFactor / ZOOM_FACTOR;
                    // Keeps the centre at the same fraction of the window as of the full range: a
                    // centre at 0.5 with a factor of 0.8 gives a position of 0.1, showing 0.1 to
                    // 0.9.
                    double zoomPosition = (mid - fullRangeStartTime).TotalSeconds * (1 - zoomFactor) / (fullRangeEndTime - fullRangeStartTime).TotalSeconds;
                    view.RangeNavigator.ZoomFactor = zoomFactor;
                    view.RangeNavigator.ZoomPosition = zoomPosition;
                }
                else
                {
                    if (zoomPanDirection < 0 && view.RangeNavigator.ZoomPosition == 0)
                        return;
                    if (zoomPanDirection > 0 && view.RangeNavigator.ZoomPosition == 1 - view.RangeNavigator.ZoomFactor)
                        return;
                    // Moves by 5% of the visible width per step, so a factor of 0.2 at position
                    // 0.3 moves to 0.31, then clamps the result between 0 and 1 minus the factor.
                    double scrollpos = view.RangeNavigator.ZoomPosition + (SCROLL_FACTOR * view.RangeNavigator.ZoomFactor * zoomPanDirection);
                    scrollpos = zoomPanDirection > 0 && scrollpos > 1 - view.RangeNavigator.ZoomFactor ? 1 - view.RangeNavigator.ZoomFactor : scrollpos;
                    view.RangeNavigator.ZoomPosition = zoomPanDirection < 0 && scrollpos < 0 ? 0 : scrollpos;
                }
                view.UpdateChart();
            }
        }
    }
}
