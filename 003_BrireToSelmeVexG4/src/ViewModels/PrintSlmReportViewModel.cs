/*
 * Holds the data behind a printable sound level meter report. The constructor builds the summary,
 * metrics, community noise, any-data, exceedance, overload and statistics definitions from an
 * SlmRecord, and builds modified copies of three of them when a second record is given. It also
 * picks the date format, exposes the title and PDF file name derived from the record's file name,
 * and focuses the hosted Chromium browser each time a frame finishes loading.
 */
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Core.ReportGen;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDCommon.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interactivity;
using System.Windows.Media;
using Application = System.Windows.Application;
using Color = System.Drawing.Color;
using Timer = System.Timers.Timer;

namespace BrireTo.SelmeVex.G4.ViewModels
{
	public class PrintSlmReportViewModel : ObservableObject {
        private static readonly string DefaultAudCalUri = string.Empty;
        private string _browserAddress = string.Empty;

        public string TimeSpanFormat { get; set; } = "HHH:M:s.ds";

        /// <summary>
        /// Stays null when no modified record is passed, which makes HasModifiedData false and
        /// leaves the three Modified definitions null.
        /// </summary>
        private readonly SlmRecord _modifiedRecord;
        private SlmRecord model;

        /// <summary>
        /// The report definitions whose values are later assigned to HTML tags are created here
        /// from the SlmRecord passed to this constructor.
        /// </summary>
        /// <param name="record"></param>
        public PrintSlmReportViewModel( SlmRecord record, SlmRecord modifiedRecord = null )
        {
            model = record;

            Summary = new SummaryDefinition(record);
            Metrics = new MetricsDefinition(record);
            CommunityNoise = new CommunityNoiseDefinition(record);
            AnyData = new AnyDataDefinition(record);
            Exceedances = new ExceedancesDefinition(record);
            Overloads = new OverloadsDefinition(record);
            Statistics = new StatisticsDefinition(record);

            // Create a modified copy of these definitions if a modified record is present
            if (modifiedRecord != null)
            {
                _modifiedRecord = modifiedRecord;

                ModifiedMetrics = new MetricsDefinition(modifiedRecord);
                ModifiedCommunityNoise = new CommunityNoiseDefinition(modifiedRecord);
                ModifiedAnyData = new AnyDataDefinition(modifiedRecord);
            }

            // Only a stored value of 0 selects the year-first format; any other value selects
            // day-first.
            if (record.UserProperties.DateFormat.data == 0)
                DateTimeFormat = "yyyy-mm-dd HH:M:s"; //YMD
            else
                DateTimeFormat = "dd-mm-yyyy HH:M:s"; //DMY

            // The title is the file name, minus the file extension
            OnPropertyChanged(nameof(Title));
        }

        public SummaryDefinition Summary {get; private set;}
        public MetricsDefinition Metrics { get; private set; }
        public CommunityNoiseDefinition CommunityNoise { get; private set; }
        public AnyDataDefinition AnyData { get; private set; }
        public ExceedancesDefinition Exceedances { get; private set; }
        public OverloadsDefinition Overloads { get; private set; }
        public StatisticsDefinition Statistics { get; private set; }

        // Modified data definitions
        public MetricsDefinition ModifiedMetrics { get; private set; }
        public CommunityNoiseDefinition ModifiedCommunityNoise { get; private set; }
        public AnyDataDefinition ModifiedAnyData { get; private set; }

        public string TimeHistoryGraph { get; private set; }
        public string OBAGraph { get; private set; }
        public string OBAMinGraph { get; private set; }
        public string OBAMaxGraph { get; private set; }
        public string DateTimeFormat { get; set; }        
        /// <summary>
        /// For a record file "C:\data\run1.ldbin", the title is "run1" and the report file is
        /// "run1.pdf".
        /// </summary>
        public string ReportFileName => Path.GetFileNameWithoutExtension(model.LdbinFileName) + ".pdf";
        public string Title => Path.GetFileNameWithoutExtension(model.LdbinFileName);
        public bool HasModifiedData => _modifiedRecord != null;

        public string BrowserAddress
        {
            get => _browserAddress;
            set => Set(ref _browserAddress, value);
        }

        /// <summary>
        /// This is the underlying Browser the WPF control uses.
        /// Once a frame has finished loading, the browser is given the focus.
        /// </summary>
        public IWpfWebBrowser Browser
        {
            get => _browser;
            set
            {
                // The load handler is attached only when Set reports a new value and that value is
                // not null; each later assignment of a different browser attaches its own handler.
                if (Set(ref _browser, value) && _browser != null)
                {
                    _browser.FrameLoadEnd += (s, e) =>
                    {
                        // CefSharp raises FrameLoadEnd off the UI thread, so focus is posted to
                        // the browser's dispatcher, and a browser that is already disposed is
                        // skipped.
                        if (s is ChromiumWebBrowser browser && !browser.IsDisposed)
                            browser.Dispatcher.BeginInvoke(new Action(() => browser.Focus()));
                    };
                }
            }
        }
        private IWpfWebBrowser _browser;
    }
}
