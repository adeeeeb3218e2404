// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): the namespace SpreadsheetGear.Data.
// G4 imports it (MeterViewModel.9.cs) but uses none of its types; this internal marker only lets the
// import resolve.
namespace SpreadsheetGear.Data
{
    internal static class NamespaceMarker
    {
    }
}
