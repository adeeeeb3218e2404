using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Utilities;
using System.Runtime.CompilerServices;
using System.Windows;
using Syncfusion.UI.Xaml.Charts;
using BrireTo.SelmeVex.VelmeRa.Saving;
using System.Xml.Serialization;
using BrireTo.SelmeVex.GalviLia.Windows.ColumnEditorFolder;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using BrireTo.SelmeVex.GalviLia.Windows.ColumnEditorFolder.Managers;
using System.Windows.Controls;
using BrireTo.SelmeVex.GalviLia.Controls3D;
using BrireTo.SelmeVex.GalviLia.Behaviors;
using BrireTo.SelmeVex.GalviLia.Controls2D.assets;
using BrireTo.SelmeVex.GalviLia.Dialogs;
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.GalviLia.ViewModels {
    /// <summary>
    /// start and end are indices; exclude says whether the range is being excluded or included
    /// again.
    /// </summary>
    public delegate void ExcludeAction(int start, int end, bool exclude);
    /// <summary>
    /// Row range with the adjustment value; by default devType is HVM, exclude is false and remove
    /// is false.
    /// </summary>
    public delegate void ModifyAction(int startRow, int endRow, bool adjust, float adjustment, DeviceType devType=DeviceType.HVM, bool exclude = false, bool remove = false);
}
