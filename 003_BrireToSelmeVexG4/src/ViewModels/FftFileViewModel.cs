/*
 * Turns the FFT averages and maxima held by an SlmRecord into plot data sets and draws the checked
 * ones on a Syncfusion chart, optionally with tonality overlays, while also hosting a
 * SpreadsheetGear view of the same file. LoadFftData fills Frequencies and FftDataSets.
 * BuildTreeView then mirrors those sets as a tree of checkable Leaf nodes in FftPlots.
 * UpdateChartFromTree copies the tree's check state back onto FftDataSets, matching each leaf by
 * its Branch, Limb and Caption, and calls InsertFftDataIntoChart to rebuild the series. MaxYValue
 * and MinYValue are shared running y-range state that both loading and tonality calculation
 * overwrite. SetSpreadsheetDataView must run before WorkbookLoaded or SaveSpreadsheetToFile, since
 * both use the stored view.
 */
namespace BrireTo.SelmeVex.G4.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using SpreadsheetGear.Windows.Controls;
    using Syncfusion.UI.Xaml.Charts;
    using Syncfusion.Windows.Tools.Controls;

    using BrireTo.SelmeVex.G4;
    using BrireTo.SelmeVex.G4.Core;
    using BrireTo.SelmeVex.G4.Dialogs;
    using BrireTo.SelmeVex.G4.Models;
    using BrireTo.SelmeVex.LDCommon;
    using BrireTo.SelmeVex.LDCommon.Legacy;
    using BrireTo.SelmeVex.LDTranslateManager;

    /// <summary>
    /// Provides a view of an FFT file as a spreadsheet and as frequency and tonality charts.
    /// </summary>
    public partial class FftFileViewModel : BaseViewModel
    {
        /// <summary>
        /// Set only by SetSpreadsheetDataView. WorkbookLoaded and SaveSpreadsheetToFile read it;
        /// LoadSpreadsheet uses its own argument instead.
        /// </summary>
        public WorkbookView DataViewSpreadSheet;
        /// <summary>
        /// X values shared by every data set: entry i is i times the line spacing. GetNextPlot
        /// pairs entry i with LinePlot[i] of a data set, so all LinePlot lists must be at least
        /// this long.
        /// </summary>
        public List<Double> Frequencies;
        /// <summary>
        /// Ordered as overall avg, overall max, then an avg and max pair per measurement. The
        /// Branch, Limb and Caption triple is the key FindIndexOfNodeInDataset uses to find a set
        /// from a tree leaf. IsChecked decides which sets InsertFftDataIntoChart draws.
        /// </summary>
        public List<FftPlotModel> FftDataSets;
        /// <summary>
        /// Passed to the parent model when the spreadsheet is loaded.
        /// </summary>
        public string fileName;

        /// <summary>
        /// Running y range. LoadFftData resets it to 50 and 0 before widening it, and
        /// CalculateTonalityMetrics resets the maximum to 0 and the minimum to 0, so the starting
        /// 30 is replaced before either method's result is used.
        /// </summary>
        public int MaxYValue = 30, MinYValue = 30;

        /// <summary>
        /// GetTonalityData and UpdateTonalityData cast this to TranslatorModel, so those two calls
        /// throw InvalidCastException for any other model type.
        /// </summary>
        private BaseFileModel parentModel;
        private IList<IList<ToneInfo>> tonesList;

        /// <summary>
        /// Initializes a new instance of the <see cref="FftFileViewModel" /> class.
        /// </summary>
        /// <param name="header">The title displayed for the tab.</param>
        /// <param name="slmRec">The record holding the FFT data.</param>
        public FftFileViewModel(string header, SlmRecord slmRec, string filename,
                                IList<IList<ToneInfo>> toneslist,
                                BaseFileModel baseModel)
            : base(header, ConnectionTypes.Offline)
        {
            this.fileName = filename;
            this.TmpFolderFileName = filename;
            this.SlmRecord = slmRec;
            this.parentModel = baseModel;
            this.BaseModel = baseModel;
            this.tonesList = toneslist;
            // Starts empty so the tree has a collection to bind to before BuildTreeView fills it.
            this.FftPlots = new ObservableCollection<Leaf>();
            // The resource must exist and hold a Color, because unboxing a missing entry or
            // another type throws.
            this.TabColor = (Color)Application.Current.Resources["TabColorFile"];
            this.TabType = TabType.Fft;
        }

        /// <summary>
        /// Event is raised after the tonality data are updated.
        /// </summary>
        public event EventHandler<PlotTonalityGraphsEventArgs> PlotTonalityGraphs;

        private const int padding = 8;

        #region events and event handlers

        /// <summary>
        /// Carries the tones list recomputed by UpdateTonalityData to the PlotTonalityGraphs
        /// subscribers.
        /// </summary>
        public class PlotTonalityGraphsEventArgs : EventArgs
        {
            public IList<IList<ToneInfo>> TonesList { get; set; }
        }

        #endregion

        /// <summary>
        /// Replacing the collection raises PropertyChanged; BuildTreeView instead clears and
        /// refills the same instance, which notifies through the collection's own change events.
        /// </summary>
        public ObservableCollection<Leaf> FftPlots
        {
            get
            {
                return this._fftPlots;
            }
            set
            {
                this._fftPlots = value;
                this.OnPropertyChanged("FftPlots");
            }
        }

        private ObservableCollection<Leaf> _fftPlots;

        /// <summary>
        /// Called after workbook loaded
        /// Hooks up event handlers to workbook
        /// </summary>
        public void WorkbookLoaded()
        {
            // With no stored view there is nothing to hook, so SetSpreadsheetDataView must come
            // first. Each call adds another subscription to every event, so calling this twice on
            // one view makes each handler run twice.
            if (this.DataViewSpreadSheet == null)
            {
                return;
            }

            // add event handlers
            this.DataViewSpreadSheet.RangeSelectionChanged += new RangeSelectionChangedEventHandler(
                this.workbookView_RangeSelectionChanged);
            this.DataViewSpreadSheet.ActiveTabChanged += new ActiveTabChangedEventHandler(
                this.workbookView_ActiveTabChanged);
            this.DataViewSpreadSheet.PreviewMouseUp += new MouseButtonEventHandler(
                this.DataViewSpreadSheet_PreviewMouseUp);
            this.DataViewSpreadSheet.ScrollPositionChanged += new ScrollPositionChangedEventHandler(
                DataViewSpreadSheet_ScrollPositionChanged);
            this.DataViewSpreadSheet.PreviewMouseWheel += new MouseWheelEventHandler(
                DataViewSpreadSheet_PreviewMouseWheel);
        }

        /// <summary>
        /// Setups the spreadsheet data view of spread sheet.
        /// </summary>
        /// <param name="_dataViewSpreadSheet">The data view spread sheet.</param>
        public void SetSpreadsheetDataView(WorkbookView _dataViewSpreadSheet)
        {
            this.DataViewSpreadSheet = _dataViewSpreadSheet;
        }

        /// <summary>
        /// Loads the spreadsheet.
        /// </summary>
        /// <param name="dataViewSpreadSheet">The data view spread sheet.</param>
        /// <returns></returns>
        public Task<bool> LoadSpreadsheet(WorkbookView dataViewSpreadSheet)
        {
            // Loading is delegated to the parent model, keyed by the file name given to the
            // constructor.
            return this.parentModel.LoadSpreadsheet(dataViewSpreadSheet, this.fileName);
        }

        /// <summary>
        /// Save the spreadsheet to a file
        /// </summary>
        /// <param name="destPath">The name and path of file being saved</param>
        public bool SaveSpreadsheetToFile(string srcPath, string destPath)
        {
            // Uses the stored view rather than an argument, so the view must have been set
            // beforehand.
            return this.parentModel.SaveSpreadsheetToFile(this.DataViewSpreadSheet, srcPath, destPath);
        }

        public IList<IList<ToneInfo>> GetTonalityData()
        {
            // Asks the parent model for the tones of the current record with its default search
            // settings.
            return ((TranslatorModel)this.parentModel).GetTonalityData(this.SlmRecord);
        }

        /// <summary>
        /// Returns false when there is no record or reading throws, and true otherwise, including
        /// when the record has zero FFT lines; in that case Frequencies and FftDataSets keep
        /// whatever they held before.
        /// </summary>
        public bool LoadFftData()
        {
            bool retVal = false;
            List<FftPlotModel> tmpFftData = new List<FftPlotModel>();
            List<double> tmpFreqs = new List<double>();
            // Starting from 50 and 0 means the tracked range always covers at least 0 to 50,
            // however quiet the spectrum is.
            this.MaxYValue = 50;
            this.MinYValue = 0;

            if (this.SlmRecord != null)
            {
                try
                {
                    float val;
                    float deltaFreq;
                    uint tmpPropNumLines;
                    string wghtString;
                    // Each history entry yields one avg and one max data set in the loop below.
                    int tmpPropHistSize = this.SlmRecord.FftHistory.Count;
                    tmpPropNumLines = this.SlmRecord.GetFftArraySize();
                    // The weighting id is placed between L and the level type, so an id X gives
                    // captions LXavg and LXmax; the tonality tree filter later depends on the avg
                    // suffix.
                    wghtString = this.SlmRecord.GetRmsWeightId(this.SlmRecord.ObaWeightIndex).ToString();

                    // Array size of zero means there is no spectrum to plot, so nothing is built
                    // or published.
                    if (tmpPropNumLines > 0)
                    {
                        FftPlotModel avglPlot = new FftPlotModel(
                            "", "Overall", "", true, true, false, true);
                        avglPlot.PlotType = FftPlotModel.TypeOfPlot.Overall;
                        avglPlot.DataType = FftPlotModel.TypeOfData.avg;
                        avglPlot.Caption = String.Format("L{0}avg", wghtString);
                        // One value per FFT line; every value also widens MaxYValue or MinYValue.
                        for (int i = 0; i < tmpPropNumLines; i++)
                        {
                            val = this.SlmRecord.GetFftData(FftLevel.Avg, i,
                                                     VsqConvert.VsqNEAR);
                            avglPlot.LinePlot.Add(val);
                            this.CheckForMinMaxValues(val);
                        }
                        tmpFftData.Add(avglPlot);

                        FftPlotModel maxlPlot = new FftPlotModel(
                            "", "Overall", "", true, false, false, true);
                        maxlPlot.PlotType = FftPlotModel.TypeOfPlot.Overall;
                        maxlPlot.DataType = FftPlotModel.TypeOfData.max;
                        maxlPlot.Caption = String.Format("L{0}max", wghtString);
                        for (int i = 0; i < tmpPropNumLines; i++)
                        {
                            val = this.SlmRecord.GetFftData(FftLevel.Max, i,
                                                            VsqConvert.VsqNEAR);
                            maxlPlot.LinePlot.Add(val);
                            this.CheckForMinMaxValues(val);
                        }
                        tmpFftData.Add(maxlPlot);

                        // With two history entries the list ends up as six sets: overall avg,
                        // overall max, Measurement 1 avg, Measurement 1 max, Measurement 2 avg,
                        // Measurement 2 max.
                        for (int j = 0; j < tmpPropHistSize; j++)
                        {
                            FftPlotModel avgmPlot = new FftPlotModel(
                                "", "Measurements", "", true, true, false, false);
                            avgmPlot.PlotType = FftPlotModel.TypeOfPlot.Measurement;
                            avgmPlot.DataType = FftPlotModel.TypeOfData.avg;
                            // Keeps the zero-based history index so CalculateTonalityMetrics can
                            // find this measurement's tone info again.
                            avgmPlot.SlmRecMeasIndex = j;
                            avgmPlot.Caption = String.Format("L{0}avg", wghtString);
                            // The number here is one-based; BuildTreeView parses it back with
                            // ExtractMeasurementNumber and subtracts one to find the measurement
                            // node.
                            avgmPlot.Limb = String.Format("Measurement {0}", j + 1);
                            for (int i = 0; i < tmpPropNumLines; i++)
                            {
                                val = this.SlmRecord.FftHistory[j].GetData(FftLevel.Avg, i,
                                                                           VsqConvert.VsqNEAR);
                                avgmPlot.LinePlot.Add(val);
                                this.CheckForMinMaxValues(val);
                            }
                            tmpFftData.Add(avgmPlot);

                            FftPlotModel maxmPlot = new FftPlotModel(
                                "", "Measurements", "", true, false, false, false);
                            maxmPlot.PlotType = FftPlotModel.TypeOfPlot.Measurement;
                            maxmPlot.DataType = FftPlotModel.TypeOfData.max;
                            maxmPlot.SlmRecMeasIndex = j;
                            maxmPlot.Caption = String.Format("L{0}max", wghtString);
                            maxmPlot.Limb = String.Format("Measurement {0}", j + 1);
                            for (int i = 0; i < tmpPropNumLines; i++)
                            {
                                val = this.SlmRecord.FftHistory[j].GetData(FftLevel.Max, i,
                                                                            VsqConvert.VsqNEAR);
                                maxmPlot.LinePlot.Add(val);
                                this.CheckForMinMaxValues(val);
                            }
                            tmpFftData.Add(maxmPlot);
                        }

                        // Line spacing is the frequency span divided by the line count; a span of
                        // 20000 with 400 lines gives 50, so frequencies run 0, 50, 100 and so on,
                        // one per array entry.
                        deltaFreq = (float)this.SlmRecord.GetFftFrequencySpan() /
                                                    this.SlmRecord.GetFftNumLines();

                        for (int i = 0; i < tmpPropNumLines; i++)
                        {
                            tmpFreqs.Add((double)(deltaFreq * i));
                        }
                        if (this.SlmRecord.FftTonality != FftTonalityStandard.NA)
                        {
                            this.SlmRecord.GetFftRegressionRange();
                        }

                        // Results are published only after every set is built, so an exception
                        // part way through leaves the previous Frequencies and FftDataSets in
                        // place.
                        this.CopyFftData(tmpFreqs, tmpFftData);
                    }
                    retVal = true;
                }
                catch (Exception exc)
                {
                    // Dispatcher.Invoke runs the message box on the UI thread and waits for it, so
                    // the method does not return until the box is dealt with.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MsgBox.Show(LDCommon.Properties.Resources.GIDS_FFT_DATA_CORRUPTED + exc.Message,
                                        "",
                                         MessageBoxButton.OK,
                                         MessageBoxImage.None,
                                         MessageBoxResult.None,
                                         WindowStyle.None,
                                         MsgBox.DontShowList.ShowAlways);
                        // Leaves only the lambda; the method goes on to return false.
                        return;
                    });
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Copies the FFT data.
        /// </summary>
        /// <param name="tmpFreqs">The temp list of frequencies.</param>
        /// <param name="tmpFftData">The temp list of FftPlotModels.</param>
        private void CopyFftData(List<Double> tmpFreqs, List<FftPlotModel> tmpFftData)
        {
            // New lists are made, but the FftPlotModel objects inside are shared with the
            // temporary list, so IsChecked changes later apply to the same instances.
            this.Frequencies = new List<double>(tmpFreqs);
            this.FftDataSets = new List<FftPlotModel>(tmpFftData);
        }

        /// <summary>
        /// Walks the tree depth first and sets IsChecked only on data sets that match a leaf; inner
        /// nodes just recurse, and leaves with no matching set are ignored. Sets not reached keep
        /// their current state, which is why UpdateChartFromTree clears all of them first.
        /// </summary>
        public void IterateRecursively(Leaf node, GraphTypes graphType, ref int plotCnt)
        {
            int noOfChildren = node.Branch.Count;
            if (noOfChildren <= 0)
            {
                int? index = this.FindIndexOfNodeInDataset(node);
                if (index != null)
                {
                    // Only a leaf whose IsChecked equals true selects its set; any other state
                    // clears it.
                    if (node.IsChecked == true)
                    {
                        if (graphType == GraphTypes.Frequency)
                        {
                            this.FftDataSets[(int)index].IsChecked = true;
                        }
                        else if (graphType == GraphTypes.Tonality)
                        {
                            // In tonality mode only sets whose caption contains avg may be drawn,
                            // because tone info exists only for average spectra; a checked max
                            // leaf still clears its set.
                            if (node.Caption.Contains("avg"))
                            {
                                this.FftDataSets[(int)index].IsChecked = true;
                            }
                            else
                            {
                                this.FftDataSets[(int)index].IsChecked = false;
                            }
                        }
                    }
                    else
                    {
                        this.FftDataSets[(int)index].IsChecked = false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < noOfChildren; i++)
                {
                    this.IterateRecursively(node.Branch[i], graphType, ref plotCnt);
                }
            }
        }

        /// <summary>
        /// Checks every node whose caption equals nodeNames[1] and whose parent caption equals
        /// nodeNames[0], and unchecks all other nodes in the subtree, so it acts like a radio
        /// group. For example {"Measurement 2", "LXavg"} checks only the LXavg leaf under
        /// Measurement 2. nodeNames needs at least two entries, any node whose caption equals
        /// nodeNames[1] must have a parent, and graphType is passed down without affecting the
        /// result.
        /// </summary>
        public void SetRadioButtonRecursively(Leaf node, GraphTypes graphType, string[] nodeNames)
        {
            int noOfChildren = node.Branch.Count;
            if (node.Caption == nodeNames[1] && node.Parent.Caption == nodeNames[0])
            {
                node.IsChecked = true;
            }
            else
            {
                node.IsChecked = false;
            }
            for (int i = 0; i < noOfChildren; i++)
            {
                this.SetRadioButtonRecursively(node.Branch[i], graphType, nodeNames);
            }
        }

        /// <summary>
        /// Rebuilds the data set key from the leaf's ancestors and returns the first matching
        /// index, or null when none matches. The leaf must have a parent.
        /// </summary>
        private int? FindIndexOfNodeInDataset(Leaf node)
        {
            string branch = "";
            string limb = "";
            string caption = "";
            // A leaf directly under a root, such as Overall then LXavg, gives Branch Overall and
            // an empty Limb; a leaf two levels down, such as Measurements then Measurement 3 then
            // LXavg, gives Branch Measurements and Limb Measurement 3.
            if (node.Parent.Parent == null)
            {
                branch = node.Parent.Caption;
                caption = node.Caption;
            }
            else
            {
                branch = node.Parent.Parent.Caption;
                limb = node.Parent.Caption;
                caption = node.Caption;
            }

            int? index = null;
            for (int i = 0; i < this.FftDataSets.Count; i++)
            {
                if ((this.FftDataSets[i].Branch == branch) &&
                    (this.FftDataSets[i].Limb == limb) &&
                    (this.FftDataSets[i].Caption == caption))
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Rebuilds FftPlots from FftDataSets: a Measurements root holding one node per history
        /// entry with their avg and max leaves, followed by an Overall root. In tonality mode max
        /// leaves are left out and the Overall root starts unchecked, while its leaves are always
        /// added checked and measurement leaves unchecked. The tree view argument is not read.
        /// </summary>
        public void BuildTreeView(Syncfusion.Windows.Tools.Controls.TreeViewAdv FftTreeView, GraphTypes graphType)
        {
            // Read outside the try, so FftDataSets must already be filled by LoadFftData or this
            // throws straight to the caller.
            int noDataSets = this.FftDataSets.Count;

            try
            {
                this.FftPlots.Clear();

                Leaf Overall = null;
                if (graphType == GraphTypes.Frequency)
                {
                    Overall = new Leaf
                    {
                        Caption = "Overall",
                        IsChecked = true
                    };
                }
                else
                {
                    Overall = new Leaf
                    {
                        Caption = "Overall",
                        IsChecked = false
                    };
                }

                List<Leaf> MeasurementNodes = new List<Leaf>();
                // One node per history entry, in order, so node j - 1 belongs to Measurement j.
                for (int j = 0; j < this.SlmRecord.FftHistory.Count; j++)
                {
                    MeasurementNodes.Add(new Leaf
                    {
                        Caption = String.Format("Measurement {0}", j + 1),
                        IsChecked = false
                    });
                }

                for (int i = 0; i < noDataSets; i++)
                {
                    if (this.FftDataSets[i].PlotType == FftPlotModel.TypeOfPlot.Overall)
                    {
                        // Reads as: keep the set unless it is a max set and the mode is tonality.
                        if ((this.FftDataSets[i].DataType != FftPlotModel.TypeOfData.max)
                            ||
                            ((this.FftDataSets[i].DataType == FftPlotModel.TypeOfData.max)
                              && (graphType != GraphTypes.Tonality)))
                        {
                            Overall.Branch.Add(new Leaf
                            {
                                Caption = this.FftDataSets[i].Caption.ToString(),
                                IsChecked = true
                            });
                        }
                    }
                    else if (this.FftDataSets[i].PlotType == FftPlotModel.TypeOfPlot.Measurement)
                    {
                        if ((this.FftDataSets[i].DataType != FftPlotModel.TypeOfData.max)
                            ||
                            ((this.FftDataSets[i].DataType == FftPlotModel.TypeOfData.max)
                              && (graphType != GraphTypes.Tonality)))
                        {
                            // The Limb must carry the one-based number written by LoadFftData. A
                            // number outside 1 to the history count makes the indexer throw, and
                            // the catch below then shows a message while FftPlots stays empty,
                            // because the roots are only added after this loop.
                            int j = this.ExtractMeasurementNumber(this.FftDataSets[i].Limb);
                            MeasurementNodes[j - 1].Branch.Add(new Leaf
                                                  {
                                                      Caption = this.FftDataSets[i].Caption.ToString(),
                                                      IsChecked = false
                                                  });
                        }
                    }
                }
                
                // The Measurements root is added only when the record has history, and always
                // before Overall, so it appears first in the tree.
                if (MeasurementNodes.Count > 0)
                {
                    Leaf Measurements = new Leaf
                    {
                        Caption = "Measurements",
                        IsChecked = false
                    };
                    for (int j = 0; j < MeasurementNodes.Count; j++)
                    {
                        Measurements.Branch.Add(MeasurementNodes[j]);
                    }
                    this.FftPlots.Add(Measurements);
                }
                if(Overall.Branch.Count > 0)
                {
                    this.FftPlots.Add(Overall);
                }
            }
            catch (Exception exc)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MsgBox.Show(LDCommon.Properties.Resources.GIDS_EXC_WHILE_BUILDING_TREEVIEW + exc.Message,
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.None,
                        MessageBoxResult.None,
                        WindowStyle.None,
                        MsgBox.DontShowList.ShowAlways);
                    return;
                });
            }
        }

        /// <summary>
        /// Joins every digit in the string into one number: Measurement 12 gives 12. A string with
        /// no digits returns 999, and a digit run too long for an int makes Int32.Parse throw
        /// OverflowException.
        /// </summary>
        private int ExtractMeasurementNumber(string str) // e.g., "Measurement X"
        {
            string justNumbers = String.Empty;
            int retVal = 999;
            for (int k = 0; k < str.Length; k++)
            {
                if (Char.IsDigit(str[k]))
                {
                    justNumbers += str[k].ToString();
                }
            }
            if (justNumbers.Length > 0)
            {
                retVal = Int32.Parse(justNumbers);
            }
            return retVal;
        }

        /// <summary>
        /// Updates the tonality data.
        /// </summary>
        public void UpdateTonalityData(float toneSeekDelta, float regressionRange)
        {
            IList<IList<ToneInfo>> tmpTonesList = new List<IList<ToneInfo>>();

            // Recomputes tones with the caller's seek delta and regression range instead of the
            // defaults GetTonalityData uses.
            tmpTonesList = ((TranslatorModel)this.parentModel).GetTonalityData(this.SlmRecord,
                                                            toneSeekDelta,
                                                            regressionRange
                                                            );

            // An empty result shows a warning, but the event below is still raised, carrying the
            // empty list.
            if (tmpTonesList.Count == 0)
            {
                MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_TONALITY_ERROR_READING, ""),
                            LDCommon.Properties.Resources.GIDS_WARNING,
                            MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Asterisk,
                            MessageBoxResult.None,
                            WindowStyle.None,
                            MsgBox.DontShowList.ShowAlways);
            }

            // Subscribers receive the freshly computed tones, not the list stored by the
            // constructor.
            FftFileViewModel.PlotTonalityGraphsEventArgs evParams = new FftFileViewModel.PlotTonalityGraphsEventArgs();
            evParams.TonesList = tmpTonesList;
            this.OnPlotTonalityGraphs(evParams);
        }

        /// <summary>
        /// Draws the checked data sets in FftDataSets order and returns the y range of what was
        /// drawn. In tonality mode only the first checked set is drawn, followed by its critical
        /// band lines, regression lines and tone centre markers. Both ranges start at 90 to 100, so
        /// the frequency axis and the returned y range always include that span. toneInfo is
        /// replaced with the tones of the drawn set in tonality mode.
        /// </summary>
        public int[] InsertFftDataIntoChart(SfChart fftChart,
                                             ref IList<ToneInfo> toneInfo,
                                             GraphTypes graphType)
        {
            IList<ToneMetrics> tonalityPlots = null;

            int noDataSets = this.FftDataSets.Count;
            int noFreqs = this.Frequencies.Count;
            int plotsIndex = 0;
            bool tonalityCalcsDone = false;
            int[] freqMinMax = new int[] { 90, 100 };
            int[] currFreqMinMax = new int[] { 90, 100 };
            int[] yMinMax = new int[] { 90, 100 };

            // Series are cleared before notifications are suspended, so the clear itself is still
            // reported to the chart.
            fftChart.Series.Clear();
            fftChart.SuspendSeriesNotification();
            for (int i = 0; i < noDataSets; i++)
            {
                if (this.FftDataSets[i].IsChecked)
                {
                    // Tone metrics are computed once, for the first checked set only.
                    if (!tonalityCalcsDone)
                    {
                        tonalityCalcsDone = true;
                        if (graphType == GraphTypes.Tonality)
                        {
                            tonalityPlots = new List<ToneMetrics>();
                            tonalityPlots = this.CalculateTonalityMetrics(this.FftDataSets[i], ref toneInfo);
                        }
                    }

                    // Builds the series name. An overall set with Branch Overall and caption LXavg
                    // becomes Overall_LXavg, then Overall__LXavg__. A set with Limb Measurement 3
                    // becomes Measurement_3_LXavg, then Meas_3___LXavg__, because the number is
                    // padded with underscores to three characters.
                    string tmpName = "";
                    if (this.FftDataSets[i].Limb == "")
                    {
                        tmpName = this.FftDataSets[i].Branch + "_" + this.FftDataSets[i].Caption;
                    }
                    else
                    {
                        tmpName = this.FftDataSets[i].Limb + "_" + this.FftDataSets[i].Caption;
                    }
                    tmpName = tmpName.Replace(" ", "_");
                    if (tmpName.Contains("Overall"))
                    {
                        tmpName = tmpName.Replace("Overall", "Overall_");
                    }
                    else if (tmpName.Contains("Measurement"))
                    {
                        string[] tmpNames = tmpName.Split('_');
                        tmpNames[0] = tmpNames[0].Replace("Measurement", "Meas");
                        // Meas is always four characters, so this is 3 and the measurement number
                        // is padded to three characters; Measurement 10 gives Meas_10__LXavg__.
                        int paddedAmount = 7 - tmpNames[0].Length;
                        tmpName = tmpNames[0] + "_" + tmpNames[1].PadRight(paddedAmount, '_') + "_" + tmpNames[2];
                    }
                    tmpName += "__";

                    // Builds the points from Frequencies and the set's values; the rounded
                    // frequency extent widens freqMinMax.
                    List<FftPlotPoint> tmpPlot = this.GetNextPlot(i);
                    int tmpMin = (int)Math.Round(tmpPlot.Min(element => element.Frequency));
                    int tmpMax = (int)Math.Round(tmpPlot.Max(element => element.Frequency));
                    freqMinMax[0] = tmpMin < freqMinMax[0] ? tmpMin : freqMinMax[0];
                    freqMinMax[1] = tmpMax > freqMinMax[1] ? tmpMax : freqMinMax[1];

                    // plotsIndex must equal the number of series already in the chart, since
                    // AddSeriesToChart finds the new series at that index.
                    currFreqMinMax =
                            this.AddSeriesToChart(fftChart, tmpPlot, plotsIndex, this.FftDataSets[i].Caption, tmpName);

                    this.UpdateMinMax(yMinMax, currFreqMinMax);
                    plotsIndex++;

                    // if tonality, then show only the first enabled plot for tonality calculations
                    if (graphType == GraphTypes.Tonality & tonalityCalcsDone)
                    {
                        break;
                    }
                }
            }

            // Set only when at least one data set was checked, so the axis is rescaled and
            // ResumeSeriesNotification is called only in that case.
            if (tonalityCalcsDone)
            {
                SetFrequencyAxisScale(fftChart, freqMinMax);

                if (tonalityPlots != null)
                {
                    foreach (ToneMetrics tp in tonalityPlots)
                    {
                        String label = "";
                        if (tp != null)
                        {
                            // Critical band lines widen the returned y range; regression lines do
                            // not, because their peak is tracked in MaxYValue by
                            // CalculateTonalityMetrics instead.
                            if (tp.CritBand != null)
                            {
                                label = "Critical Band";
                                currFreqMinMax = AddSeriesToChart(fftChart,
                                    GetTonalityPlot(tp.CritBand), plotsIndex++, label, "LightLine");
                                this.UpdateMinMax(yMinMax, currFreqMinMax);
                            }
                            if (tp.RegLine != null)
                            {
                                label = "Regression Line";
                                AddSeriesToChart(fftChart, GetTonalityPlot(tp.RegLine), plotsIndex++, label, "BoldLine");
                            }
                        }
                    }

                    // All tone centres go into one marker series added after the line series.
                    currFreqMinMax = this.AddToneCenterIndicatorsToChart(fftChart, tonalityPlots, ref plotsIndex);
                    this.UpdateMinMax(yMinMax, currFreqMinMax);
                }
                fftChart.ResumeSeriesNotification();
            }
            return yMinMax;
        }

        private static void SetFrequencyAxisScale(SfChart fftChart, int[] freqMinMax)
        {
            SetFrequencyAxisScale(fftChart, freqMinMax[0], freqMinMax[1]);
        }

        /// <summary>
        /// Widens the range outward to multiples of 10 and uses a tenth of it as the tick interval.
        /// Start 37 and end 1234 become 30 and 1240, with interval 121 after integer division. The
        /// primary axis must be a NumericalAxis, or the as cast yields null and the assignment
        /// throws.
        /// </summary>
        private static void SetFrequencyAxisScale(SfChart fftChart, int start, int end)
        {
            // round the values to a value divisible by 10
            start = (int)(Math.Floor(start/10.0) * 10);
            end = (int)(Math.Ceiling(end / 10.0) * 10);

            ((fftChart.PrimaryAxis) as NumericalAxis).Minimum = start;
            ((fftChart.PrimaryAxis) as NumericalAxis).Maximum = end;
            ((fftChart.PrimaryAxis) as NumericalAxis).Interval = (end - start)/10;

        }

        /// <summary>
        /// Widens minMaxVals in place with another range: {90, 100} merged with {40, 85} becomes
        /// {40, 100}.
        /// </summary>
        private void UpdateMinMax(int[] minMaxVals, int[] minMax)
        {
            minMaxVals[0] = minMax[0] < minMaxVals[0] ? minMax[0] : minMaxVals[0];
            minMaxVals[1] = (minMax[1] > minMaxVals[1]) ? minMax[1] : minMaxVals[1];
        }

        /// <summary>
        /// Adds a plot to the chart as a line series.
        /// </summary>
        /// <param name="fftChart"> The fft chart. </param>
        /// <returns>Min and max value of the plot</returns>
        public int[] AddSeriesToChart(SfChart fftChart,
                                        List<FftPlotPoint> plot,
                                        int plotsIndex,
                                        string label,
                                        string tmpName)
        {
            // Returned as is when the plot is empty or any step throws, since exceptions are
            // swallowed; merged into a caller's range this pulls the minimum down to 0.
            int[] minMax = new int[2] { 0, 90 };
            try
            {
                if (plot.Count > 0)
                {
                    // Binds to the Frequency and Value properties of FftPlotPoint; the label is
                    // the name with underscores turned to spaces, padded to 20 characters for
                    // legend alignment.
                    FastLineSeries plotSeries = new FastLineSeries()
                    {
                        XBindingPath = "Frequency",
                        YBindingPath = "Value",
                        Name = tmpName,
                        Label = tmpName.Replace('_',' ').PadRight(20,' '),
                        EnableAnimation = true
                    };
                    plotSeries.StrokeDashCap = PenLineCap.Square;
                    // The tone centre series hides its line and legend entry and shows only dark
                    // red inverted triangles, one per tone.
                    if (tmpName.Contains("CenterFrqs"))
                    {
                        SetSeriesCustomColor(plotSeries, Brushes.Transparent);
                        plotSeries.VisibilityOnLegend = Visibility.Collapsed;
                        plotSeries.AdornmentsInfo = new ChartAdornmentInfo();
                        plotSeries.AdornmentsInfo.Symbol = ChartSymbol.InvertedTriangle;
                        plotSeries.AdornmentsInfo.SymbolInterior = Brushes.DarkRed;
                        plotSeries.AdornmentsInfo.SymbolStroke = Brushes.DarkRed;
                        plotSeries.AdornmentsInfo.ShowMarker = true;
                        plotSeries.AdornmentsInfo.SymbolHeight = 12.0;
                        plotSeries.AdornmentsInfo.SymbolWidth = 12.0;
                    }

                    fftChart.Series.Add(plotSeries);
                    // Series[plotsIndex] is taken to be the series just added, which holds only
                    // while plotsIndex matches the series count.
                    fftChart.Series[plotsIndex].ItemsSource = plot;
                    fftChart.Series[plotsIndex].StrokeThickness = 1;
                    // BoldLine and LightLine are the names InsertFftDataIntoChart gives regression
                    // and critical band series; both stay off the legend, in dark orange and dark
                    // blue.
                    if (tmpName.Contains("BoldLine"))
                    {
                        fftChart.Series[plotsIndex].VisibilityOnLegend = Visibility.Collapsed;
                        SetSeriesCustomColor(plotSeries, Brushes.DarkOrange);
                        plotSeries.StrokeThickness = 2;
                    }
                    else if (tmpName.Contains("LightLine"))
                    {
                        fftChart.Series[plotsIndex].VisibilityOnLegend = Visibility.Collapsed;
                        SetSeriesCustomColor(plotSeries, Brushes.DarkBlue);
                        plotSeries.StrokeThickness = 1;
                    }

                    // A negative first value is raised to 0 in the list itself, which the series
                    // already holds as its ItemsSource.
                    plot[0].Value = (plot[0].Value < 0) ? 0 : plot[0].Value;
                    // The rounded y extent of the plot after that adjustment is what is returned.
                    minMax[0] = (int)Math.Round(plot.Min(element => element.Value));
                    minMax[1] = (int)Math.Round(plot.Max(element => element.Value));
                }
            }
            catch
            {

            }
            return minMax;
        }

        /// <summary>
        /// Picks the tone list for the given set from the record and turns each tone into a
        /// critical band line, a regression line and a centre point, all placed on the frequency
        /// axis with the same line spacing LoadFftData uses. MaxYValue ends as the highest rounded
        /// regression or tone level seen, starting from 0.
        /// </summary>
        public IList<ToneMetrics> CalculateTonalityMetrics(FftPlotModel fftInfo, ref IList<ToneInfo> toneInfo)
        {
            IList<ToneMetrics> retVal = new List<ToneMetrics>();
            MaxYValue = 0;
            float deltaFreq = (float)this.SlmRecord.GetFftFrequencySpan() / this.SlmRecord.GetFftNumLines();
            if (fftInfo.PlotType == FftPlotModel.TypeOfPlot.Overall)
            {
                if (fftInfo.DataType == FftPlotModel.TypeOfData.avg)
                {
                    // Only avg sets carry tone info; for max sets a message is shown and toneInfo
                    // keeps the value the caller passed in, which the loop below then iterates.
                    // The tree path never reaches the max case, because BuildTreeView omits max
                    // leaves and IterateRecursively unchecks them in tonality mode.
                    toneInfo = this.SlmRecord.FftOverall.ToneInfo;
                }
                else if (fftInfo.DataType == FftPlotModel.TypeOfData.max)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MsgBox.Show(LDCommon.Properties.Resources.GIDS_NO_TONE_MAX_PLOT_TONE_INFO,
                            "",
                            MessageBoxButton.OK,
                            MessageBoxImage.None,
                            MessageBoxResult.None,
                            WindowStyle.None,
                            MsgBox.DontShowList.ShowAlways);
                        return;
                    });
                }
            }
            else if (fftInfo.PlotType == FftPlotModel.TypeOfPlot.Measurement)
            {
                if (fftInfo.DataType == FftPlotModel.TypeOfData.avg)
                {
                    toneInfo = this.SlmRecord.FftHistory[fftInfo.SlmRecMeasIndex].ToneInfo;
                }
                else if (fftInfo.DataType == FftPlotModel.TypeOfData.max)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MsgBox.Show(LDCommon.Properties.Resources.GIDS_NO_TONE_MAX_PLOT_TONE_INFO,
                                    "",
                                     MessageBoxButton.OK,
                                     MessageBoxImage.None,
                                     MessageBoxResult.None,
                                     WindowStyle.None,
                                     MsgBox.DontShowList.ShowAlways);
                        return;
                    });
                }
            }

            foreach (ToneInfo thisTone in toneInfo)
            {
                IList<float> tmpFrequencies = null;
                IList<float> tmpLevels = null;
                ToneMetrics tp = new ToneMetrics();
                tmpFrequencies = new List<float>();
                tmpLevels = new List<float>();
                // Both ends must be above 0. Each line from start to end inclusive gets one point
                // at the same critical band level, giving a flat line: start 10, end 14 and
                // spacing 50 give five points from 500 to 700.
                if ((thisTone.CritBandStart > 0) && (thisTone.CritBandEnd > 0))
                {
                    for (int lineNumber = thisTone.CritBandStart; lineNumber <= thisTone.CritBandEnd; lineNumber++)
                    {
                        tmpFrequencies.Add(deltaFreq * lineNumber);
                        tmpLevels.Add(thisTone.GetCriticalBandLevel(thisTone.ToneLevel));
                    }
                    tp.CritBand = new TonePlot(tmpFrequencies, tmpLevels);
                }

                tmpFrequencies = new List<float>();
                tmpLevels = new List<float>();
                if ((thisTone.RegLineStart >= 0) && (thisTone.RegLineEnd > 0))
                {
                    for (int lineNumber = thisTone.RegLineStart; lineNumber <= thisTone.RegLineEnd; lineNumber++)
                    {
                        tmpFrequencies.Add(deltaFreq * lineNumber);
                        tmpLevels.Add(thisTone.GetRegressionLineLevel(lineNumber,
                                                                       thisTone.Slope, thisTone.Intercept));

                        // Only count the biggest y value that gets beyond the first point of the regression line.
                        this.MaxYValue = tmpLevels.Last() > this.MaxYValue ? (int)Math.Round(tmpLevels.Last()): this.MaxYValue;
                    }
                    tp.RegLine = new TonePlot(tmpFrequencies, tmpLevels);
                }
                tmpFrequencies = new List<float>();
                tmpLevels = new List<float>();
                // A single point at the tone frequency, at the critical band level, so the marker
                // sits on the band line.
                tmpFrequencies.Add(thisTone.ToneFreq);
                tmpLevels.Add(thisTone.GetCriticalBandLevel(thisTone.ToneLevel));
                tp.CenterFrq = new TonePlot(tmpFrequencies, tmpLevels);

                retVal.Add(tp);

                // The tone level also lifts MaxYValue, so the y axis covers each tone's peak.
                this.MaxYValue = thisTone.ToneLevel > this.MaxYValue ? (int)Math.Round(thisTone.ToneLevel): this.MaxYValue;
            }
            this.MinYValue = 0;

            return retVal;

        }

        /// <summary>
        /// Clears every set's IsChecked, applies the check state of each top-level tree item and
        /// its subtree, then redraws. Each tree item must be a Leaf or the cast throws. Returns the
        /// y range from InsertFftDataIntoChart.
        /// </summary>
        public int[] UpdateChartFromTree(SfChart fftChart,
                                           ref IList<ToneInfo> toneInfo,
                                           TreeViewAdv treeview,
                                           GraphTypes fftMode)
        {
            int noOfNodes = treeview.Items.Count;
            int tmpCount = 0;
            for (int i = 0; i < this.FftDataSets.Count; i++)
            {
                this.FftDataSets[i].IsChecked = false;
            }
            for (int i = 0; i < noOfNodes; i++)
            {
                Leaf node = (Leaf)treeview.Items.GetItemAt(i);
                this.IterateRecursively(node, fftMode, ref tmpCount);
            }

            return this.InsertFftDataIntoChart(fftChart, ref toneInfo, fftMode);

        }

        public void MouseMoveUpdateCursors(SfChart chart, IList<ToneInfo> toneInfo,
                                           TextBlock toneMetricsPanel, double position)
        {
            try
            {
                double seriesWidth = chart.SeriesClipRect.Width;
                double start = chart.PrimaryAxis.VisibleRange.Start;
                double delta = chart.PrimaryAxis.VisibleRange.Delta;
                // Converts the pointer's pixel offset to a frequency: width 800, visible start 0,
                // delta 10000 and position 200 give 2500.
                int eventFreq = (int)Math.Round(position / seriesWidth * delta + start);

                if (toneInfo != null)
                {
                    double leftValue = start;
                    double rightValue = chart.PrimaryAxis.VisibleRange.End;
                    // Each tone owns the span between the midpoints to its neighbours, with the
                    // first and last reaching the visible edges; tones at 1000, 2000 and 4000 own
                    // start to 1500, 1500 to 3000 and 3000 to end. The comparisons are strict, so
                    // a frequency exactly on a midpoint updates nothing, and the tones must be in
                    // ascending frequency order.
                    if (toneInfo.Count > 1)
                    {
                        for (int i = 0; i < toneInfo.Count; i++)
                        {
                            if (i == 0)
                            {
                                rightValue = (toneInfo[1].ToneFreq - toneInfo[0].ToneFreq) / 2 + toneInfo[0].ToneFreq;
                            }
                            else if (i == toneInfo.Count - 1)
                            {
                                leftValue = toneInfo[i].ToneFreq - (toneInfo[i].ToneFreq - toneInfo[i - 1].ToneFreq) / 2;
                                rightValue = chart.PrimaryAxis.VisibleRange.End;
                            }
                            else
                            {
                                leftValue = toneInfo[i].ToneFreq - (toneInfo[i].ToneFreq - toneInfo[i - 1].ToneFreq) / 2;
                                rightValue = (toneInfo[i + 1].ToneFreq - toneInfo[i].ToneFreq) / 2 + toneInfo[i].ToneFreq;
                            }
                            if ((eventFreq > leftValue) && (eventFreq < rightValue))
                            {
                                this.UpdateToneMetricsPanel(toneMetricsPanel, toneInfo[i]);
                                break;
                            }
                        }
                    }
                    else if (toneInfo.Count == 1)
                    {
                        // With a single tone the panel shows it wherever the pointer is.
                        this.UpdateToneMetricsPanel(toneMetricsPanel, toneInfo[0]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the panel with one line per metric followed by the quality flags, and sets a
        /// tooltip from legend entries 1 to 7, so that array needs at least eight entries. Any
        /// exception is swallowed and leaves the text as far as it got.
        /// </summary>
        private void UpdateToneMetricsPanel(TextBlock toneMetricsPanel, ToneInfo metrics)
        {
            try
            {
                toneMetricsPanel.Text = "";
                toneMetricsPanel.Text += PanelEntry("Tone:", "{0:F1}", "Hz", metrics.ToneFreq);
                toneMetricsPanel.Text += PanelEntry("Lpt:", "{0:F1}", "dB", metrics.ToneLevel);
                toneMetricsPanel.Text += PanelEntry("Lpn:", "{0:F1}", "dB", metrics.MaskingNoise);
                toneMetricsPanel.Text += PanelEntry("Lta:", "{0:F1}", "dB", metrics.Audibility);
                toneMetricsPanel.Text += PanelEntry("Kt:", "{0:F1}", "dB", metrics.Adjustment);
                toneMetricsPanel.Text += PanelEntry("Bcrit:", "{0:F1}", "Hz", metrics.CriticalBw);
                toneMetricsPanel.Text += PanelEntry("3dB:", "{0:F0}", "%", metrics.Bw3dB);
                toneMetricsPanel.Text += PanelEntry("Count:", "{0:F0}", "", this.SlmRecord.GetFftCount());
                toneMetricsPanel.Text += "----------------\n";
                toneMetricsPanel.Text += this.QualityMetrics(metrics);

                string qiLegend = @"Quality Indicators (QI) Legend" + Environment.NewLine +
                                  @"---------------------------------" + Environment.NewLine +
                                  FftExportXlsx.QualityIndicatorLegend[1] + Environment.NewLine +
                                  FftExportXlsx.QualityIndicatorLegend[2] + Environment.NewLine +
                                  FftExportXlsx.QualityIndicatorLegend[3] + Environment.NewLine +
                                  FftExportXlsx.QualityIndicatorLegend[4] + Environment.NewLine +
                                  FftExportXlsx.QualityIndicatorLegend[5] + Environment.NewLine +
                                  FftExportXlsx.QualityIndicatorLegend[6] + Environment.NewLine +
                                  FftExportXlsx.QualityIndicatorLegend[7];
                toneMetricsPanel.ToolTip = qiLegend;

            }
            catch { }
        }

        /// <summary>
        /// A value of -999 or lower prints --- instead of a number. Otherwise the label is padded
        /// to 8 characters and the format applied: Tone:, {0:F1}, Hz and 1234.56 give Tone:
        /// 1234.6 Hz. Every entry ends with a newline.
        /// </summary>
        private string PanelEntry(string label, string format, string units, float value)
        {
            string formattedStr = "";
            if (value <= -999)
            {
                formattedStr = label.PadRight(8) + "---";
            }
            else
            {
                formattedStr = label.PadRight(8) + format + " " + units;
                formattedStr = String.Format(formattedStr, value);
            }
            formattedStr += Environment.NewLine;
            return formattedStr;
        }

        /// <summary>
        /// Starts with QI: padded to 8 characters and appends a flag per failed check: % for the 3
        /// dB bandwidth, E for the effective bandwidth, R for the regression line, the weighting
        /// string when it is not A, W when the window is not Uniform, and T when the duration is
        /// below 60. An invalid regression line with a duration of 30 and no other flags gives QI:
        /// R T.
        /// </summary>
        private string QualityMetrics(ToneInfo metrics)
        {
            string qualityStr = "QI:";
            qualityStr = qualityStr.PadRight(8);

            if (!metrics.Is3dBBwOk)
                qualityStr += "% ";
            if (!metrics.IsEffBwOk)
                qualityStr += "E ";
            if (!metrics.IsRegLineValid)
                qualityStr += "R ";

            string weight = this.SlmRecord.GetRmsWeightString();
            if (weight != "A")
                qualityStr += weight + " ";
            if (this.SlmRecord.GetFftWindowString() != FftWindow.Uniform.ToString())
                qualityStr += "W ";
            if (this.SlmRecord.GetFftDuration() < 60)
                qualityStr += "T ";

            return qualityStr;
        }

        /// <summary>
        /// Shows the same eight labels, in the same order, as UpdateToneMetricsPanel writes, with
        /// no values.
        /// </summary>
        public void InitializeToneMetricsPanel(TextBlock toneMetricsPanel)
        {
            toneMetricsPanel.Text = "";
            toneMetricsPanel.Text += String.Format("Tone:\n");
            toneMetricsPanel.Text += String.Format("Lpt:\n");
            toneMetricsPanel.Text += String.Format("Lpn:\n");
            toneMetricsPanel.Text += String.Format("Lta:\n");
            toneMetricsPanel.Text += String.Format("Kt:\n");
            toneMetricsPanel.Text += String.Format("Bcrit:\n");
            toneMetricsPanel.Text += String.Format("3dB:\n");
            toneMetricsPanel.Text += String.Format("Count:");
        }

        /// <summary>
        /// A custom palette with a single brush gives the series one colour; the stroke is set too
        /// so the line matches.
        /// </summary>
        private static void SetSeriesCustomColor(FastLineSeries series, Brush color)
        {
            series.Palette = ChartColorPalette.Custom;
            series.ColorModel.CustomBrushes = new List<Brush>();
            series.ColorModel.CustomBrushes.Add(color);
            series.Stroke = color;
        }

        /// <summary>
        /// Collects the first point of each tone's centre plot into one list. An exception, such as
        /// a null entry, stops collection but keeps the points gathered so far. The CenterFrqs name
        /// makes AddSeriesToChart draw them as markers; plotsIndex is used but not advanced here.
        /// </summary>
        private int[] AddToneCenterIndicatorsToChart(SfChart fftChart,
                                                       IList<ToneMetrics> tonePlots,
                                                       ref int plotsIndex)
        {
            List<FftPlotPoint> plot = null;
            plot = new List<FftPlotPoint>();
            try
            {
                foreach (ToneMetrics tp in tonePlots)
                {
                    FftPlotPoint plotPoint = new FftPlotPoint(tp.CenterFrq.Frqs[0], tp.CenterFrq.Vals[0]);
                    plot.Add(plotPoint);
                }
            }
            catch { }
            return AddSeriesToChart(fftChart, plot, plotsIndex, "", "CenterFrqs");
        }

        /// <summary>
        /// Pairs each frequency with the set's value at the same index, so the result has one point
        /// per frequency.
        /// </summary>
        public List<FftPlotPoint> GetNextPlot(int index)
        {
            int noFreqs = this.Frequencies.Count;
            List<FftPlotPoint> retVal = new List<FftPlotPoint>();
            for (int i = 0; i < noFreqs; i++)
            {
                retVal.Add(new FftPlotPoint(
                    this.Frequencies[i],
                    this.FftDataSets[index].LinePlot[i]));
            }
            return retVal;
        }

        /// <summary>
        /// Returns null for a null plot; otherwise pairs Frqs and Vals by index, so Vals needs at
        /// least as many entries as Frqs.
        /// </summary>
        public List<FftPlotPoint> GetTonalityPlot(TonePlot toneplot)
        {
            List<FftPlotPoint> retVal = null;
            if (toneplot != null)
            {
                int tpSize = toneplot.Frqs.Count;
                retVal = new List<FftPlotPoint>();
                for (int i = 0; i < tpSize; i++)
                {
                    retVal.Add(new FftPlotPoint(
                        toneplot.Frqs[i], toneplot.Vals[i]));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gives the whole chart a custom palette of fourteen brushes that series would take in
        /// turn.
        /// </summary>
        private void DefineCustomColorPallette(SfChart fftChart)
        {
            fftChart.Palette = ChartColorPalette.Custom;
            fftChart.ColorModel.CustomBrushes = new List<Brush>();
            fftChart.ColorModel.CustomBrushes.Add(Brushes.Blue);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.Firebrick);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.Orange);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.Brown);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.Green);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.Purple);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.DarkGoldenrod);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.Cyan);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.MediumSeaGreen);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.MediumTurquoise);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.MediumVioletRed);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.MediumSpringGreen);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.MediumOrchid);
            fftChart.ColorModel.CustomBrushes.Add(Brushes.MediumSlateBlue);
        }

        /// <summary>
        /// Widens the running range with one value, truncated toward zero by the int cast: 57.9
        /// becomes 57 and -3.7 becomes -3. Because of the else, one value never moves both ends.
        /// </summary>
        private void CheckForMinMaxValues(double val)
        {
            if (val > this.MaxYValue)
            {
                this.MaxYValue = (int)val;
            }
            else if (val < this.MinYValue)
            {
                this.MinYValue = (int)val;
            }
        }

        /// <summary>
        /// Rounds up a number to a multiple of 10.
        /// </summary>
        /// <param name="value">The value to be rounded.</param>
        /// <returns>Rounded value .</returns>
        private int RoundUp(int value)
        {
            // Rounds a non-negative value up to the next multiple of 10 with integer division: 41
            // gives 50 and 40 stays 40.
            return 10 * ((value + 9) / 10);
        }

        /// <summary>
        /// Rounds down a number to a multiple of 10.
        /// </summary>
        /// <param name="value">The value to be rounded.</param>
        /// <returns>Rounded value to interval of 10.</returns>
        private int RoundDown(int value)
        {
            // Floor keeps negative values correct: -15 gives -20 and 37 gives 30.
            return (int)(10 * Math.Floor(value / 10.0));
        }

        protected virtual void OnPlotTonalityGraphs(FftFileViewModel.PlotTonalityGraphsEventArgs e)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            var handler = this.PlotTonalityGraphs;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
