// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): DoubleRange.
namespace Syncfusion.UI.Xaml.Charts
{
    /// <summary>
    /// A range of axis values; Delta is End - Start.
    /// </summary>
    public struct DoubleRange
    {
        public DoubleRange(double start, double end)
        {
            Start = start;
            End = end;
        }

        public double Start { get; }

        public double End { get; }

        public double Delta
        {
            get { return End - Start; }
        }

        public bool IsEmpty
        {
            get { return double.IsNaN(Start) || double.IsNaN(End); }
        }

        public static DoubleRange Empty
        {
            get { return new DoubleRange(double.NaN, double.NaN); }
        }
    }
}
