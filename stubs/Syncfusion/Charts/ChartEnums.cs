// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): the enumerations the parts use.
namespace Syncfusion.UI.Xaml.Charts
{
    /// <summary>
    /// Whether an annotation's X1/X2/Y1/Y2 are axis values or pixels.
    /// </summary>
    public enum CoordinateUnit
    {
        Axis
    }

    /// <summary>
    /// Where an annotation opens its tooltip.
    /// </summary>
    public enum ToolTipLabelPlacement
    {
        Left,
        Right,
        Top,
        OnTop
    }

    public enum ChartSymbol
    {
        InvertedTriangle
    }

    public enum ChartColorPalette
    {
        Metro,
        Custom
    }
}
