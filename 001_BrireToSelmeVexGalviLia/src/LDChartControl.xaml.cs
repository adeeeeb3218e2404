/*
 * A WPF user control that turns an HvmRecord and its time-history data into a chart view placed in
 * a caller's grid. The constructor stores the record and sets default units and band editing. The
 * caller then sets the public properties and calls BuildChart. BuildChart builds the view model
 * and view, turns each of the record's edit bands into a shaded, labelled strip line, and adds the
 * view to the grid. SaveTimeHistoryPlotToImage works only after BuildChart has set LdChartView.
 */
namespace BrireTo.SelmeVex.GalviLia
{
    #region USING

    using BrireTo.SelmeVex.GalviLia.Models;
    using BrireTo.SelmeVex.GalviLia.ViewModels;
    using BrireTo.SelmeVex.GalviLia.Views;
    using BrireTo.SelmeVex.LDCommon.Legacy;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Controls.Primitives;
    using Syncfusion.UI.Xaml.Charts;

    #endregion USING

    public partial class LDChartControl : UserControl
    {
        #region PUBLIC PROPERTIES

        /// <summary>
        /// Stays null until BuildChart assigns it, so anything that uses it must run after
        /// BuildChart.
        /// </summary>
        public LDChartView            LdChartView;
        public ImageBrush             LdChartBackground { get; set; }
        public List<TimeHistPointModel> TimeHistoryData { get; set; }
        public List<string>             SeriesNames     { get; set; }        
        public string                 XAxisUnits        { get; set; }        
        public string                 YAxisUnits        { get; set; }        
        public bool                   AllowEditBands    { get; set; }

        #endregion PUBLIC PROPERTIES

        #region PRIVATE PROPERTIES

        /// <summary>
        /// Shared by all instances, unlike the per-control id below.
        /// </summary>
        private static int count;

        private HvmRecord _record;

        /// <summary>
        /// Each new control takes the current shared count as its id and then increments it, so ids
        /// run 0, 1, 2 in creation order.
        /// </summary>
        private int id = count++;

        #endregion PRIVATE PROPERTIES

        public LDChartControl(HvmRecord record)
        {
            InitializeComponent();
            XAxisUnits     = "";
            // The record is dereferenced here, so a null record throws before any field is set.
            YAxisUnits     = record.SelectedUnitsString;
            AllowEditBands = true;
            _record        = record;
        }

        /// <summary>
        /// The view model reads TimeHistoryData, SeriesNames, units, band editing and background
        /// once at this point, so set them before calling.
        /// </summary>
        public void BuildChart(Grid chartContainer, string fileName)
        {
            var viewModel = new LDChartViewModel(_record, TimeHistoryData, SeriesNames)
                            {
                              XAxisUnits        = XAxisUnits,
                              YAxisUnits        = YAxisUnits,
                              EditBandsAllowed  = AllowEditBands,
                              NavigatorVisible  = true,
                              LegendVisible     = true,
                              LdChartBackground = LdChartBackground
                            };

            LdChartView = new LDChartView(viewModel, fileName);

            // Two half-transparent brushes are created once per build and shared by every band
            // that uses them.
            var rangeColBrush = new SolidColorBrush
                                {
                                    Color   = Color.FromArgb(255, 107, 143, 212),
                                    Opacity = 0.5
                                };
            var outOfRangeColBrush = new SolidColorBrush
                                     {
                                        Color = Colors.LightSalmon,
                                        Opacity = 0.5
                                     };

            // With no edit bands, the chart is still built and added, just without strip lines.
            if (_record.EditBands != null)
            {
                foreach (var band in _record.EditBands)
                {
                    // An EditBadType of 0 gets the salmon brush; any other value gets the blue
                    // brush, and the same number is cast to EditBandType.
                    var newBand = new EditBand
                                  {
                                      BandType = (EditBandType)band.EditBadType,
                                      DisableToolTip = true,
                                      StripLine = new LDChartStripLine
                                                  {
                                                      Background       = (band.EditBadType == 0) ? outOfRangeColBrush : rangeColBrush,
                                                      Start            = band.Start,
                                                      Width            = band.Width,
                                                      Offset = band.Offset,
                                                      Margin           = new Thickness(0, 0, -50, 0),
                                                      LabelHorizontalAlignment = HorizontalAlignment.Center,
                                                      LabelVerticalAlignment = VerticalAlignment.Top,
                                                      ClipToBounds = false,
                                                      Label = band.Tooltip,
                                                          
                                                  },

                                      ToolTip = new ToolTip
                                                {
                                                    Content = band.Tooltip,
                                                    Placement = PlacementMode.Relative,
                                                    PlacementTarget = LdChartView
                                                }
                                  };
                    viewModel.EditBandsList.Add(newBand);

                    // Count - 1 is the index of the band just added, so the third band is passed
                    // as index 2; adding it to the list first is what makes that index valid.
                    LdChartView.AddBandToChart(viewModel.EditBandsList.Count - 1);
                }
            }

            // The view is attached to the container only after all bands are in place.
            chartContainer.Children.Add(LdChartView);
        }

        public void SaveTimeHistoryPlotToImage()
        {
            // Throws if BuildChart has not run, because LdChartView is still null.
            LdChartView.SaveThChartImage();
        }
    }
}
