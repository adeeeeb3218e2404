/*
 * Loads pre-rendered RMS and peak octave-band heat-map bitmaps for one axis of an HvmRecord and
 * shows each one as the background of a MelvaNiaControl inside an ObaHeatMapView. The constructor
 * seeds the Z-axis limit strings from registry options. LoadObaHeatMaps then derives the bitmap
 * paths, sets the time range from the first and last samples, and recomputes the limits from the
 * band data when auto-scaling is on before it builds both controls. UpdateMelvaNia later redraws
 * one control from the current limit strings, so LoadObaHeatMaps must have run first.
 */
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.MelvaNia;
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public class ObaHeatMapViewModel : ObservableObject
    {
        #region class variables
        /// <summary>
        /// Created by InsertMelvaNia during LoadObaHeatMaps and null until then; UpdateMelvaNia
        /// calls into them without a null check.
        /// </summary>
        public MelvaNiaControl rmsMelvaNia;
        public MelvaNiaControl peakMelvaNia;

        private HvmRecord hvmRec;

        /// <summary>
        /// Created once in the constructor with this view model; LoadObaHeatMaps fills its two
        /// containers and then adds it to the chart it is given.
        /// </summary>
        ObaHeatMapView heatMapView;
        /// <summary>
        /// Axis and band type of the most recent LoadObaHeatMaps call.
        /// </summary>
        LDAxis ldAxis;
        ObaType obaType;
        private string _obaRmsHeatMap;
        private string _obaPeakHeatMap;
        private System.DateTime _xAxisMinTime;
        private System.DateTime _xAxisMaxTime;
        /// <summary>
        /// Z-axis limits are held as one-decimal strings so the view can bind and edit them; they
        /// are parsed back to doubles when a control is built or redrawn.
        /// </summary>
        private string _zAxisMinValRms;
        private string _zAxisMaxValRms;
        private string _zAxisMinValPeak;
        private string _zAxisMaxValPeak;
        /// <summary>
        /// Read when LoadObaHeatMaps decides whether to recompute limits, and passed to each
        /// control when it is created and on every UpdateMelvaNia redraw.
        /// </summary>
        public bool autoScaleOption = true;
        #endregion
        #region public properties
        /// <summary>
        /// Each setter raises PropertyChanged only when the value really changes, so assigning the
        /// same path or limit again does not notify the view.
        /// </summary>
        public string ObaRmsHeatMap
        {
            get
            {
                return _obaRmsHeatMap;
            }
            set
            {
                if (_obaRmsHeatMap != value)
                {
                    _obaRmsHeatMap = value;
                    OnPropertyChanged("ObaRmsHeatMap");
                }
            }
        }
        public string ObaPeakHeatMap
        {
            get
            {
                return _obaPeakHeatMap;
            }
            set
            {
                if (_obaPeakHeatMap != value)
                {
                    _obaPeakHeatMap = value;
                    OnPropertyChanged("ObaPeakHeatMap");
                }
            }
        }

        //HeatMap properties
        public DateTime XAxisMinTime
        {
            get
            {
                return _xAxisMinTime;
            }
            set
            {
                if (_xAxisMinTime != value)
                {
                    _xAxisMinTime = value;
                    OnPropertyChanged("XAxisMinTime");
                }
            }
        }
        public DateTime XAxisMaxTime
        {
            get
            {
                return _xAxisMaxTime;
            }
            set
            {
                if (_xAxisMaxTime != value)
                {
                    _xAxisMaxTime = value;
                    OnPropertyChanged("XAxisMaxTime");
                }
            }
        }
        public string ZAxisMinValRms
        {
            get
            {
                return _zAxisMinValRms;
            }
            set
            {
                if (_zAxisMinValRms != value)
                {
                    _zAxisMinValRms = value;
                    OnPropertyChanged("ZAxisMinValRms");
                }
            }
        }
        public string ZAxisMaxValRms
        {
            get
            {
                return _zAxisMaxValRms;
            }
            set
            {
                if (_zAxisMaxValRms != value)
                {
                    _zAxisMaxValRms = value;
                    OnPropertyChanged("ZAxisMaxValRms");
                }
            }
        }
        public string ZAxisMinValPeak
        {
            get
            {
                return _zAxisMinValPeak;
            }
            set
            {
                if (_zAxisMinValPeak != value)
                {
                    _zAxisMinValPeak = value;
                    OnPropertyChanged("ZAxisMinValPeak");
                }
            }
        }
        public string ZAxisMaxValPeak
        {
            get
            {
                return _zAxisMaxValPeak;
            }
            set
            {
                if (_zAxisMaxValPeak != value)
                {
                    _zAxisMaxValPeak = value;
                    OnPropertyChanged("ZAxisMaxValPeak");
                }
            }
        }
        #endregion

        public ObaHeatMapViewModel( HvmRecord _hvmRecord )
        {
            // Both series start from the same stored limits formatted with one decimal; for
            // example, a maximum of 100 becomes "100.0".
            autoScaleOption = RegistryAccess.Get("Options", "AutoSpectrogramScaling",true);
            double maxZAxis = RegistryAccess.Get("Options", "SpectrogramMaxScale", 100.0);
            double minZAxis = RegistryAccess.Get("Options", "SpectrogramMinScale", 0.0);
            this.ZAxisMaxValRms = maxZAxis.ToString("F1");
            this.ZAxisMaxValPeak = maxZAxis.ToString("F1");
            this.ZAxisMinValRms = minZAxis.ToString("F1");
            this.ZAxisMinValPeak = minZAxis.ToString("F1");
            hvmRec = _hvmRecord;
            // The view receives this instance and exists before any heat map is loaded, so its
            // containers are ready when InsertMelvaNia fills them.
            heatMapView = new ObaHeatMapView(this);
        }

        /// <summary>
        /// Bitmap names are derived from fileName: for "C:\data\run1.ldbin" with AxisY and OctOB
        /// the RMS map is "C:\data\run1_Y_Rms_11.bmp" and the peak map is
        /// "C:\data\run1_Y_Peak_11.bmp". Any other band type uses "_13", and any axis other than X,
        /// Y or Z uses "_Sum_".
        /// </summary>
        public void LoadObaHeatMaps( int numObaMetrics, Grid chart, string fileName, LDAxis axis, ObaType mapObaType )
        {
            string path = Path.GetDirectoryName(fileName);
            string name = Path.GetFileNameWithoutExtension(fileName);
            string resizedPath = path + "\\" + name;
            string axisSuffix = String.Empty;

            ldAxis = axis;
            obaType = mapObaType;

            switch (axis)
            {
                case LDAxis.AxisX:
                    axisSuffix = "_X_";
                    break;
                case LDAxis.AxisY:
                    axisSuffix = "_Y_";
                    break;
                case LDAxis.AxisZ:
                    axisSuffix = "_Z_";
                    break;
                default:
                    axisSuffix = "_Sum_";
                    break;
            }
            // Reading the first and last sample needs HVMSampleData to hold at least one entry; an
            // empty list throws here.
            XAxisMinTime = hvmRec.HVMSampleData[0].TimeStamp;
            XAxisMaxTime = hvmRec.HVMSampleData[hvmRec.HVMSampleData.Count - 1].TimeStamp;

            if (mapObaType == ObaType.OctOB)
            {
                ObaRmsHeatMap = resizedPath + axisSuffix + "Rms_11.bmp";
                ObaPeakHeatMap = resizedPath + axisSuffix + "Peak_11.bmp";

                // Auto-scaling replaces the stored limits with the smallest and largest band
                // values over all intervals for this axis and series; with it off, the
                // constructor's values or any user-edited strings are kept.
                if (autoScaleOption)
                {
                    ZAxisMaxValRms = MaxMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBARMS, ObaType.OctOB).ToString("F1");
                    ZAxisMinValRms = MinMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBARMS, ObaType.OctOB).ToString("F1");
                    ZAxisMaxValPeak = MaxMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBAPeak, ObaType.OctOB).ToString("F1");
                    ZAxisMinValPeak = MinMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBAPeak, ObaType.OctOB).ToString("F1");
                }
            }
            else
            {
                ObaRmsHeatMap = resizedPath + axisSuffix + "Rms_13.bmp";
                ObaPeakHeatMap = resizedPath + axisSuffix + "Peak_13.bmp";
                if (autoScaleOption)
                {
                    ZAxisMaxValRms = MaxMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBARMS, ObaType.ThirdOB).ToString("F1");
                    ZAxisMinValRms = MinMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBARMS, ObaType.ThirdOB).ToString("F1");
                    ZAxisMaxValPeak = MaxMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBAPeak, ObaType.ThirdOB).ToString("F1");
                    ZAxisMinValPeak = MinMagnitude(hvmRec.HVMSampleData, axis, SeriesName.OBAPeak, ObaType.ThirdOB).ToString("F1");
                }
            }
            // Limits must be set before this point because InsertMelvaNia reads the Z-axis
            // strings when it builds each control.
            if (mapObaType == ObaType.OctOB)
            {
                InsertMelvaNia(ObaRmsHeatMap, heatMapView.RmsHeatMapContainer, SeriesName.OBARMS, axis, ObaType.OctOB);
                InsertMelvaNia(ObaPeakHeatMap, heatMapView.PeakHeatMapContainer, SeriesName.OBAPeak, axis, ObaType.OctOB);
            }
            else
            {
                InsertMelvaNia(ObaRmsHeatMap, heatMapView.RmsHeatMapContainer, SeriesName.OBARMS, axis, ObaType.ThirdOB);
                InsertMelvaNia(ObaPeakHeatMap, heatMapView.PeakHeatMapContainer, SeriesName.OBAPeak, axis, ObaType.ThirdOB);
            }

            // The view goes into the chart only after both controls have been built into its
            // containers.
            chart.Children.Add(heatMapView);
        }
        /// <summary>
        /// Formats a value with fewer decimals as it grows: 5.2 gives "5.200", 42.5 gives "42.50",
        /// 123.4 gives "123.4" and 1234 gives "1234". Negatives keep four decimals, and values of
        /// 100000 or more return an empty string.
        /// </summary>
        private string GetFourCharString(double value, int width)
        {
            string returnVal = string.Empty;

            if (value < 0)
            {
                returnVal = value.ToString("0.0000");
            }
            else if (value < 10.0)
            {
                returnVal = value.ToString("0.000");
            }
            else if (value < 100.0)
            {
                returnVal = value.ToString("00.00");
            }
            else if (value < 1000.0)
            {
                returnVal = value.ToString("00.0");
            }
            else if (value < 10000.0)
            {
                returnVal = value.ToString("0000");
            }
            else if (value < 100000)
            {
                returnVal = value.ToString("00000");
            }
            return returnVal;
        }
        /// <summary>
        /// Folds every interval's smallest band value into a running minimum that starts at 1000,
        /// so an empty list, or one whose values all exceed 1000, yields 1000. A result of exactly
        /// -1 is reported as 0. Each element is cast to H2IntervalData, so it must be one. Example:
        /// interval minima 12.3 and 8.7 give 8.7.
        /// </summary>
        public static double MinMagnitude(List<H1IntervalData> data, LDAxis axis, SeriesName series, ObaType obaType)
        {
            double powerVal = 1000;
            foreach (H1IntervalData timeSlotData in data)
            {
                double tempVal = FindIntervalMagnitude((H2IntervalData)timeSlotData, axis, series, obaType, true);

                powerVal = tempVal < powerVal ? tempVal : powerVal;
            }

            powerVal = powerVal == -1 ? 0 : powerVal;
            return powerVal;
        }
        /// <summary>
        /// Works like MinMagnitude but keeps a running maximum that starts at -1000, and an empty
        /// list returns -1000; there is no -1 substitution. Example: interval maxima 40.1 and 55.6
        /// give 55.6.
        /// </summary>
        public static double MaxMagnitude(List<H1IntervalData> data, LDAxis axis, SeriesName series, ObaType obaType)
        {
            double powerVal = -1000;
            foreach (var timeSlotData in data)
            {
                double tempVal = FindIntervalMagnitude((H2IntervalData)timeSlotData, axis, series, obaType, false);

                powerVal = tempVal > powerVal ? tempVal : powerVal;
            }

            return powerVal;
        }
        /// <summary>
        /// Scans one interval's full-octave bands for OctOB and its third-octave bands otherwise.
        /// For each band it takes the RMS value when series is OBARMS and the peak value for any
        /// other series, from the chosen axis or from the sum for any other axis. One pass tracks
        /// both extremes and returns the one findMin asks for. With no bands it returns 1000 or
        /// -1000, which leaves the caller's running value unchanged.
        /// </summary>
        private static double FindIntervalMagnitude(H2IntervalData timeSlotdata, LDAxis axis, SeriesName series, ObaType obaType, bool findMin)
        {
            double power = 0.0;
            double powerMin = 1000;
            double powerMax = -1000;
            if (obaType == ObaType.OctOB)
            {
                for (int i = 0; i < timeSlotdata.FullOba.Count; i++)
                {
                    switch (axis)
                    {
                        case LDAxis.AxisX:
                            power = series == SeriesName.OBARMS ? timeSlotdata.FullOba[i].RmsX : timeSlotdata.FullOba[i].PeakX;
                            break;
                        case LDAxis.AxisY:
                            power = series == SeriesName.OBARMS ? timeSlotdata.FullOba[i].RmsY : timeSlotdata.FullOba[i].PeakY;
                            break;
                        case LDAxis.AxisZ:
                            power = series == SeriesName.OBARMS ? timeSlotdata.FullOba[i].RmsZ : timeSlotdata.FullOba[i].PeakZ;
                            break;
                        default:
                            power = series == SeriesName.OBARMS ? timeSlotdata.FullOba[i].RmsSum : timeSlotdata.FullOba[i].PeakSum;
                            break;
                    }
                    powerMin = power < powerMin ? power : powerMin;
                    powerMax = power > powerMax ? power : powerMax;
                }
            }
            else
            {
                for (int i = 0; i < timeSlotdata.ThirdOba.Count; i++)
                {
                    switch (axis)
                    {
                        case LDAxis.AxisX:
                            power = series == SeriesName.OBARMS ? timeSlotdata.ThirdOba[i].RmsX : timeSlotdata.ThirdOba[i].PeakX;
                            break;
                        case LDAxis.AxisY:
                            power = series == SeriesName.OBARMS ? timeSlotdata.ThirdOba[i].RmsY : timeSlotdata.ThirdOba[i].PeakY;
                            break;
                        case LDAxis.AxisZ:
                            power = series == SeriesName.OBARMS ? timeSlotdata.ThirdOba[i].RmsZ : timeSlotdata.ThirdOba[i].PeakZ;
                            break;
                        default:
                            power = series == SeriesName.OBARMS ? timeSlotdata.ThirdOba[i].RmsSum : timeSlotdata.ThirdOba[i].PeakSum;
                            break;
                    }
                    powerMin = power < powerMin ? power : powerMin;
                    powerMax = power > powerMax ? power : powerMax;
                }
            }
            return findMin ? powerMin : powerMax;
        }
        /// <summary>
        /// Builds the chart view model for one heat map. Time runs along X from the first to the
        /// last sample, frequency runs along Y from the first to the last entry of
        /// OctaveFreqs.ObaFreqList, and the bitmap becomes the chart background.
        /// </summary>
        private void InsertMelvaNia(string filename, Grid heatMapContainer, SeriesName seriesName, LDAxis axis, ObaType obaType)
        {
            MelvaNiaViewModel melvaNia = new MelvaNiaViewModel();
            melvaNia.HvmRecord = hvmRec;
            melvaNia.SeriesName = seriesName;
            melvaNia.YAxisUnits = "Hz";

            OctaveFreqs ObaFreqs = new OctaveFreqs();
            melvaNia.XAxisMinValue = hvmRec.HVMSampleData[0].TimeStamp;
            melvaNia.XAxisMaxValue = hvmRec.HVMSampleData[hvmRec.HVMSampleData.Count - 1].TimeStamp;
            melvaNia.YAxisMinValue = ObaFreqs.ObaFreqList[0].Frequency;
            melvaNia.YAxisMaxValue = ObaFreqs.ObaFreqList[ObaFreqs.ObaFreqList.Count - 1].Frequency;
            melvaNia.H200Data = hvmRec.HVMSampleData;
            ImageBrush imgbr1 = new ImageBrush();

            // The Uri constructor requires an absolute path, which holds when LoadObaHeatMaps was
            // given a full file path.
            imgbr1.ImageSource = new BitmapImage(new System.Uri(filename));
            melvaNia.LdChartBackground = imgbr1;

            if (seriesName == SeriesName.OBARMS)
            {
                rmsMelvaNia = new MelvaNiaControl(melvaNia, autoScaleOption, heatMapContainer, seriesName, axis, obaType, Convert.ToDouble(ZAxisMaxValRms), Convert.ToDouble(ZAxisMinValRms));
            }
            else
            {
                // Any series other than OBARMS is treated as peak and stored in peakMelvaNia.
                peakMelvaNia = new MelvaNiaControl(melvaNia, autoScaleOption, heatMapContainer, seriesName, axis, obaType, Convert.ToDouble(ZAxisMaxValPeak), Convert.ToDouble(ZAxisMinValPeak));
            }
        }
        /// <summary>
        /// Redraws an existing control with the current auto-scale flag and limits. Any series
        /// other than OBARMS redraws the peak map, and the target control must already exist from
        /// LoadObaHeatMaps.
        /// </summary>
        public void UpdateMelvaNia(SeriesName series)
        {
            if (series == SeriesName.OBARMS)
            {
                // Picks up edited limit strings and the current auto-scale setting; limits that do
                // not parse as numbers leave the current scale in place.
                double maxRms, minRms;
                if (!double.TryParse(ZAxisMaxValRms, out maxRms) || !double.TryParse(ZAxisMinValRms, out minRms))
                {
                    return;
                }
                rmsMelvaNia.RedrawHeatmapWithNewScale(autoScaleOption, maxRms, minRms);
            }
            else
            {
                double maxPeak, minPeak;
                if (!double.TryParse(ZAxisMaxValPeak, out maxPeak) || !double.TryParse(ZAxisMinValPeak, out minPeak))
                {
                    return;
                }
                peakMelvaNia.RedrawHeatmapWithNewScale(autoScaleOption, maxPeak, minPeak);
            }
        }
    }
}
