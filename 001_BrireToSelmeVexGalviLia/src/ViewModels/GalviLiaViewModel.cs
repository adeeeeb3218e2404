/*
 * Declares two delegate types that take row ranges: ExcludeAction takes start, end and one flag,
 * and ModifyAction adds an adjustment value and flags.
 */
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Utilities;
using System.Runtime.CompilerServices;
using System.Windows;
using Syncfusion.UI.Xaml.Charts;
using System.Xml.Serialization;
using System.Windows.Controls;
using BrireTo.SelmeVex.GalviLia.Behaviors;
using BrireTo.SelmeVex.GalviLia.Dialogs;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.GalviLia.ViewModels {
    public delegate void ExcludeAction(int start, int end, bool exclude);
    /// <summary>
    /// The last three parameters default to DeviceType.Hvm and false, so callers can pass only four
    /// arguments.
    /// </summary>
    public delegate void ModifyAction(int startRow, int endRow, bool adjust, float adjustment, DeviceType devType=DeviceType.Hvm, bool exclude = false, bool remove = false);
}
