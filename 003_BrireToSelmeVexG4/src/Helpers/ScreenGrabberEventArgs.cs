/*
 * Event data holding one settable boolean named MaximizeSG.
 */
using System;

namespace BrireTo.SelmeVex.G4.Helpers
{
    public class ScreenGrabberEventArgs :  EventArgs
    {
        public bool MaximizeSG { get; set; }
    }
}
