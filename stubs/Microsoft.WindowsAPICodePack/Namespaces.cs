// Stand-in for Microsoft.WindowsAPICodePack (shell dialogs). G4 imports three of its namespaces
// (MeterViewModel.9.cs, XlsxFileView.xaml.cs) but uses none of their types, so this stand-in holds only
// internal markers that let the imports resolve.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    internal static class NamespaceMarker
    {
    }
}
