using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A "please wait" overlay. SetIsBusy lays it over the whole of a grid, above every child and
    /// taking the clicks, and takes it away again.
    /// </summary>
    public partial class LDBusyIndicator : UserControl
    {
        public LDBusyIndicator()
        {
            InitializeComponent();
        }

        public static void SetIsBusy(Grid grid, bool isBusy)
        {
            if (grid == null)
            {
                return;
            }

            var shown = grid.Children.OfType<LDBusyIndicator>().ToList();
            if (isBusy)
            {
                if (shown.Count == 0)
                {
                    var indicator = new LDBusyIndicator();
                    Grid.SetRowSpan(indicator, System.Math.Max(1, grid.RowDefinitions.Count));
                    Grid.SetColumnSpan(indicator, System.Math.Max(1, grid.ColumnDefinitions.Count));
                    Panel.SetZIndex(indicator, int.MaxValue);
                    grid.Children.Add(indicator);
                }
            }
            else
            {
                foreach (var indicator in shown)
                {
                    grid.Children.Remove(indicator);
                }
            }
        }
    }
}
