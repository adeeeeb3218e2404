// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): SpreadsheetGear.Charts. A plain
// stand-in: a chart keeps its type, title, axes and one series per column (or row) of its source data,
// and draws nothing.
using System.Collections.Generic;

namespace SpreadsheetGear.Charts
{
    /// <summary>
    /// Only one chart type, XY scatter with lines and no markers, is declared here, where
    /// SpreadsheetGear's ChartType lists many chart types.
    /// </summary>
    public enum ChartType
    {
        XYScatterLinesNoMarkers
    }

    /// <summary>
    /// Only the value axis is declared in this stub, unlike SpreadsheetGear, whose AxisType also
    /// names the category and series axes.
    /// </summary>
    public enum AxisType
    {
        Value
    }

    /// <summary>Whether the series of the source data run down columns or along rows.</summary>
    public enum RowCol
    {
        /// <summary>
        /// Only Columns is declared in this stub; SpreadsheetGear's RowCol also has Rows.
        /// </summary>
        Columns
    }

    public interface IChart
    {
        ChartType ChartType { get; set; }

        bool HasTitle { get; set; }

        IChartTitle ChartTitle { get; }

        ISeriesCollection SeriesCollection { get; }

        IAxes Axes { get; }

        /// <summary>Takes the series from the range: the first column holds the x values, every
        /// further column is one series.</summary>
        void SetSourceData(IRange source, RowCol rowCol);
    }

    public interface IChartTitle
    {
        string Text { get; set; }

        IFont Font { get; }
    }

    public interface ISeriesCollection
    {
        ISeries this[int index] { get; }
    }

    public interface ISeries
    {
        bool HasDataLabels { get; set; }
    }

    public interface IAxes
    {
        IAxis this[AxisType axisType] { get; }
    }

    public interface IAxis
    {
        bool HasTitle { get; set; }

        IAxisTitle AxisTitle { get; }

        bool HasMajorGridlines { get; set; }
    }

    public interface IAxisTitle
    {
        string Text { get; set; }
    }

    internal sealed class Chart : IChart, IAxes, ISeriesCollection
    {
        private readonly List<Series> series = new List<Series>();
        private readonly Dictionary<AxisType, Axis> axes = new Dictionary<AxisType, Axis>();

        internal Chart(IWorksheet sheet)
        {
            Sheet = sheet;
        }

        internal IWorksheet Sheet { get; }

        internal IRange Source { get; private set; }

        public ChartType ChartType { get; set; }

        public bool HasTitle { get; set; }

        public IChartTitle ChartTitle { get; } = new Title();

        public ISeriesCollection SeriesCollection
        {
            get { return this; }
        }

        public IAxes Axes
        {
            get { return this; }
        }

        ISeries ISeriesCollection.this[int index]
        {
            get { return series[index]; }
        }

        IAxis IAxes.this[AxisType axisType]
        {
            get
            {
                if (!axes.TryGetValue(axisType, out Axis axis))
                {
                    axis = new Axis();
                    axes[axisType] = axis;
                }
                return axis;
            }
        }

        /// <summary>
        /// The rowCol argument is ignored here: series are always read down columns, each named by
        /// the text in the source's first row.
        /// </summary>
        public void SetSourceData(IRange source, RowCol rowCol)
        {
            Source = source;
            series.Clear();
            int columns = ((Range)source).ColumnCount;
            for (int c = 1; c < columns; c++)
            {
                string name = source[0, c].Text;
                series.Add(new Series(string.IsNullOrEmpty(name) ? "Series" + c : name));
            }
        }

        private sealed class Title : IChartTitle
        {
            public string Text { get; set; }

            public IFont Font { get; } = new PlainFont();
        }

        private sealed class Series : ISeries
        {
            internal Series(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public bool HasDataLabels { get; set; }
        }

        private sealed class Axis : IAxis, IAxisTitle
        {
            public bool HasTitle { get; set; }

            public IAxisTitle AxisTitle
            {
                get { return this; }
            }

            public bool HasMajorGridlines { get; set; }

            public string Text { get; set; }
        }
    }
}
