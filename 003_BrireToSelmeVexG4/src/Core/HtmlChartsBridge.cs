/*
 * Defines the shapes exchanged with chart JavaScript as JSON, such as points, series, audio
 * entries, breaks, heat series and event bands; their property names serialize as written, in
 * lower case. HtmlChartsBridge takes IJavascriptCallback arguments, so the page passes its
 * functions in. For chart images, Connect registers the page's request handler, GetCharts stores a
 * receiver and fires that handler, and SendCharts delivers the HTML to the receiver once. Its
 * other methods turn page calls into .NET events for edit bands, report generation and height
 * changes.
 */
using System;
using CefSharp;
using BrireTo.SelmeVex.LDCommon.MetaData;
using Newtonsoft.Json;

namespace BrireTo.SelmeVex.G4.Core
{
    public class ChartPoint
    {
        public double x { get; set; }
        public double y { get; set; }
    }

	public class ChartSeries
	{
		public String type { get; set; }
		public String name { get; set; }
		public bool visible { get; set; }
		public int unitType {  get; set; }
	}

	public class AudioEntry
	{
		public Int32 index { get; set; }
		public Double start { get; set; }
		public Double end { get; set; }
		public Int32 cause { get; set; }
	}

	public class ChartBreaks
	{
		public double from { get; set; }
		public double to { get; set; }
		public double breakSize { get; set; }
		public ChartBreaks(double f, double t, double size)
		{
			from = f;
			to = t;
			breakSize = size;
		}
	}

	public class HeatSeries
	{
		public double min;
		public double max;
		public int colCount;
		public String name;
	}

	public class HtmlChartsBridge
	{
		public ChartSeries[] chartSeries
		{
			get;
			set;
		}

		public ChartBreaks[] chartBreaks
		{
			get;
			set;
		}

		private IJavascriptCallback _requestImageHandler;
		private IJavascriptCallback _receiver;
		public HtmlChartsBridge()
		{
		}

        /// <summary>
        /// Deserializes the page's JSON into EditBandInfo and raises EditBandChanged with a null
        /// sender.
        /// </summary>
        public void AddEditBand(String editBandJson)
        {
            var editBandMsg = JsonConvert.DeserializeObject<EditBandInfo>(editBandJson);
            RaiseProcessEditBandEvent(editBandMsg);
        }
        
        public event EventHandler<EditBandEventArgs> EditBandChanged;

        private void RaiseProcessEditBandEvent(EditBandInfo p)
        {
            EditBandChanged?.Invoke(null, new EditBandEventArgs(p));
        }

		public void Connect(IJavascriptCallback requestImageHandler)
		{
			_requestImageHandler = requestImageHandler;
		}

		/// <summary>
		/// Only one receiver can be pending, and a second call before SendCharts replaces the
		/// first. No request is made if Connect has not run yet.
		/// </summary>
		public void GetCharts(IJavascriptCallback chartsReciever)
		{
			_receiver = chartsReciever;
			_requestImageHandler?.ExecuteAsync();
		} 

		/// <summary>
		/// The receiver is cleared after one use, so a call with no pending receiver does nothing.
		/// </summary>
		public void SendCharts(String html)
		{
			 _receiver?.ExecuteAsync(html);
			 _receiver = null;
		}

		public void GenerateReport()
		{
			GenerateReportHandler?.Invoke(this, new EventArgs());
		}
		public event EventHandler<EventArgs> GenerateReportHandler;
		
		/// <summary>
		/// Passes the height the page requests to HeightChanged subscribers.
		/// </summary>
		public void SetChartsHeight(Double height)
		{
			HeightChanged?.Invoke(this, new BrowserHeightNeedsChangedEventArgs(height));
		}

		public event EventHandler<BrowserHeightNeedsChangedEventArgs> HeightChanged;
    }

    public class EventBand
    {
        public EventBand(long _from, long _to, String _title)
        {
            from = _from; to = _to; title = _title;
        }

        public long from
        {
            get;
            set;
        }

        public long to
        {
            get;
            set;
        }

        public String title
        {
            get;
            set;
        }
    }

    public class EventPkt
    {
        public EventPkt(EventBand _band, uint _sndRecIndex)
        {
            band = _band;
            sndRecIndex = _sndRecIndex;
        }

        public EventBand band
        {
            get; set;
        }

        public uint sndRecIndex
        {
            get; set;
        }
    }

    public class EditBandEventArgs : EventArgs
    {
        public EditBandInfo EditBandMsg
        {
            get; private set;
        }

        public EditBandEventArgs(EditBandInfo msg)
        {
            EditBandMsg = msg;
        }
    }

	public class BrowserHeightNeedsChangedEventArgs : EventArgs
	{
		public Double NewHeight
		{
			get;
			private set;
		}

		public BrowserHeightNeedsChangedEventArgs(Double newHeight)
		{
			NewHeight = newHeight;
		}
    }
}
