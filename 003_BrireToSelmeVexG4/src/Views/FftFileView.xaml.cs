/*
 * Shows a measurement's FFT data as a chart beside an editable spreadsheet, with a tonality mode
 * that adds tone cursors and metrics. On load it hooks the view-model events, awaits the
 * spreadsheet, queues the first plot on the UI thread, then trims the spreadsheet's context menu
 * and adds a Save As entry. Checking or unchecking a tree box restarts a one-shot timer whose tick
 * redraws the chart from the tree on the UI thread. FftMode and toneInfo are shared by plotting,
 * redraws, mouse-driven cursor updates and the tonality toggle. Every redraw ends by recomputing
 * the Y-axis range in SetChartMinMax.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;

using Syncfusion.UI.Xaml.Charts;
using Syncfusion.Windows.Shared;
using BrireTo.SelmeVex.LDCommon.Properties;


#endregion

namespace BrireTo.SelmeVex.G4.Views
{
    public partial class FftFileView
    {
        /// <summary>
        /// One-shot timer, since AutoReset is false, restarted by the tree checkbox handlers. A
        /// burst of clicks therefore yields a single redraw. Elapsed runs on a thread-pool thread,
        /// which is why its handler marshals to the dispatcher.
        /// </summary>
        private System.Timers.Timer UpdateGraphsTimer;
        /// <summary>
        /// Set to Tonality by ShowTonalityGraphs and back to FFT by ReturnToFftCharts. The
        /// mouse-move handler, the timer redraw and the track-ball setup all read it.
        /// </summary>
        private GraphTypes FftMode;
		/// <summary>
		/// Filled by the view model through ref on each plot, passed to cursor updates on mouse
		/// move, and reset to null when returning to FFT mode.
		/// </summary>
		private IList<ToneInfo> toneInfo;
        /// <summary>
        /// Slot 0 keeps the last checked label containing "Measurement " or "Overall", and slot 1
        /// the last containing "avg". In tonality mode both are handed to SetRadioButtonRecursively
        /// before each redraw.
        /// </summary>
        private string[] tonalityActiveCheckbox = new string[] { "", "" } ;
		/// <summary>
		/// Number of validation errors currently shown; the Apply button is enabled only while it
		/// is zero.
		/// </summary>
		private int _noOfErrorsOnScreen;
		
		
		#region Constructor

		/// <summary>
        /// Constructor
        /// </summary>
        public FftFileView()
        {
			// Subscribed before InitializeComponent, this marks every preview mouse move as
			// handled while loading. OnLoaded removes it at the end of its success path, or in its
			// catch block.
			this.PreviewMouseMove += MouseEventHandler;
            this.InitializeComponent();
            // The timer must exist before any tree checkbox event can start it.
            SetUpGraphsTimerEvent();
        }

        /// <summary>
        /// Occurs after View onLoaded event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void OnLoaded(object sender, RoutedEventArgs e)
        {
			
			// Any exception skips all later steps, including the menu trimming and the Save As
			// entry.
			try {
				// Kept so OnUnloaded unsubscribes from the same instance that was subscribed here.
				loadedViewModel = viewModel;
				viewModel.PlotTonalityGraphs += ShowTonalityGraphs;
				fftChart.MouseMove += FftChart_MouseMove;
				viewModel.SetSpreadsheetDataView(FftDataViewSpreadSheet);
				// Awaited, so the chart is plotted only after the spreadsheet has loaded.
				await viewModel.LoadSpreadsheet(FftDataViewSpreadSheet);
				TonalityDialog.Visibility = Visibility.Collapsed;
				// A zero row height hides the tonality panel until the Tonality toggle is checked.
				TonalityGridRow.Height = new System.Windows.GridLength(0);
				DisplayFftDataInChart();
				//Show Delete From Meter Pop Up Alert
				App.Messenger.NotifyColleagues("Show the Delete Files From Meter Dialog", "");
				// Reached only if every step above succeeds; on an exception the catch block
				// removes the handler instead.
				this.PreviewMouseMove -= MouseEventHandler;
				viewModel.WorkbookLoaded();
				// Matches are collected first and removed in a second loop, because removing
				// during the indexed loop would shift later items and skip some.
				List<MenuItem> menusToRemove = new List<MenuItem>();
				for (int i = 0; i < viewModel.DataViewSpreadSheet.ContextMenu.Items.Count; i++)
				{
				    MenuItem menu = viewModel.DataViewSpreadSheet.ContextMenu.Items[i] as MenuItem;
				    if (menu != null)
				    {
				        // Exact header comparison; a non-string Header becomes null through `as`
				        // and never matches.
				        if (menu.Header as string == "SpreadsheetGear...")
				            menusToRemove.Add(menu);
				
				        if (menu.Header as string == "Workbook Explorer...")
				            menusToRemove.Add(menu);
				
				        if (menu.Header as string == "Workbook Designer...")
				            menusToRemove.Add(menu);
				
				        if (menu.Header as string == "Hyperlink...")
				            menusToRemove.Add(menu);
				
				        if (menu.Header as string == "Range Explorer...")
				            menusToRemove.Add(menu);
				    }
				}
				
				// Remove menuItems from ContextMenu
				foreach (var menu in menusToRemove)
				{
				    viewModel.DataViewSpreadSheet.ContextMenu.Items.Remove(menu);
				}
				// The spreadsheet is saved from its context menu, as on the other file tabs.
				MenuItem saveAs = new MenuItem() { Header = "Save As..." };
				// The lambda reads viewModel when clicked, so it uses whatever DataContext the
				// view has at that moment.
				saveAs.Click += (s, args) => viewModel.BaseModel.SaveSpreadsheetAs(viewModel.DataViewSpreadSheet, viewModel.TmpFolderFileName, System.Windows.Window.GetWindow(this));
				viewModel.DataViewSpreadSheet.ContextMenu.Items.Add(saveAs);
                
			} catch (Exception) {
				this.PreviewMouseMove -= MouseEventHandler;
			}
        }
		/// <summary>
		/// Detaches what OnLoaded and the constructor attached, so a timer tick after unload no
		/// longer runs a redraw.
		/// </summary>
		void OnUnloaded(object sender, RoutedEventArgs e)
		{
			// The view model kept when loaded: a closed tab's DataContext is already disconnected.
			if (loadedViewModel != null)
				loadedViewModel.PlotTonalityGraphs -= ShowTonalityGraphs;
			fftChart.MouseMove -= FftChart_MouseMove;
			UpdateGraphsTimer.Elapsed -= OnUpdateGraphsTimerEvent;
		}
        #endregion

        #region Properties

        /// <summary>
        /// Viewmodel property
        /// </summary>
		public FftFileViewModel viewModel => DataContext as FftFileViewModel;
		FftFileViewModel loadedViewModel;

        #endregion

        #region Events

		/// <summary>
		/// Picks the side for minimized tiles from the data grid tile's current state: Bottom
		/// unless that tile is minimized, otherwise Right. FftChartsTile_StateChanging uses the
		/// opposite sides.
		/// </summary>
		private void DataGridTile_StateChanging(object sender, TileViewCancelEventArgs args)
		{
			if(DataFileDataGridTile.TileViewItemState != TileViewItemState.Minimized)
			{
				Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Bottom;
			}
			else
			{
				Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Right;
			}
		}

		private void FftChartsTile_StateChanging(object sender, TileViewCancelEventArgs args)
		{
			if(FftChartsTile.TileViewItemState != TileViewItemState.Minimized)
			{
				Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Right;
			}
			else
			{
				Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Bottom;
			}
		}
        #endregion

        #region Private Methodss

		/// <summary>
		/// Inserts FFT data to Chart
		/// </summary>
		void InsertFftDataIntoChart(GraphTypes graphType)
		{
			// Collapsing the axis to 30..30 makes SetChartMinMax widen the range from that point.
			// Data below 30 lowers the minimum, and data above 30 raises the maximum.
			ChartYAxis.Minimum = 30;
			ChartYAxis.Maximum = 30;
			
			try
			{
				// The view model draws the series and fills toneInfo. It returns [min, max], which
				// sets the axis range next.
				var minMaxVals = viewModel.InsertFftDataIntoChart(fftChart, ref toneInfo, graphType);
				SetChartMinMax(minMaxVals, graphType);
				// track ball 
				ModifySeriesTrackBallSetting(FftMode);
			}
			catch (Exception){
			}
		}
		
		/// <summary>
		/// Set Chart Y Axis Minimum and Maximum values
		/// </summary>
		/// <param name="minMaxVals"></param>
		/// <param name="graphType"></param>
		private void SetChartMinMax(int[] minMaxVals, GraphTypes graphType = GraphTypes.FFT)
		{
			// Example: axis 30/30, data [12, 78], view model MinYValue 20 and MaxYValue 70 give
			// min 12 and max 78. Headroom raises max to 83, and rounding gives floor(12/5)*5 = 10
			// and ceiling(83/5)*5 = 85, so the axis runs 10..85.
			var minimumYAxisValue = minMaxVals[0] < ChartYAxis.Minimum ? minMaxVals[0] : ChartYAxis.Minimum;
			var maximumYAxisValue = minMaxVals[1] > ChartYAxis.Maximum ? minMaxVals[1] : ChartYAxis.Maximum;
			
			// Widens further to the view model's own extremes, so the range covers both the
			// returned values and MinYValue/MaxYValue.
			minimumYAxisValue = viewModel.MinYValue < minimumYAxisValue ? viewModel.MinYValue : minimumYAxisValue;
			maximumYAxisValue = viewModel.MaxYValue > maximumYAxisValue ? viewModel.MaxYValue : maximumYAxisValue;
			
			var headroom = 5.0;
			maximumYAxisValue = maximumYAxisValue + headroom;
			// Rounds outward to multiples of 5 so the axis ends fall on round values.
			minimumYAxisValue = Math.Floor(minimumYAxisValue.Value / 5) * 5;
			maximumYAxisValue = Math.Ceiling(maximumYAxisValue.Value / 5) * 5;
			
			
			
			ChartYAxis.Minimum = minimumYAxisValue;
			ChartYAxis.Maximum = maximumYAxisValue;
		}
		
		void FftChart_MouseMove(object sender, MouseEventArgs e)
		{
			// Cursor updates happen only in tonality mode; in FFT mode mouse movement over the
			// chart does nothing here.
			if (FftMode == GraphTypes.Tonality)
			{
				// The pointer X is shifted left by 70 pixels before it is passed to
				// MouseMoveUpdateCursors.
				double x = e.MouseDevice.GetPosition(fftChart).X - 70;
				var chart = sender as SfChart;
				viewModel.MouseMoveUpdateCursors(chart, toneInfo, ToneMetricsPanel, x);
			}
		}

        /// <summary>
        /// Displays Fft data in chart
        /// </summary>
		void DisplayFftDataInChart()
		{
			
			// The task body only marshals through Dispatcher.Invoke, so loading and plotting run
			// on the UI thread. Exceptions raised inside Invoke reach the outer catch and are
			// shown as corrupted FFT data.
			var task = Task<bool>.Factory.StartNew(() => {
                try {
                	Application.Current.Dispatcher.Invoke(() => {
				        // When LoadFftData returns false, nothing is plotted and the charts tile
				        // is collapsed.
				        if (viewModel.LoadFftData()) {
				            try {
				            	// The tree is built in FFT mode before plotting, because the chart
				            	// is driven by the tree's items.
				            	viewModel.BuildTreeView(FftTreeView, GraphTypes.FFT);
								InsertFftDataIntoChart(GraphTypes.FFT);
				            } catch {
				            }
				        } else {
				            FftChartsTile.Visibility = Visibility.Collapsed;
				        }
                	});
                return true;
            	} catch (Exception X) {
					MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_FFT_DATA_CORRUPTED + X.Message, "");
					return false;
				}
				
				
			}).ContinueWith((previous) => {
			});
            // Runs straight away on the calling thread, not inside the queued work, so the tone
            // metrics border starts hidden.
            ToneMetricsBorder.Visibility = Visibility.Collapsed;
		}
		
		/// <summary>
		/// Get Information From Spreadsheet
		/// </summary>
		private void GetGeneralInfoFromSpreadsheet()
		{
			// The null-conditional skips the update when DataContext is not an FftFileViewModel or
			// no record is loaded.
			if (viewModel?.SlmRecord != null) {
				this.viewModel.BaseModel.SlmGeneralInfoUpdater(FftDataViewSpreadSheet, this.viewModel?.SlmRecord);
			}
		}

		#endregion Private Methods

		#region PlotTreeData

        /// <summary>
        /// check box checked method
        /// </summary>
		private void treeCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The label text picks the slot; any other label only restarts the timer.
            var text = (sender as CheckBox).Content as string;
            if(text.Contains("Measurement ") || text.Contains("Overall"))
                tonalityActiveCheckbox[0] = text;

            else if (text.Contains("avg"))
				tonalityActiveCheckbox[1] = text;

			// When the timer is enabled, setting Interval restarts its countdown. Rapid clicks
			// keep pushing the single redraw back, by 200 ms after a check and 300 ms after an
			// uncheck.
			UpdateGraphsTimer.Interval = 200;
            UpdateGraphsTimer.Start();
            return;
        }

        /// <summary>
        /// check box unchecked method
        /// </summary>
		private void treeCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateGraphsTimer.Interval = 300;
            UpdateGraphsTimer.Start();
            return;
        }

        /// <summary>
        /// Occurs when event OnUpdateGraphTimer gets triggered
        /// </summary>
		void OnUpdateGraphsTimerEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed fires off the UI thread, so chart and tree access is queued on the
            // application dispatcher. Any exception is swallowed and the chart stays as it was.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Action)delegate
            {
                try
                {
                    int[] minMaxVals;
                    // In tonality mode, the tree's radio states are reapplied from
                    // tonalityActiveCheckbox before redrawing.
                    if(FftMode == BrireTo.SelmeVex.G4.Core.GraphTypes.Tonality) {
                        var itemCount = FftTreeView.Items.Count;
                        for (int i = 0; i < itemCount; i++)
                        {
                            // The cast assumes every top-level tree item is a Leaf; any other item
                            // throws into the catch below.
                            Leaf leaf = (Leaf)FftTreeView.Items.GetItemAt(i);
                            viewModel.SetRadioButtonRecursively(leaf, FftMode, tonalityActiveCheckbox);
                        }
                    }
                    // Same reset as in InsertFftDataIntoChart, so the axis range is rebuilt from
                    // the new data.
                    ChartYAxis.Minimum = 30;
                    ChartYAxis.Maximum = 30;
                    minMaxVals = viewModel.UpdateChartFromTree(fftChart, ref toneInfo, FftTreeView, FftMode);
                    SetChartMinMax(minMaxVals, FftMode);
                    ModifySeriesTrackBallSetting(FftMode);
                    UpdateGraphsTimer.Stop();

                }
                catch
                {
                }

            });
		}
		
		/// <summary>
		/// Modify the Series Track Ball Setting
		/// </summary>
		/// <param name="fftMode"></param>
		private void ModifySeriesTrackBallSetting(GraphTypes fftMode)
		{
			// Applies the TracklabelTemplate resource to every series. If the resource is missing,
			// the `as` cast gives null.
			for(int i = 0; i < fftChart.Series.Count; i++)
			{
				fftChart.Series[i].TrackBallLabelTemplate = ChartGrid.Resources["TracklabelTemplate"] as DataTemplate;
			}
		}

		#endregion PlotTreeData
		
		
        /// <summary>
        /// Occurs when event PlotTonalityGraph gets triggered
        /// </summary>
		void ShowTonalityGraphs(object sender, FftFileViewModel.PlotTonalityGraphsEventArgs e)
		{
			
			// The mode is set first because BuildTreeView, the plot and later mouse moves all read
			// it.
			FftMode = GraphTypes.Tonality;
			viewModel.BuildTreeView(FftTreeView, FftMode);
			ToneMetricsBorder.Visibility = System.Windows.Visibility.Visible;
			InsertFftDataIntoChart(FftMode);
			var tonalityMetricsView = new TonalityMetricsView();
		}
		
		/// <summary>
		/// Occurs after showing the Tonality Graphs.
		/// </summary>
		void ReturnToFftCharts()
		{
			FftMode = GraphTypes.FFT;
			// Cleared so the redraw starts without the tonality tone data.
			toneInfo = null;
			viewModel.BuildTreeView(FftTreeView, FftMode);
			var minMaxVals = viewModel.UpdateChartFromTree(fftChart, ref toneInfo, FftTreeView, FftMode);
			SetChartMinMax(minMaxVals, GraphTypes.FFT);
           ToneMetricsBorder.Visibility = System.Windows.Visibility.Collapsed;
            ModifySeriesTrackBallSetting(FftMode);
		}
		
#region EventHandlers
		
		void SetUpGraphsTimerEvent()
        {
            // The 1000 ms interval is replaced by the checkbox handlers before each Start. Because
            // AutoReset is false, each Start yields one Elapsed.
            UpdateGraphsTimer = new System.Timers.Timer(1000);
            UpdateGraphsTimer.Elapsed += OnUpdateGraphsTimerEvent;
            UpdateGraphsTimer.Enabled = false;
            UpdateGraphsTimer.AutoReset = false;
        }

#region Tonality
        /// <summary>
        /// Tonality Button check box click event
        /// if checked shows the texbox values or sets back to fft state
        /// </summary>
		private void Tonality_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// IsChecked is a nullable bool, so an indeterminate state is handled like
				// unchecked.
				if (Tonality.IsChecked == true) {
					// Pointing the dialog's DataContext at this view makes this view the source of
					// its bindings.
					TonalityDialog.DataContext = this;
					TonalityDialog.Visibility = System.Windows.Visibility.Visible;
					TonalityGridRow.Height = GridLength.Auto;
					// Both values are shown with three decimals, the same format the properties
					// below use.
					tbToneSeekDelta.Text = viewModel.SlmRecord.GetFftToneSeekDelta().ToString("F3");
					tbRegressionRange.Text = viewModel.SlmRecord.GetFftRegressionRange().ToString("F3");
					lblFrequencySpan.Content = SlmConstants.GetGenericIntValue(SlmConstants.FftFreqSpanLookup, (int)viewModel.SlmRecord.FftFreqSpan);
					lblLines.Content = SlmConstants.GetGenericIntValue(SlmConstants.FftLinesLookup, (int)viewModel.SlmRecord.FftLines);
					lblWindow.Content = viewModel.SlmRecord.GetFftWindowString();
					lblFrequencyWeighting.Content = viewModel.SlmRecord.FrequencyWeighting.ToString();
					// Seeds the view model with the record's stored tonality values, matching what
					// the text boxes now show.
					viewModel.UpdateTonalityData(viewModel.SlmRecord.GetFftToneSeekDelta(), viewModel.SlmRecord.GetFftRegressionRange());
					viewModel.InitializeToneMetricsPanel(ToneMetricsPanel);
				} else {
					TonalityDialog.Visibility = System.Windows.Visibility.Collapsed;
					TonalityGridRow.Height = new System.Windows.GridLength(0);
					ReturnToFftCharts();
				}
			}
			catch (Exception) {
			}
		}
#endregion

        /// <summary>
        /// Occurs on click of charts button from view
        /// maximises the charts window
        /// </summary>
		private void ChartsButton_Click(object sender, RoutedEventArgs e)
		{
			FftChartsTile.TileViewItemState = TileViewItemState.Maximized;
		}

        /// <summary>
        /// Occurs on click of spreadsheet button
        /// </summary>
		private void SpreadsheetButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if(DataFileDataGridTile != null)
					DataFileDataGridTile.TileViewItemState = TileViewItemState.Maximized;
			}
			catch (Exception){
			}
		}
		
		public float ToneSeekDelta
		{
			// Empty text yields 1.0. Other text is parsed with the current culture, and
			// non-numeric text throws FormatException.
			get { return tbToneSeekDelta.Text == "" ? 1.0f : System.Convert.ToSingle(tbToneSeekDelta.Text); }
			set { tbToneSeekDelta.Text = value.ToString("F3"); }
		}
		public float RegressionRange
		{
			// Empty text yields 0.75 with nothing written back. Otherwise the value is clamped to
			// [0.5, 2.0] and shown again: "3" becomes 2.000 and "0.2" becomes 0.500.
			get {
				if (tbRegressionRange.Text == "")
					return .75f;
				var result = System.Convert.ToSingle(tbRegressionRange.Text);
				if (result < .5)
					result = .5f;
				else if (result > 2.0)
					result = 2.0f;
				tbRegressionRange.Text = result.ToString("F3");
				return result;
			}
			set { tbRegressionRange.Text = value.ToString("F3"); }
		}
		public float FrequencySpan
		{
			// The label content set in Tonality_Click is converted through IConvertible.
			get { return System.Convert.ToSingle(lblFrequencySpan.Content); }
			set { lblFrequencySpan.Content = value.ToString("F0"); }
		}
		public float Lines
		{
			get { return System.Convert.ToSingle(lblLines.Content); }
			set { lblLines.Content = value.ToString("F0"); }
		}
		public string Window
		{
			get { return (string)lblWindow.Content; }
			set { lblWindow.Content = value; }
		}

		public string FrequencyWeighting
		{
			get { return (string)lblFrequencyWeighting.Content; }
			set { lblFrequencyWeighting.Content = value; }
		}
		
		
		/// <summary>
		/// Occurs on click of the Tonality Apply button. Updates the viewmodel with the new tonality values
		/// </summary>
		private void ApplyButton_Click(object sender, RoutedEventArgs e)
		{
			
			// Reads the boxes directly, so the empty-text defaults and clamping of the
			// ToneSeekDelta and RegressionRange properties do not apply here.
			float tonalitySeekDelta = System.Convert.ToSingle(tbToneSeekDelta.Text);
			float tonalityRegressionRange = System.Convert.ToSingle(tbRegressionRange.Text);
			viewModel.UpdateTonalityData(tonalitySeekDelta, tonalityRegressionRange);
			
		}
		
		#region spreadsheet Event Handlers
		/// <summary>
		/// Event to handle Cell begin edit event for data spreadsheet
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void fftDataViewSpreadSheet_CellBeginEdit(object sender, SpreadsheetGear.Windows.Controls.CellBeginEditEventArgs e)
		{
			// Utility.IsSpreadSheetRowEditable decides from the selection address, sheet and
			// record. Setting Cancel to true blocks the edit.
			var selection = FftDataViewSpreadSheet.RangeSelection.Address;
			if (Utility.IsSpreadSheetRowEditable(selection, FftDataViewSpreadSheet.ActiveWorksheet, this.viewModel?.SlmRecord)) {
				e.Cancel = false;
			}
			else
				e.Cancel = true;
		}
		/// <summary>
		/// Event to handle the range changed event after user entered some value
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void fftDataViewSpreadSheet_RangeChanged(object sender, SpreadsheetGear.Windows.Controls.RangeChangedEventArgs e)
		{
			 // Queued at Normal priority, so the record's general info is refreshed from the sheet
			 // after the change event returns.
			 this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Action) this.GetGeneralInfoFromSpreadsheet);
		}

		#endregion spreadsheet Event Handlers
		
		
		private void MouseEventHandler(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }
		/// <summary>
		/// Each Added action raises the count and each removal lowers it. Apply stays disabled
		/// until every reported error has cleared.
		/// </summary>
		private void Validation_Error(object sender, ValidationErrorEventArgs e)
		{
			if (e.Action == ValidationErrorEventAction.Added)
			{
				_noOfErrorsOnScreen++;
			}
			else
			{
				_noOfErrorsOnScreen--;
			}
			
		    if (_noOfErrorsOnScreen == 0)
			{
			    ApplyButton.IsEnabled = true;
			}
			else
			{
			    ApplyButton.IsEnabled = false;
			}
		}
		#endregion EventHandlers
	}
}
