// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): SpreadsheetGear.Shapes. A plain
// stand-in: pictures and charts placed on a worksheet are kept in a list with their position and size
// (in points); they are not drawn and not written to the file.
using System.Collections.Generic;
using SpreadsheetGear.Charts;

namespace SpreadsheetGear.Shapes
{
    public interface IShapes
    {
        int Count { get; }

        IShape this[int index] { get; }

        IShape AddPicture(string fileName, double left, double top, double width, double height);

        IShape AddChart(double left, double top, double width, double height);
    }

    public interface IShape
    {
        /// <summary>The chart of a chart shape; null for a picture.</summary>
        IChart Chart { get; }

        void Delete();
    }

    internal sealed class ShapeCollection : IShapes
    {
        private readonly List<Shape> shapes = new List<Shape>();
        private readonly IWorksheet sheet;
        private int created;

        internal ShapeCollection(IWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public int Count
        {
            get { return shapes.Count; }
        }

        public IShape this[int index]
        {
            get { return shapes[index]; }
        }

        public IShape AddPicture(string fileName, double left, double top, double width, double height)
        {
            // The file is only remembered by name and never opened, so a missing or unreadable
            // image gives no error here, while SpreadsheetGear reads the image when the picture is
            // added.
            return Add(new Shape(this, "Picture " + ++created, left, top, width, height, null, fileName));
        }

        public IShape AddChart(double left, double top, double width, double height)
        {
            return Add(new Shape(this, "Chart " + ++created, left, top, width, height, new Chart(sheet), null));
        }

        private Shape Add(Shape shape)
        {
            shapes.Add(shape);
            return shape;
        }

        internal void Remove(Shape shape)
        {
            shapes.Remove(shape);
        }
    }

    internal sealed class Shape : IShape
    {
        private readonly ShapeCollection owner;

        internal Shape(ShapeCollection owner, string name, double left, double top, double width, double height, IChart chart, string fileName)
        {
            this.owner = owner;
            Name = name;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Chart = chart;
            FileName = fileName;
        }

        internal string Name { get; }

        internal double Left { get; }

        internal double Top { get; }

        internal double Width { get; }

        internal double Height { get; }

        public IChart Chart { get; }

        internal string FileName { get; }

        public void Delete()
        {
            owner.Remove(this);
        }
    }
}
