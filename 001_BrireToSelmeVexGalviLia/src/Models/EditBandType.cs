/*
 * Kinds of edit band, with eExcludeData another name for Exclusion.
 */
using Syncfusion.UI.Xaml.Charts;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace BrireTo.SelmeVex.GalviLia.Models {
    public enum EditBandType {
        Exclusion = 0,
        Adjustment = 1,
        eExcludeData = Exclusion
    }
}
