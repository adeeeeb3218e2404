using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BrireTo.SelmeVex.MelvaNia.Models
{
    /// <summary>
    /// Builds eight heat-map bitmaps per call, one for each axis/series pair, and saves only the
    /// pair the view model selects.
    /// </summary>
    public class MelvaNiaModel
    {
        private List<Color> colorPalette = new List<Color>();
        private const int NUM_BITMAPS = 8;
        private const int HSV_MAX_COLOR_ANGLE = 235; // Best max for visibility, from Red to Blue at 75% HSV
        private const int NUM_PAD_COLS = 1;       // Number of image pad columns to add at begin and end of data. Avoid clashing color as the zoom window data updates.
        public const int MAX_BITMAP_WIDTH = 2048;   // Using one pixel as a heatmap data point on the x-axis



        public MelvaNiaModel()
        {
            // Palette runs from hue 235 down to 1, so index 0 is the low end (blue side) and the
            // last index, 234, is red; 235 entries in all.
            for (double i = HSV_MAX_COLOR_ANGLE; i > 0; i--)
            {
                var color = ColorFromHSV(i, .75, 1);
                colorPalette.Add(color);
            }
        }

        public string CreateSingleObaHeatMap(MelvaNiaViewModel viewModel,
            string filePathName, DateTime xAxisMin, DateTime xAxisMax)
        {
            List<Bitmap> bitmapList = null;
            List<H1IntervalData> thisHvmH1intervals = new List<H1IntervalData>();

            // The end index is exclusive, so the interval at xAxisMax itself is not drawn.
            int start = FindIndexOfValue(viewModel.H200Data, xAxisMin);
            int end = FindIndexOfValue(viewModel.H200Data, xAxisMax);

            for (int i = start; i < end; i++)
            {
                thisHvmH1intervals.Add(viewModel.HvmRecord.HVMSampleData[i]);
            }

            string retVal = string.Empty;

            string dir = Path.GetDirectoryName(filePathName);
            string name = Path.GetFileNameWithoutExtension(filePathName);
            string savePath = dir + "\\" + name;

            try
            {
                if (viewModel.ObaTypeSelected == ObaType.Full)
                {
                    // Height is the band count: 13 full-octave rows or 39 third-octave rows.
                    bitmapList = DrawHeatmaps(viewModel, thisHvmH1intervals, ObaBandwidth.Full, thisHvmH1intervals.Count, 13, savePath, true);
                    if (viewModel.SelectedAxis == LDAxis.X && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[0], savePath + "_X_RMS_11.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.X && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[1], savePath + "_X_Peak_11.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Y && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[2], savePath + "_Y_RMS_11.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Y && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[3], savePath + "_Y_Peak_11.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Z && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[4], savePath + "_Z_RMS_11.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Z && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[5], savePath + "_Z_Peak_11.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.XYZSum && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[6], savePath + "_Sum_RMS_11.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.XYZSum && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[7], savePath + "_Sum_Peak_11.bmp");
                }
                else
                {
                    if (bitmapList != null)
                        bitmapList.Clear();

                    bitmapList = DrawHeatmaps(viewModel, thisHvmH1intervals, ObaBandwidth.ThirdOct, thisHvmH1intervals.Count, 39, savePath, true);
                    if (viewModel.SelectedAxis == LDAxis.X && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[0], savePath + "_X_RMS_13.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.X && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[1], savePath + "_X_Peak_13.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Y && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[2], savePath + "_Y_RMS_13.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Y && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[3], savePath + "_Y_Peak_13.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Z && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[4], savePath + "_Z_RMS_13.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.Z && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[5], savePath + "_Z_Peak_13.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.XYZSum && viewModel.SeriesName == SeriesName.Rms)
                        retVal = SaveHeatMap(bitmapList[6], savePath + "_Sum_RMS_13.bmp");
                    else if (viewModel.SelectedAxis == LDAxis.XYZSum && viewModel.SeriesName == SeriesName.Peak)
                        retVal = SaveHeatMap(bitmapList[7], savePath + "_Sum_Peak_13.bmp");
                }
            }
            catch (Exception ex)
            {
                // Any failure yields an empty path, which callers can treat as "nothing saved".
                retVal = string.Empty;
                ConsoleHelper.WriteLine($"Exception occurred while creating HeatMaps: {ex.Message}");
            }

            return retVal;
        }

        private string SaveHeatMap(Bitmap heatmap, string fileName)
        {
            try
            {
                // On a name clash the name gains "_zm" first; a name that already contains "_zm"
                // is altered again until it no longer exists.
                int iter = 1;
                // If the file/path exists, append a suffix to the name.
                while (File.Exists(fileName))
                {
                    if (fileName.IndexOf("_zm") >= 0)
                        fileName = fileName.Replace(".bmp", string.Format("$.bmp", iter++));  // Add or increment zoom suffix.
                    else
                        fileName = fileName.Replace(".bmp", string.Format("_zm.bmp", iter++));  // Add or increment zoom suffix.
                }
                heatmap.Save(fileName);
            }
            catch (Exception)
            {
                fileName = string.Empty;
            }

            return fileName;
        }

        /// <summary>
        /// Will only draw the H2 OBA data. gets called from the standard HVM report and the zoom and pan feature.
        /// Called by the zoom and pan feature if the zoomOrPan flag is set to true.
        /// </summary>
        public List<Bitmap> DrawHeatmaps(HvmRecord record, List<H1IntervalData> data,
            ObaBandwidth obaBw, int width, int height, string savePath, bool autoScale,
            double zAxisMax, double zAxisMin, bool zoomOrPan = false)
        {
            MelvaNiaViewModel vm = new MelvaNiaViewModel();
            vm.HvmRecord = record;
            vm.AutoScale = autoScale;
            vm.ZAxisMaxValue = zAxisMax;
            vm.ZAxisMinValue = zAxisMin;
            return DrawHeatmaps(vm, data, obaBw, width, height, savePath, zoomOrPan);
        }

        /// <summary>
        /// Consolidated function that creates the heat map(s).
        /// </summary>
        private List<Bitmap> DrawHeatmaps(MelvaNiaViewModel viewModel, List<H1IntervalData> data, ObaBandwidth obaBw, int width,
            int height, string savePath, bool zoomOrPan = false)
        {
            List<H1IntervalData> compressedData = null;
            Bitmap[] bitmaps = new Bitmap[NUM_BITMAPS];

            try
            {
                // Data up to 2048 points is drawn one interval per pixel; longer data is
                // compressed and the width follows the compressed count.
                if (data.Count <= MAX_BITMAP_WIDTH)
                    compressedData = data;
                else
                {
                    compressedData = CompressData(data, obaBw, MAX_BITMAP_WIDTH);
                    width = compressedData.Count;
                }

                for (int i = 0; i < NUM_BITMAPS; i++)
                {
                    // One extra pad column holds the duplicated first column, which shifts every
                    // later column right by one.
                    bitmaps[i] = new Bitmap(width + NUM_PAD_COLS, height, PixelFormat.Format24bppRgb);
                }

                List<H2ObaBin> intervalObaDataMax = new List<H2ObaBin>();
                for (int i = 0; i < ((obaBw == ObaBandwidth.Full) ? 13 : 39); i++)
                {
                    intervalObaDataMax.Add(new H2ObaBin());
                }

                double[] multiplier = Enumerable.Repeat(1.0d, NUM_BITMAPS).ToArray();
                double[] offset = Enumerable.Repeat(0.0d, NUM_BITMAPS).ToArray();
                // Start values act as sentinels for auto-scaling; only levels of zero or more ever
                // replace them.
                double[] dataMin = Enumerable.Repeat(10000.0d, NUM_BITMAPS).ToArray();
                double[] dataMax = Enumerable.Repeat(-10000.0d, NUM_BITMAPS).ToArray();

                int i1 = 0;

                try
                {
                    // Calculate the min and max levels (colors) of the whole data set.
                    // If zoomOrPan is true, then we are using the full dataset and not the zoom clamped dataset.
                    List<H1IntervalData> dataToUse = null;
                    // Zoom and pan scale colours against the whole record so colours stay stable
                    // while the visible window moves.
                    if (zoomOrPan)
                    {
                        dataToUse = viewModel.HvmRecord.HVMSampleData;
                    }
                    else
                    {
                        dataToUse = compressedData;
                    }

                    foreach (H2IntervalData row in dataToUse)
                    {
                        foreach (H2ObaBin ob in (obaBw == ObaBandwidth.Full) ? row.FullOba : row.ThirdOba)
                        {
                            i1 = 0;
                            // The inner counter resets per bin, so each property feeds the same
                            // slot in dataMin and dataMax across all bins and rows.
                            foreach (PropertyInfo prop in typeof(H2ObaBin).GetProperties())
                            {
                                float value = (float)prop.GetValue(ob, null);

                                if (viewModel.AutoScale)
                                {
                                    if (value >= 0)
                                    {
                                        dataMin[i1] = value < dataMin[i1] ? value : dataMin[i1];
                                        dataMax[i1] = value > dataMax[i1] ? value : dataMax[i1];
                                    }
                                }
                                else
                                {
                                    dataMin[i1] = viewModel.ZAxisMinValue;
                                    dataMax[i1] = viewModel.ZAxisMaxValue;
                                }

                                i1++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteLine($"Error while creating Heatmaps: {ex.Message}");
                }

                i1 = 0;

                //**** Build the multiplier and offset arrays based on the min and max values. 
                foreach (var item in multiplier)
                {
                    // When every value in a series is equal, max - min is zero and the multiplier
                    // becomes infinite; with no non-negative values the range stays -10000..10000.
                    multiplier[i1] = (colorPalette.Count / (dataMax[i1] - dataMin[i1]));
                    offset[i1] = dataMin[i1];
                    i1++;
                }

                int j = 0;
                List<H2ObaBin> oneOctRow = null;

                // Build the column pixels and insert into the bitmap. One timestamp at a time.
                //      A timestamp column of pixels contains a single vibration line water fall graph.
                foreach (H2IntervalData timestampData in compressedData)
                {
                    oneOctRow = (obaBw == ObaBandwidth.Full) ? timestampData.FullOba : timestampData.ThirdOba;
                    WriteColumnOfBitmap(colorPalette, bitmaps, multiplier, offset, j, oneOctRow);

                    // Duplicate the first column, so the user can tell if the selected start index falls on an existing buffer (timing) boundary.
                    if (j == 0)
                        WriteColumnOfBitmap(colorPalette, bitmaps, multiplier, offset, j, oneOctRow);

                    j++;
                }

                // Duplicate the last column to cover what was originally two columns. That way, the stop index can fall on an existing or missing buffer (timing) boundary.
                WriteColumnOfBitmap(colorPalette, bitmaps, multiplier, offset, j, oneOctRow);
            }
            catch (Exception ex)
            {
                // An exception with this section of code is non-fatal. Just don't create heatmaps. The Peak/RMS charts and the H2 Avg values will still be available.
                ConsoleHelper.WriteLine($"Exception During DrawHeatMaps: {ex.Message}");
            }
            // Any failure returns the array as it stands, so some entries may be null or partly
            // drawn.
            return new List<Bitmap>(bitmaps);
        }

        private static void WriteColumnOfBitmap(List<Color> colorPalette, Bitmap[] bitmaps,
            double[] multiplier, double[] offset, int timeIndex, List<H2ObaBin> intervalObaData)
        {
            // Rows are written bottom-up: the first band goes to the bottom pixel row, so the
            // lowest band sits at the bottom of the image.
            int octOffset = intervalObaData.Count - 1;
            foreach (H2ObaBin ob in intervalObaData)
            {
                int i = 0;
                // Property order of H2ObaBin picks the bitmap index, so it must match the
                // eight-bitmap layout and the order used for the min/max arrays.
                foreach (PropertyInfo prop in typeof(H2ObaBin).GetProperties())
                {
                    // Scales a level into the palette: (value - min) * 235 / (max - min), e.g. min
                    // 10, max 57, value 33 gives 23 * 5 = 115.
                    int colorIndex = (int)Math.Round((double)((float)((float)prop.GetValue(ob, null) - offset[i]) * (float)multiplier[i]));
                    // Values above the range clamp to the last colour and values below clamp to
                    // index 0, so fixed z-axis limits never index outside the palette.
                    colorIndex = (colorIndex < colorPalette.Count) ? colorIndex : (colorPalette.Count - 1);
                    colorIndex = (colorIndex >= 0) ? colorIndex : 0;
                    bitmaps[i++].SetPixel(timeIndex, octOffset, colorPalette[colorIndex]);
                }
                octOffset--;
            }
        }

        /// <summary>
        /// Returns the index whose whole-second timestamp range contains val; values before the
        /// first timestamp give 0 and values at or past the last give the last index.
        /// </summary>
        private int FindIndexOfValue(List<H1IntervalData> datalist, DateTime val, int startLooking = 0)
        {
            int retVal = 0;
            int count = datalist.Count() - 1;

            val = RoundToSeconds(val);

            for (int i = startLooking; i < count; i++)
            {
                if (val >= RoundToSeconds(datalist[i].TimeStamp) &&
                    val < RoundToSeconds(datalist[i + 1].TimeStamp))
                {
                    retVal = i;
                    break;
                }
            }

            // Checked separately because the loop stops one short of the last element so it can
            // compare with i + 1.
            if (val >= RoundToSeconds(datalist[count].TimeStamp))
                retVal = count;

            return retVal;
        }

        private DateTime RoundToSeconds(DateTime value)
        {
            var milliseconds = value.Millisecond;
            return value.AddMilliseconds(-milliseconds);
        }

        #region COLOR FUNCTIONS
        private static Color ColorFromHSV(double hue, double saturation, double value)
        {
            // Standard HSV-to-RGB sector split: hi picks one of six 60-degree sectors and f is the
            // position inside it.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value *= 255;
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

            if (hi == 0)
                return Color.FromArgb(255, v, t, p);
            else if (hi == 1)
                return Color.FromArgb(255, q, v, p);
            else if (hi == 2)
                return Color.FromArgb(255, p, v, t);
            else if (hi == 3)
                return Color.FromArgb(255, p, q, v);
            else if (hi == 4)
                return Color.FromArgb(255, t, p, v);
            else
                return Color.FromArgb(255, v, p, q);
        }
        #endregion COLOR FUNCTIONS

        /// <summary>
        /// Compresses the data by finding the largest intervals in fullData
        /// </summary>
        /// <returns>H1 intervals with the largest values from each bin</returns>
        private List<H1IntervalData> CompressData(List<H1IntervalData> fullData, ObaBandwidth obaBw, int maxWidth)
        {
            List<H1IntervalData> retData = new List<H1IntervalData>();
            try
            {
                // Find the data ratio between the full data length and the width we need.
                // The hope is that the ratio will be equal or close. E.g. 8192 (full-sample data/width) / 4 (width of three pixels) = r/8
                int stepsBetweenChecks = (int)Math.Truncate(((double)fullData.Count / maxWidth));

                int count = 0;
                H2IntervalData interval = InitializeObaBins();

                foreach (H2IntervalData clampInterval in fullData)
                {
                    List<H2ObaBin> obaBins = (obaBw == ObaBandwidth.Full) ? clampInterval.FullOba : clampInterval.ThirdOba;
                    int j = 0;
                    foreach (H2ObaBin obaData in obaBins)
                    {
                        // Each column keeps the per-property maximum over its group, so short
                        // peaks survive compression.
                        foreach (PropertyInfo prop in typeof(H2ObaBin).GetProperties())
                        {
                            if (obaBw == ObaBandwidth.Full)
                            {
                                float currentObaBinTimeSliceField = (float)prop.GetValue(obaData, null);
                                float intervalBinFieldValue = (float)prop.GetValue(interval.FullOba[j], null);

                                // If interval.FullOba[j] value is not set or is lesser, then set the new max value in the compressed bins
                                // This is a trick to make sure the compressed timeslice lines are not jagged (due to data loss during compression)
                                if (currentObaBinTimeSliceField > intervalBinFieldValue)
                                    prop.SetValue(interval.FullOba[j], currentObaBinTimeSliceField, null);
                            }
                            else
                            {
                                float currentObaBinTimeSliceField = (float)prop.GetValue(obaData, null);
                                float intervalBinFieldValue = (float)prop.GetValue(interval.ThirdOba[j], null);

                                // If interval.ThirdOba[j] value is not set or is lesser, then set the new max value in the compressed bins
                                // This is a trick to make sure the compressed timeslice lines are not jagged (due to data loss during compression)
                                if (currentObaBinTimeSliceField > intervalBinFieldValue)
                                    prop.SetValue(interval.ThirdOba[j], currentObaBinTimeSliceField, null);
                            }
                        }
                        j++;
                    }

                    // An output column is emitted after every full group of stepsBetweenChecks
                    // inputs; leftover intervals at the end are dropped.
                    if ((count + 1) % stepsBetweenChecks == 0)
                    {
                        retData.Add(interval);
                        interval = InitializeObaBins();
                    }
                    count++;
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteLine($"Exception during Compression: {ex.Message}");
            }
            return retData;
        }

        private H2IntervalData InitializeObaBins()
        {
            H2IntervalData retVal = new H2IntervalData();
            H2ObaBin ob = null;

            // Creates 39 third-octave bins and 13 full-octave bins, one full bin for every third
            // third-octave bin (i = 0, 3, ..., 36).
            for (int i = 0; i < 39; i++)
            {
                ob = new H2ObaBin();
                retVal.ThirdOba.Add(ob);
                // Add a default full-oct bin value between the third-oct bins
                if (i % 3 == 0)
                {
                    ob = new H2ObaBin();
                    retVal.FullOba.Add(ob);
                }
            }

            return retVal;
        }
    }

    /// <summary>
    /// Data Point for the Plot Series.
    /// </summary>
    public class PlotDataPoint
    {
        public PlotDataPoint(DateTime x, double y)
        {
            xDateTime = x;
            yVal = y;
        }

        public DateTime xDateTime { get; set; }
        public double yVal { get; set; }
    }
}
