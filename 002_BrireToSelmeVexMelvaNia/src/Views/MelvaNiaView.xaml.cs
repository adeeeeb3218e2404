/*
 * Shows one heat-map image over a chart and lets the user move through time. Arrow keys over the
 * plot area scroll or zoom the X window, and the zoom-full menu resets it to the whole sample
 * list; each path rewrites the scale values, then calls ClearAndRegenerateHeatMap. That method
 * renders a new image through MelvaNiaModel, empties the view model's ChartContainer and adds a
 * fresh MelvaNiaView on the same view model, so each navigation replaces this instance. Text notes
 * added from the context menu go into the record's note list and raise updateNotes.
 * CreateAllObaHeatMaps separately writes the full set of bitmaps to disk under the names the path
 * regex later strips.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.MelvaNia.Behaviors;
using BrireTo.SelmeVex.GalviLia.Utilities;
using BrireTo.SelmeVex.MelvaNia.Models;
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using Syncfusion.UI.Xaml.Charts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.MelvaNia.Views
{
    /// <summary>
    /// Interaction logic for MelvaNiaView.xaml
    /// </summary>
    public partial class MelvaNiaView : UserControl
    {
        /// <summary>
        /// Null when the view is built with the parameterless constructor, in which case
        /// ClearAndRegenerateHeatMap does nothing. The event handlers read through it directly.
        /// </summary>
        public MelvaNiaViewModel viewModel;
        public bool zoomInProgress = false;

        #region Events and Event Handlers

        /// <summary>
        /// Raised only by FireUpdateNotesEvent, and always with AnnotChange.Added.
        /// </summary>
        public event AnnotationChangedEvent updateNotes = null;

        #endregion

        public MelvaNiaView()
        {
            InitializeComponent();
            // Every constructor path runs this, since the view-model constructor chains here. As a
            // result, each replacement view attaches its own MouseEventsBehavior to the parent of
            // ChartParent.
            Interaction.GetBehaviors(ChartParent.Parent).Add(new MouseEventsBehavior());
        }

        public MelvaNiaView(MelvaNiaViewModel _viewModel) : this()
        {
            viewModel = _viewModel;
            this.DataContext = viewModel;
            // Without a record, the legend keeps its XAML content and ZAxisUnits is left
            // unchanged. With one, the legend shows the series name with the placeholder 00.000
            // until the first mouse move replaces it with LegendText.
            if (viewModel.HvmRecord != null)
            {
                LegendLabel.Content = string.Format("{0}: {1} {2}", viewModel.SeriesName, "00.000", viewModel.HvmRecord.SelectedUnitsString);
                viewModel.ZAxisUnits = viewModel.HvmRecord.SelectedUnitsString;
            }
        }

        public void UpdateAnnotations()
        {
            // Draws the notes at once and then again through the delayed call with 2000, the same
            // pair of calls that Window_SizeChanged makes.
            LDAnnotation.DrawAnnotation(viewModel.HvmRecord, HeatMap, "unknown");
            LDAnnotation.DelayedDrawAnnotation(viewModel.HvmRecord, HeatMap, 2000);
        }

        /// <summary>
        /// when the window changes size, we need to redraw the annotations so it stays where it belongs
        /// </summary>
        private void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            LDAnnotation.DrawAnnotation(viewModel.HvmRecord, HeatMap, "unknown");
            LDAnnotation.DelayedDrawAnnotation(viewModel.HvmRecord, HeatMap, 2000);
        }

        #region Event Handlers

        private void HeatMap_MouseMove(object sender, MouseEventArgs e)
        {
            // Only copies text already in the view model; LegendText is not computed here.
            LegendLabel.Content = viewModel.LegendText;
        }

        private void ContextMenuItem_SpectrogramZoomFull(object sender, RoutedEventArgs e)
        {
            // Resets the window to the first and last timestamps of H200Data, which must hold at
            // least one entry. The scale values are re-applied unchanged before the redraw.
            DateTime begin = viewModel.H200Data[0].TimeStamp;
            DateTime end = viewModel.H200Data[viewModel.H200Data.Count - 1].TimeStamp;
            UpdateScaleValues(viewModel.AutoScale, viewModel.ZAxisMaxValue, viewModel.ZAxisMinValue);
            ClearAndRegenerateHeatMap(begin, end, true);
        }

        private void ContextMenuItem_SpectrogramAddTextNote(object sender, RoutedEventArgs e)
        {
            MeterAnnotation meterAnnotation = LDAnnotation.AddNoteToChart(this.HeatMap, viewModel.AnnotationLocation);
            // A null result adds nothing. Only a returned note reaches the record's list, the plot
            // and the updateNotes subscribers.
            if (meterAnnotation != null)
            {
                viewModel.HvmRecord.MeterNotesList.Add(meterAnnotation);
                LDAnnotation.InsertNoteIntoPlot(viewModel.HvmRecord, this.HeatMap, meterAnnotation);
                FireUpdateNotesEvent();

            }

        }

        private void FireUpdateNotesEvent()
        {
            AnnotationChangedEventArgs eChanged = new AnnotationChangedEventArgs();
            eChanged.noteChange = AnnotChange.Added;
            // With no subscribers attached, raising the event does nothing.
            if (updateNotes != null)
            {
                updateNotes(this, eChanged);
            }
        }

        //Swaps the item's template for the delete template
        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            (((sender as MenuItem).TemplatedParent) as ContentPresenter).ContentTemplate = LDSpectrogram.Resources["DeleteTemplate"] as DataTemplate;
        }

        #endregion

        /// <summary>
        /// Only writes the view model and raises its change notifications; nothing is redrawn, so
        /// callers follow this with ClearAndRegenerateHeatMap.
        /// </summary>
        public void UpdateScaleValues(bool autoscale, double zAxisMaxVal, double zAxisMinVal)
        {
            viewModel.AutoScale = autoscale;
            viewModel.ZAxisMaxValue = zAxisMaxVal;
            viewModel.ZAxisMinValue = zAxisMinVal;
        }

        public void ClearAndRegenerateHeatMap(DateTime begin, DateTime end, bool zoomOut = false)
        {
            if (viewModel != null)
            {
                // The container is emptied before rendering, so if no image name comes back the
                // container is left empty.
                viewModel.ChartContainer.Children.Clear();

                MelvaNiaModel heatmapModel = new MelvaNiaModel();
                string imagePath = viewModel.LdChartBackground.ImageSource.ToString();
                if (imagePath.IndexOf("file:") >= 0)
                    imagePath = imagePath.Substring(8);
                // Drops the "_axis_series_bands" suffix and any zoom suffix that SaveHeatMap added.
                imagePath = Regex.Replace(imagePath, @"(_[^_]+){3}(_zm\$*)?\.bmp$", string.Empty);
                string imageName = string.Empty;
                // The returned name is loaded below as an absolute URI, so it must be a full path.
                imageName = heatmapModel.CreateSingleObaHeatMap(viewModel, imagePath, begin, end);
                if (!string.IsNullOrEmpty(imageName))
                {
                    ImageBrush chartBrush = new ImageBrush();
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri(imageName, UriKind.Absolute);
                    img.EndInit();
                    chartBrush.Stretch = Stretch.Fill;
                    chartBrush.ImageSource = img;

                    viewModel.LdChartBackground = chartBrush;
                    // The window bounds are stored only after a new image loads, so an empty
                    // result leaves the previous bounds in place.
                    viewModel.XAxisMinValue = begin;
                    viewModel.XAxisMaxValue = end;
                    // The new view binds the same view model and takes the place of this one,
                    // which the Clear above removed from the container.
                    MelvaNiaView heatmapChartSingleOba = new MelvaNiaView(viewModel);
                    heatmapChartSingleOba.updateNotes = updateNotes;   // the new view keeps the note handlers
                    viewModel.ChartContainer.Children.Add(heatmapChartSingleOba);
                }
            }
        }

        /// <summary>
        /// Method to create ALL possible OBA heat maps
        /// </summary>
        public bool CreateAllObaHeatMaps(HvmRecord record, string filePathName)
        {
            MelvaNiaModel heatmapModel = new MelvaNiaModel();
            double maxScale = 0.0;
            double minScale = 0.0;
            bool autoSpectogramScale = RegistryAccess.Get("Options", "AutoSpectrogramScaling", true);

            // With auto scaling on, the scale strings are never read and both bounds stay 0.0.
            if (autoSpectogramScale == false)
            {
                string maxValueString = RegistryAccess.Get<string>("Options", "SpectrogramMaxScale", "100");
                string minValueString = RegistryAccess.Get<string>("Options", "SpectrogramMinScale", "0");

                double result;
                // A value that fails to parse leaves that bound at 0.0.
                if (Double.TryParse(maxValueString, out result))
                    maxScale = result;

                result = 0;
                if (Double.TryParse(minValueString, out result))
                    minScale = result;
            }

            bool success = true;
            List<System.Drawing.Bitmap> bitmapList = null;
            List<H1IntervalData> h200Data = record.HVMSampleData;
            string path = Path.GetDirectoryName(filePathName);
            string fileName = Path.GetFileNameWithoutExtension(filePathName);
            // For a filePathName of C:\data\rec.hvm this gives C:\data\rec, to which each bitmap's
            // suffix is appended.
            string currentPath = path + "\\" + fileName;
            try
            {
                if (record.FullOba)
                {
                    // DrawHeatmaps must return at least eight bitmaps in the order X, Y, Z, then
                    // Sum, with RMS before Peak for each; the list index decides the file suffix.
                    bitmapList = heatmapModel.DrawHeatmaps(record, h200Data, ObaBandwidth.L1FullBandwidth, h200Data.Count, 13, currentPath,
                        autoSpectogramScale, maxScale, minScale);
                    bitmapList[0].Save(currentPath + "_X_RMS_11.bmp");
                    bitmapList[1].Save(currentPath + "_X_Peak_11.bmp");
                    bitmapList[2].Save(currentPath + "_Y_RMS_11.bmp");
                    bitmapList[3].Save(currentPath + "_Y_Peak_11.bmp");
                    bitmapList[4].Save(currentPath + "_Z_RMS_11.bmp");
                    bitmapList[5].Save(currentPath + "_Z_Peak_11.bmp");
                    bitmapList[6].Save(currentPath + "_Sum_RMS_11.bmp");
                    bitmapList[7].Save(currentPath + "_Sum_Peak_11.bmp");
                }

                if (record.ThirdOba)
                {
                    // Both flags can be set. In that case this second set is written after the
                    // first, to files ending in _13.
                    if (bitmapList != null)
                        bitmapList.Clear();

                    bitmapList = heatmapModel.DrawHeatmaps(record, h200Data, ObaBandwidth.L3FullBandwidth, h200Data.Count, 39, currentPath,
                        autoSpectogramScale, maxScale, minScale);
                    bitmapList[0].Save(currentPath + "_X_RMS_13.bmp");
                    bitmapList[1].Save(currentPath + "_X_Peak_13.bmp");
                    bitmapList[2].Save(currentPath + "_Y_RMS_13.bmp");
                    bitmapList[3].Save(currentPath + "_Y_Peak_13.bmp");
                    bitmapList[4].Save(currentPath + "_Z_RMS_13.bmp");
                    bitmapList[5].Save(currentPath + "_Z_Peak_13.bmp");
                    bitmapList[6].Save(currentPath + "_Sum_RMS_13.bmp");
                    bitmapList[7].Save(currentPath + "_Sum_Peak_13.bmp");
                }
            }
            catch (Exception ex)
            {
                // Any failure in drawing or saving skips the remaining saves and returns false,
                // while files already written stay on disk. With neither flag set, nothing is
                // written and true is returned.
                success = false;
                ConsoleHelper.WriteLine(string.Format("Exception occurred while creating HeatMaps: {0}", ex.Message));
            }
            return success;
        }

        private void HeatMap_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Other keys pass through untouched. Arrow keys act only while the mouse is strictly
            // inside the plot rectangle.
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
            {
                Rect seriesRect = HeatMap.SeriesClipRect;
                Point position = Mouse.GetPosition(HeatMap);
                //First determine if the mouse is in the 'plot area for the chart'
                if (position.X > seriesRect.Left && position.X < seriesRect.Right &&
                    position.Y > seriesRect.Top && position.Y < seriesRect.Bottom)
                {
                    if (e.Key == Key.Left || e.Key == Key.Right) //scroll back or foward in x-Axis
                    {
                        int offSetSign = e.Key == Key.Left ? -1 : 1;
                        // Scrolls only when the window is not already at the edge in the chosen
                        // direction; otherwise the key does nothing.
                        if ((viewModel.XAxisMinValue > viewModel.HvmRecord.HVMSampleData[0].TimeStamp && offSetSign < 0)
                            || (viewModel.XAxisMaxValue < viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp && offSetSign > 0))
                        {
                            TimeSpan range = viewModel.XAxisMaxValue - viewModel.XAxisMinValue;
                            double newPosOffset = range.TotalSeconds * offSetSign;    //Scroll 75% of the way to the left or right depending on the key
                            // Example: a window of 10:00:00 to 10:01:00 with Right gives a 60 s
                            // offset, of which 45 s is applied, so the window becomes 10:00:45 to
                            // 10:01:45. If the last sample is at 10:01:30, the pin below turns
                            // that into 10:00:30 to 10:01:30, keeping the 60-second width.
                            DateTime newMinVal = viewModel.XAxisMinValue + TimeSpan.FromSeconds(newPosOffset * .75);
                            DateTime newMaxVal = newMinVal + range;
                            //Pin backward movements at the left limit
                            if (System.DateTime.Compare(newMinVal, viewModel.HvmRecord.HVMSampleData[0].TimeStamp) < 0)
                            {
                                newMinVal = viewModel.HvmRecord.HVMSampleData[0].TimeStamp;
                                newMaxVal = newMinVal + range;
                            }
                            //Pin foward movements at the right limit
                            else if (System.DateTime.Compare(newMaxVal, viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp) > 0)
                            {
                                newMaxVal = viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp;
                                newMinVal = newMaxVal - range;
                            }
                            /// Call the zoom in/out
                            this.UpdateScaleValues(viewModel.AutoScale, viewModel.ZAxisMaxValue, viewModel.ZAxisMinValue);
                            this.ClearAndRegenerateHeatMap(newMinVal, newMaxVal);
                            return;
                        }
                    }

                    else if (e.Key == Key.Up || e.Key == Key.Down)
                    /// Determine if the multiplier 'maxVal - minVal' is greater that the total time of the dataset
                    /// If it is keep it at that size but otherwise shrink where the min/max values go.
                    {
                        //Check if we should even process this at all
                        TimeSpan totalTimeSpan = viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp - viewModel.HvmRecord.HVMSampleData[0].TimeStamp;
                        int offSetSign = e.Key == Key.Down ? -1 : 1;           // UP is zoom in, Down is zoom out
                        TimeSpan range = viewModel.XAxisMaxValue - viewModel.XAxisMinValue;
                        double rangeValue = range.TotalSeconds;
                        // The cursor time is taken from the current window before any change, and
                        // zooming in centres the new window on it.
                        DateTime mousePosTime = GetPosOfCursor(seriesRect, position, range, viewModel.XAxisMinValue);
                        //The up/down keys only apply if the range is greater than  atleast 3 seconds
                        if ((rangeValue > 3.00 && offSetSign > 0) || (offSetSign < 0 && range.TotalSeconds < totalTimeSpan.TotalSeconds))
                        {
                            DateTime newMinVal, newMaxVal;
                            if (offSetSign > 0)
                            {
                                // Halves the window around the cursor. For example, a 60-second
                                // window with the cursor at 10:00:20 becomes 10:00:05 to 10:00:35.
                                newMinVal = mousePosTime - TimeSpan.FromSeconds(rangeValue * .25);
                                newMaxVal = mousePosTime + TimeSpan.FromSeconds(rangeValue * .25);
                            }
                            //Expand the range outward in both directions
                            else
                            {
                                // Widens the window by half. For example, a 60-second window grows
                                // by 15 seconds on each side, to 90 seconds.
                                newMinVal = viewModel.XAxisMinValue - TimeSpan.FromSeconds(rangeValue * .25);
                                newMaxVal = viewModel.XAxisMaxValue + TimeSpan.FromSeconds(rangeValue * .25);
                            }

                            //Pin backward movements at the left limit
                            range = newMaxVal - newMinVal;
                            // The range was just recomputed from the new bounds, so the pins below
                            // shift the window without undoing the zoom.
                            if (System.DateTime.Compare(newMinVal, viewModel.HvmRecord.HVMSampleData[0].TimeStamp) < 0)
                            {
                                newMinVal = viewModel.HvmRecord.HVMSampleData[0].TimeStamp;
                                newMaxVal = newMinVal + range;
                            }
                            //Pin foward movements at the right limit
                            else if (System.DateTime.Compare(newMaxVal, viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp) > 0)
                            {
                                newMaxVal = viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp;
                                newMinVal = newMaxVal - range;
                            }


                            /// Call the zoom in/out
                            this.UpdateScaleValues(viewModel.AutoScale, viewModel.ZAxisMaxValue, viewModel.ZAxisMinValue);
                            this.ClearAndRegenerateHeatMap(newMinVal, newMaxVal);
                        }
                    }

                }//end if
            }
        }

        /// <summary>
        /// Maps the cursor's X position linearly onto the window. For example, with the plot
        /// spanning 50 to 450 and the cursor at 150, 25 percent of a 60-second range places it 15
        /// seconds after minVal.
        /// </summary>
        private DateTime GetPosOfCursor(Rect rc, Point cursor, TimeSpan range, DateTime minVal)
        {
            //First determine where in the ChartPlotArea we are
            double percentChart = (cursor.X - rc.Left) / (rc.Right - rc.Left);  //ChartPlotArea for Xaxis
            double seconds = range.TotalSeconds * percentChart;
            return (minVal + TimeSpan.FromSeconds(seconds));
        }
    }
}
