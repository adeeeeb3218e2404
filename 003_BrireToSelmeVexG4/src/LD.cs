/*
 * Two display enums: ViewHistory picks Normal or CalCheck, and ShowMeter picks All or One.
 */
using System.Windows;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4 {
    public enum ViewHistory
    {
        Normal,
        CalCheck,
    }

    public enum ShowMeter {
        All,
        One,
    }
}
