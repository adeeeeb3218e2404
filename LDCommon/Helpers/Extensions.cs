using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Scrolls by a mouse-wheel delta: a positive delta (wheel away from the user) scrolls up.
        /// </summary>
        public static void ScrollToDelta(this ScrollViewer scrollViewer, int delta)
        {
            if (scrollViewer == null)
                return;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - delta);
        }
    }
}
