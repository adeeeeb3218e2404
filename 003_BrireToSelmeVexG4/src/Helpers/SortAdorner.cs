/*
 * Paints a small black triangle near the right edge of the adorned element, pointing up for
 * ascending and down for descending. Direction is fixed at construction, so showing a changed sort
 * needs a new adorner.
 */
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media;

using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Helpers
{
    public class SortAdorner : Adorner
    {
        public ListSortDirection Direction { get; private set; }
        /// <summary>
        /// Both triangles are 10 units wide and 5 tall and are shared by all instances.
        /// </summary>
        private static readonly Geometry _AscGeometry = Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");
        private static readonly Geometry _DescGeometry = Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

        public SortAdorner(UIElement element, ListSortDirection dir) : base(element)
        {
            this.Direction = dir;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Elements narrower than 20 get no arrow.
            if (AdornedElement.RenderSize.Width < 20)
                return;

            // The triangle sits 5 units in from the right edge with its height centred; a 100 by
            // 25 element gets offset (85, 10), which Pop undoes.
            drawingContext.PushTransform(new TranslateTransform(AdornedElement.RenderSize.Width - 15,
                (AdornedElement.RenderSize.Height - 5) / 2));

            drawingContext.DrawGeometry(Brushes.Black, null, this.Direction == ListSortDirection.Ascending ? _AscGeometry : _DescGeometry);

            drawingContext.Pop();
        }
    }
}
