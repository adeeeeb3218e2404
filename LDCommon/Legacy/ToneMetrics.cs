namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The overlays drawn for one tone: its critical band, its regression line and its centre.
    /// </summary>
    public class ToneMetrics
    {
        public TonePlot CritBand { get; set; }
        public TonePlot RegLine { get; set; }
        public TonePlot CenterFrq { get; set; }
    }
}
