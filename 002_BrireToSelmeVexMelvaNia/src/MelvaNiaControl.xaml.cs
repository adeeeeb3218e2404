/*
 * Hosts a heat-map view and supplies the scale settings it draws with. The parameterless
 * constructor reads the auto-scale flag and Z bounds through RegistryAccess under "Options" into a
 * new view model; the defaults are true, 100 and 0. It then builds a view attached to no
 * container. The other constructor configures a caller's view model, then builds the chart into
 * the given grid. RedrawHeatmapWithNewScale routes new scale values through the view and
 * regenerates the heat map over the current X range.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using BrireTo.SelmeVex.MelvaNia.Views;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.MelvaNia
{
    /// <summary>
    /// Interaction logic for MelvaNiaControl.xaml
    /// </summary>
    public partial class MelvaNiaControl : UserControl
    {
        private MelvaNiaViewModel viewModel;
        public MelvaNiaView heatmapView;

        public MelvaNiaControl()
        {
            InitializeComponent();

            bool autoSpectogramScale = RegistryAccess.Get("Options", "AutoSpectrogramScaling", true);
            double maxScale = RegistryAccess.Get("Options", "SpectrogramMaxScale", 100.00);
            double minScale = RegistryAccess.Get("Options", "SpectrogramMinScale", 0.00);

            viewModel = new MelvaNiaViewModel();
            viewModel.AutoScale = autoSpectogramScale;
            viewModel.ZAxisMaxValue = maxScale;
            viewModel.ZAxisMinValue = minScale;

            heatmapView = new MelvaNiaView(viewModel);
        }

        public MelvaNiaControl(MelvaNiaViewModel _viewModel, bool autoScale, Grid chartContainer, SeriesName seriesName, LDAxis axis, ObaType obaType,
            double _zAxisMax, double _zAxisMin)
        {
            InitializeComponent();
            viewModel = _viewModel;
            viewModel.SeriesName = seriesName;
            viewModel.SelectedAxis = axis;
            viewModel.AutoScale = autoScale;
            viewModel.ZAxisMaxValue = _zAxisMax;
            viewModel.ZAxisMinValue = _zAxisMin;
            BuildMelvaNiaChart(chartContainer, axis, obaType);
        }

        /// <summary>
        /// Returns the view it also stores in heatmapView, though the constructor ignores the
        /// return value. H200Data must hold at least one sample, because its first and last entries
        /// are indexed. XAxisMaxValue must already be set, because it is read and extended.
        /// </summary>
        private MelvaNiaView BuildMelvaNiaChart(Grid chartContainer, LDAxis axis, ObaType obaType)
        {
            viewModel.ObaTypeSelected = obaType;
            viewModel.SelectedAxis = axis;
            //Because of potential spiral loading pattern, we will make the time slot a bit bigger than what was computed
            double secondsPerTimeSlot = (viewModel.H200Data[viewModel.H200Data.Count - 1].TimeStamp - viewModel.H200Data[0].TimeStamp).TotalSeconds / viewModel.H200Data.Count;
            viewModel.XAxisMaxValue = viewModel.XAxisMaxValue.AddSeconds(secondsPerTimeSlot * 2.00);

            viewModel.ChartContainer = chartContainer;
            heatmapView = new MelvaNiaView(viewModel);

            chartContainer.Children.Add(heatmapView);

            return heatmapView;
        }

        public void RedrawHeatmapWithNewScale(bool autoScale, double zAxisMax, double zAxisMin)
        {
            heatmapView.UpdateScaleValues(autoScale, zAxisMax, zAxisMin);
            heatmapView.ClearAndRegenerateHeatMap(viewModel.XAxisMinValue, viewModel.XAxisMaxValue);
        }
    }
}
