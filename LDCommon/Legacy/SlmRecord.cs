using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.MetaData;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One data record of a sound level meter, as read from an .ldbin or .slmdl file: who made it
    /// and when, its property blocks, overall results, time history, events, overloads, FFT
    /// spectra and sound recordings, and the general information and edit bands added later.
    /// </summary>
    public partial class SlmRecord
    {
        /// <summary>
        /// Time-history periods (ms) by the TimeHistoryPeriod setting.
        /// </summary>
        public static readonly double[] TimeHistoryPeriods = new[]
        {
            20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 15000,
            20000, 30000, 60000, 120000, 300000, 600000, 900000,
            1200000, 1800000, 3600000, 86400000, 2.5, 5, 10
        };

        public SlmRecord()
        {
            MetaRec = new MetaRecord();
            THMngr = new TimeHistoryManager();
            EventTHMngr = new TimeHistoryManager();
            SessionLog = new SessionLog();
            SysProperties = new SlmSysProperties { data = new byte[SlmSysProperties.Size] };
        }

        #region Identity

        /// <summary>The file the record was read from.</summary>
        public string LdbinFileName { get; set; }

        /// <summary>Name of the data file on the meter.</summary>
        public string DataFileName { get; set; }

        public uint SerialNumber { get; set; }

        public string Model { get; set; }

        public string Firmware { get; set; }

        public InstrumentMode Mode { get; set; }

        /// <summary>Start of the measurement, seconds since SlmConstants.Epoch.</summary>
        public uint StartTime { get; set; }

        /// <summary>Run time of the measurement (s).</summary>
        public float RunTime { get; set; }

        #endregion

        #region General information

        public string User { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string JobDescription { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;

        /// <summary>Row of the summary sheet that holds User in column B (set by the export).</summary>
        public int UserRow { get; set; }
        public int LocationRow { get; set; }
        public int JobDescriptionRow { get; set; }
        public int NoteRow { get; set; }

        public MetaRecord MetaRec { get; set; }

        /// <summary>
        /// A copy that shares the record's data but has meta information of its own (the same
        /// general block, a copy of the edit bands), so bands can be added beside the original.
        /// </summary>
        public SlmRecord CopyWithOwnMetaRecord()
        {
            var copy = (SlmRecord)MemberwiseClone();
            copy.MetaRec = new MetaRecord { GeneralBlock = MetaRec?.GeneralBlock };
            foreach (EditBandInfo band in MetaRec?.EditBandBlock.EditBands.Values ?? Enumerable.Empty<EditBandInfo>())
            {
                copy.MetaRec.EditBandBlock.Add(band);
            }
            return copy;
        }

        #endregion

        #region Property blocks

        public SlmMeasProperties MeasProperties { get; set; }
        public SlmUserProperties UserProperties { get; set; }
        public SlmSysProperties SysProperties { get; set; }

        /// <summary>Bytes of the measurement controls block.</summary>
        public int MeasControlsBlockSize { get; set; }

        /// <summary>Bytes of the user preferences block.</summary>
        public int UserPropsBlockSize { get; set; }

        /// <summary>Bytes of the system preferences block.</summary>
        public int SysPropertiesBlockSize { get; set; }

        #endregion

        #region Results

        public IList<SlmMetric> Metrics { get; } = new List<SlmMetric>();

        public TimeHistoryManager THMngr { get; set; }

        /// <summary>The finer time history kept during events.</summary>
        public TimeHistoryManager EventTHMngr { get; set; }

        public IList<EventRecord> Events { get; } = new List<EventRecord>();

        public IList<OverloadRecord> Overloads { get; } = new List<OverloadRecord>();

        public SessionLog SessionLog { get; set; }

        /// <summary>Set by the export when the time history had more rows than a sheet holds.</summary>
        public bool TimeHistoryTruncated { get; set; }

        /// <summary>Set by the export when the event time history had more rows than a sheet holds.</summary>
        public bool EventTimeHistoryTruncated { get; set; }

        public int GetTimeHistoryCount()
        {
            return THMngr.NumTHRecords;
        }

        public int GetEventTimeHistoryCount()
        {
            return EventTHMngr.NumTHRecords;
        }

        /// <summary>Time-history period (s).</summary>
        public double GetTimeHistorySamplePeriod()
        {
            return TimeHistoryPeriods[MeasProperties.TimeHistoryPeriod.data] / 1000.0;
        }

        #endregion

        #region Community noise settings

        /// <summary>Start of the day period, seconds after midnight.</summary>
        public double DayTime => MeasProperties.DayStart.data;

        /// <summary>Start of the evening period, seconds after midnight.</summary>
        public double EveningTime => MeasProperties.EveningStart.data;

        /// <summary>Start of the night period, seconds after midnight.</summary>
        public double NightTime => MeasProperties.NightStart.data;

        /// <summary>Penalty (dB) added to evening levels.</summary>
        public double EveningPenalty => MeasProperties.EveningPenalty.data;

        /// <summary>Penalty (dB) added to night levels.</summary>
        public double NightPenalty => MeasProperties.NightPenalty.data;

        #endregion
    }
}
