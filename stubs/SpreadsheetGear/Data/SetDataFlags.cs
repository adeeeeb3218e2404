// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): the namespace SpreadsheetGear.Data,
// which G4 imports (MeterViewModel.9.cs) but whose members it does not use; this one type lets the
// import resolve.
namespace SpreadsheetGear.Data
{
    /// <summary>Options for copying data tables into ranges.</summary>
    public enum SetDataFlags
    {
        None = 0
    }
}
