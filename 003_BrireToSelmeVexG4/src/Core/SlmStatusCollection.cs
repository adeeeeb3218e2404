/*
 * Builds the fixed, ordered list of status rows for a meter. Each row is an SlmStatusItem with an
 * ID, a label (mostly from localized resources), a declared value type, an initial value, and two
 * flags. The flags decide whether the row appears in the meter manager view and in the minimized
 * view. The list is filled once in the constructor and exposed as an ObservableCollection, so
 * bound views see rows added or removed later; values change through the items themselves.
 */
using System;
using System.Collections.ObjectModel;

using BrireTo.SelmeVex.LDCommon.Properties;

namespace BrireTo.SelmeVex.G4.Core
{
    public class SlmStatusCollection
    {
        /// <summary>
        /// Named booleans keep the positional constructor arguments readable, and !INDENT simply
        /// means false.
        /// </summary>
        private const bool INDENT = true;
        /// <summary>
        /// The METERMGR pair feeds the showInMaxNormalView parameter, and the MIN_VIEW pair feeds
        /// showInMinView.
        /// </summary>
        private const bool SHOW_IN_METERMGR = true;
        private const bool HIDE_IN_METERMGR = false;
        private const bool SHOW_IN_MIN_VIEW = true;
        private const bool HIDE_IN_MIN_VIEW = false;

        private ObservableCollection<SlmStatusItem> _statusComponentList;
        /// <summary>
        /// The property has only a getter, so callers can change the items and the collection's
        /// contents but cannot replace the collection.
        /// </summary>
        public ObservableCollection<SlmStatusItem> StatusComponentList { get { return _statusComponentList; } }

        public SlmStatusCollection()
        {
            // Rows are added in display order, which is not the ID enum order. For example,
            // OPS_MODE has enum value 6 but sits at index 7 here, after SLM_STATE. Eight IDs,
            // including CLK_MISMATCH and the CAL_ and LAST_ entries, get no row, giving 35 rows
            // for 43 IDs.
            _statusComponentList = new ObservableCollection<SlmStatusItem>();
            // The connection type row shows in the meter manager but not in the minimized view.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.CONN_TYPE, Resources.GIDS_CONNECTION_TYPE, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            // The connection string row is hidden in both views.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.CONN_STRING, Resources.GIDS_CONNECTION_STRING, typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.MODEL, Resources.GIDS_MODEL, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            // The declared type is string while the initial value is the int 0; SlmStatusItem
            // stores both without checking that they agree.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.SERNUM, Resources.GIDS_SERIAL_NUMBER, typeof(string), 0, SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.FW_VERSION, Resources.GIDS_FIRMWARE_VERSION, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.INT_ET_FW_VER, Resources.GIDS_INTET_FIRMWARE_VERSION, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.SLM_STATE, Resources.GIDS_SLM_STATE, typeof(String), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            // OPS_MODE is the first of six rows shown in the minimized view. The others are the
            // battery voltage, battery charge, USB voltage, external voltage and record count
            // rows.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.OPS_MODE, Resources.GIDS_MeterMode, typeof(string), "", SHOW_IN_METERMGR, SHOW_IN_MIN_VIEW, !INDENT));
            // The voltage and charge rows declare string but start as a boxed double 0.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.BAT_VOLTAGE, Resources.GIDS_BATTERY_VOLTAGE, typeof(string), (double)0, SHOW_IN_METERMGR, SHOW_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.BAT_CHARGE, Resources.GIDS_BATTERY_CHARGE, typeof(string), (double)0, SHOW_IN_METERMGR, SHOW_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.USB_VOLTAGE, Resources.GIDS_USB_VOLTAGE, typeof(string), (double)0, SHOW_IN_METERMGR, SHOW_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.EXT_VOLTAGE, Resources.GIDS_EXTERNAL_VOLTAGE, typeof(string), (double)0, SHOW_IN_METERMGR, SHOW_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.FREE_MEMORY, Resources.GIDS_FREE_MEMORY, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.TOTAL_MEMORY, Resources.GIDS_TOTAL_MEMORY, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.NUM_RECORDS, Resources.GIDS_RECORDS, typeof(string), 0, SHOW_IN_METERMGR, SHOW_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.INST_TIME_ZONE, Resources.GIDS_INSTRUMENT_TIME_ZONE, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            // INST_TIME and PC_TIME each read DateTime.Now separately at construction, so their
            // initial values can differ slightly. PC_TIME is hidden in both views.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.INST_TIME, Resources.GIDS_INSTRUMENT_TIME, typeof(DateTime), DateTime.Now, SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PC_TIME, Resources.GIDS_PC_TIME, typeof(DateTime), DateTime.Now, HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            // This label is a literal English string rather than a resource, so it is not
            // localized; the same holds for the DATA_, flags and latency rows below.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.DELTA_TIME, "Delta (ms):", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.LOCKMODE, Resources.GIDS_LOCK_MODE, typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.USB_DRIVE, Resources.GIDS_USB_DRIVE, typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            // The preamplifier parent row itself is not indented.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PREAMP, Resources.GIDS_PREAMPLIFIER, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            // Passing INDENT indents these rows by four spaces, so they appear nested under
            // the preamplifier row.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PREAMP_SERNUM, Resources.GIDS_PREAMP_SERNUM, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PREAMP_FWVERSION, Resources.GIDS_PREAMP_FW_VERSION, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PREAMP_TEMPERATURE, Resources.GIDS_PREAMP_TEMPERATURE, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PREAMP_RELHUMIDITY, Resources.GIDS_PREAMP_RELHUMIDITY, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PREAMP_DEWPOINT, Resources.GIDS_PREAMP_DEWPOINT, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.PREAMP_HEATER, Resources.GIDS_PREAMP_HEATER, typeof(string), "", SHOW_IN_METERMGR, HIDE_IN_MIN_VIEW, INDENT));
            // The last seven rows are hidden in both views and use literal labels.
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.DATA_VALID, "Data Valid", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.DATA_STORED, "Data Stored", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.DATA_WAIT, "Data Wait", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.DATA_RESET, "Data Reset", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.STATUS_FLAGS, "Status Flags", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.RUN_FLAGS, "Run Flags", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
            _statusComponentList.Add(new SlmStatusItem(SlmStatusItem.ID.COMMS_LATENCY, "Comms Latency", typeof(string), "", HIDE_IN_METERMGR, HIDE_IN_MIN_VIEW, !INDENT));
        }
    }
}
