namespace BrireTo.SelmeVex.LDCommon.Graphics
{
    /// <summary>
    /// Home of the shared colour-map helpers. G4's XlsxFileView imports it with "using static"
    /// and calls none of its members, so it holds none.
    /// </summary>
    public static class ColorMap
    {
    }
}
