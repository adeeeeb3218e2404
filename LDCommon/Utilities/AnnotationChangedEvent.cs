using System;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>
    /// Raised by a chart view when its notes change, so every other view of the record redraws them.
    /// </summary>
    public delegate void AnnotationChangedEvent(object sender, AnnotationChangedEventArgs e);

    public class AnnotationChangedEventArgs : EventArgs
    {
        public AnnotChange noteChange { get; set; }
    }
}
