using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace BrireTo.SelmeVex.GalviLia.Dialogs
{
    /// <summary>
    /// Keeps the mouse pointer inside an element while a band is dragged out on the chart.
    /// </summary>
    public static class WinAPI
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ClipCursor(ref RECT rect);

        [DllImport("user32.dll", EntryPoint = "ClipCursor", SetLastError = true)]
        private static extern bool ClipCursorRelease(IntPtr rect);

        /// <summary>
        /// Confines the pointer to the element's area on the screen until ReleaseMouse.
        /// </summary>
        public static void ConfineMouse(FrameworkElement element)
        {
            if (element == null || PresentationSource.FromVisual(element) == null)
                return;

            Point topLeft = element.PointToScreen(new Point(0, 0));
            Point bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            var rect = new RECT
            {
                Left = (int)Math.Floor(Math.Min(topLeft.X, bottomRight.X)),
                Top = (int)Math.Floor(Math.Min(topLeft.Y, bottomRight.Y)),
                Right = (int)Math.Ceiling(Math.Max(topLeft.X, bottomRight.X)),
                Bottom = (int)Math.Ceiling(Math.Max(topLeft.Y, bottomRight.Y))
            };
            ClipCursor(ref rect);
        }

        /// <summary>
        /// Lets the pointer move over the whole screen again.
        /// </summary>
        public static void ReleaseMouse()
        {
            ClipCursorRelease(IntPtr.Zero);
        }
    }
}
