namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>The program's colour theme; its name is what Options\ColorTheme stores.</summary>
    public enum ColorTheme
    {
        Light = 0,
        Dark
    }
}
