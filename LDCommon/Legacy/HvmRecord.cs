using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One HVM100/HVM200 record as the translator reads it from a meter file: its header values, its
    /// interval samples (H2IntervalData when the record carries octave bands), the overload times,
    /// the notes and the shaded edit bands. The charts read it, add notes and commit their edit
    /// bands back; IsModified tells the owner that the record has to be saved again.
    /// </summary>
    public class HvmRecord
    {
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// "HVM100" or "HVM200".
        /// </summary>
        public string Model { get; set; } = string.Empty;

        public HvmType DeviceType { get; set; } = HvmType.Data;

        public StorePeakEn StorePeak { get; set; } = StorePeakEn.eNoStore;

        /// <summary>
        /// Number of intervals that went over range; the chart caps its y axis at the overload
        /// threshold when there are any.
        /// </summary>
        public int OverUnder { get; set; }

        /// <summary>
        /// Level above which a sample is over range. Samples above it are drawn as gaps.
        /// </summary>
        public double OverloadThreshold { get; set; } = double.MaxValue;

        public HvmInterval IntervalTime { get; set; } = new HvmInterval(1);

        /// <summary>
        /// Units of the levels, as shown on the axis ("m/s²", "g", ...).
        /// </summary>
        public string SelectedUnitsString { get; set; } = string.Empty;

        public bool DisplayLimitLine { get; set; }

        public double LimitLineValue { get; set; }

        /// <summary>
        /// Whether the samples carry full-octave and third-octave band data.
        /// </summary>
        public bool FullOba { get; set; }

        public bool ThirdOba { get; set; }

        /// <summary>
        /// Band mode of the measurement, as the band data the samples carry show it: third-octave
        /// when they hold third-octave bands, full-octave when they hold only octave bands.
        /// </summary>
        public OperatingMode Mode
        {
            get { return ThirdOba ? OperatingMode.ThirdOct : FullOba ? OperatingMode.FullOct : OperatingMode.Broadband; }
        }

        public List<H1IntervalData> HVMSampleData { get; set; } = new List<H1IntervalData>();

        /// <summary>
        /// Time stamps of the samples, in sample order.
        /// </summary>
        public List<DateTime> TimeStamp
        {
            get { return HVMSampleData.Select(s => s.TimeStamp).ToList(); }
        }

        public int NumberOfTimeSlots
        {
            get { return HVMSampleData.Count; }
        }

        /// <summary>
        /// Times at which the meter reported an overload.
        /// </summary>
        public List<DateTime> Overloads { get; set; } = new List<DateTime>();

        public List<MeterAnnotation> MeterNotesList { get; set; } = new List<MeterAnnotation>();

        /// <summary>
        /// The note that belongs to the whole record rather than to a point in time.
        /// </summary>
        public MeterAnnotation OverallNote { get; set; } = new MeterAnnotation(DateTime.MinValue, AnnotationTypes.Text);

        public List<EditBandData> EditBands { get; set; } = new List<EditBandData>();

        public bool IsModified { get; set; }

        #region User fields of the summary sheet

        public string User { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string JobDescription { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// Rows of the summary sheet that hold the user fields above (column B); HVM100 sheets
        /// keep them in rows 7 to 10, HVM200 sheets in rows 6 to 9.
        /// </summary>
        public int UserRow { get { return FirstUserRow; } }
        public int LocationRow { get { return FirstUserRow + 1; } }
        public int JobDescriptionRow { get { return FirstUserRow + 2; } }
        public int NoteRow { get { return FirstUserRow + 3; } }

        private int FirstUserRow
        {
            get { return Model == "HVM100" ? 7 : 6; }
        }

        #endregion

        /// <summary>
        /// Replaces the record's edit bands with the ones the chart holds now, in the chart's
        /// order. The record is marked modified only when the bands differ from the stored ones.
        /// </summary>
        public void CommitEditBandsToRecord(List<EditBandData> editBands)
        {
            List<EditBandData> committed = editBands == null
                ? new List<EditBandData>()
                : editBands.Select(b => new EditBandData
                                        {
                                            EditBadType = b.EditBadType,
                                            Start = b.Start,
                                            Width = b.Width,
                                            Offset = b.Offset,
                                            Tooltip = b.Tooltip
                                        }).ToList();

            List<EditBandData> current = EditBands ?? new List<EditBandData>();
            if (!current.SequenceEqual(committed))
            {
                IsModified = true;
            }

            EditBands = committed;
        }
    }
}
