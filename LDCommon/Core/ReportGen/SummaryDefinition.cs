/*
 * Copies an SlmRecord's identifying fields and counts into read-only properties for a report
 * summary, turning its start time (seconds since SlmConstants.Epoch) and run time (seconds) into
 * DateTime and TimeSpan values.
 */
using System;
using System.IO;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The summary section of an SLM report: what the record is, who made it, and when.
    /// </summary>
    public class SummaryDefinition
    {
        public SummaryDefinition(SlmRecord record)
        {
            // Only the file name is kept, without its folders; a null path gives an empty name
            // instead of an exception.
            FileName = Path.GetFileName(record.LdbinFileName ?? string.Empty);
            // Pads the serial number's text with leading zeros to at least seven characters:
            // "1234" becomes "0001234", and longer text is kept whole.
            SerialNumber = record.SerialNumber.ToString().PadLeft(7, '0');
            Model = record.Model;
            Firmware = record.Firmware;
            DataFileName = record.DataFileName;
            User = record.User;
            Location = record.Location;
            JobDescription = record.JobDescription;
            Note = record.Note;
            StartTime = ReportSamples.ToDateTime(record.StartTime);
            RunTime = TimeSpan.FromSeconds(record.RunTime);
            // Worked out here rather than read from the record: a 3600-second run starting at
            // 10:00 ends at 11:00.
            EndTime = StartTime + RunTime;
            TimeHistoryRecords = record.GetTimeHistoryCount();
            Events = record.Events.Count;
            Overloads = record.Overloads.Count;
            SoundRecords = record.SessionLog.AudioData.Count;
        }

        public string FileName { get; }
        public string SerialNumber { get; }
        public string Model { get; }
        public string Firmware { get; }
        public string DataFileName { get; }
        public string User { get; }
        public string Location { get; }
        public string JobDescription { get; }
        public string Note { get; }
        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public TimeSpan RunTime { get; }
        public int TimeHistoryRecords { get; }
        public int Events { get; }
        public int Overloads { get; }
        public int SoundRecords { get; }
    }
}
