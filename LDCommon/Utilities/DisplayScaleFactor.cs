namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>Windows display scaling: 100 %, 125 % and 150 % or more.</summary>
    public enum DisplayScaleFactor
    {
        NormalDpi = 0,
        MediumDpi,
        LargeDpi
    }
}
