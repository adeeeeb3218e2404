/*
 * One status row: an ID, a display label, a declared value type, the current value and two
 * visibility flags, each a bindable property that raises PropertyChanged. Every setter except
 * Value skips notification when the new value equals the old one. PropertyChangedEventArgs objects
 * are cached per property name, so repeated updates reuse one args instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BrireTo.SelmeVex.G4.Core
{
    public class SlmStatusItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Values count up from 0 in declaration order. Not every ID has a row in
        /// SlmStatusCollection.
        /// </summary>
        public enum ID
        {
            CONN_TYPE, CONN_STRING, MODEL, SERNUM, FW_VERSION, INT_ET_FW_VER, OPS_MODE, SLM_STATE, BAT_VOLTAGE, BAT_CHARGE, USB_VOLTAGE, EXT_VOLTAGE,
            FREE_MEMORY, TOTAL_MEMORY, NUM_RECORDS, INST_TIME, INST_TIME_ZONE, PC_TIME, DELTA_TIME, PREAMP, PREAMP_SERNUM, PREAMP_FWVERSION, PREAMP_TEMPERATURE,
            PREAMP_RELHUMIDITY, PREAMP_DEWPOINT, PREAMP_HEATER, CLK_MISMATCH, CAL_STD_LEVEL, CAL_MSRD_LEVEL, CAL_DEVIATION, LAST_CAL_CHECK, LAST_CLK_SYNC,
            LAST_DOWNLOAD, LAST_STATUS_UPDATE, LOCKMODE, USB_DRIVE, DATA_VALID, DATA_STORED, DATA_WAIT, DATA_RESET, STATUS_FLAGS, RUN_FLAGS, COMMS_LATENCY
        };

        private ID _itemID;
        private string _name;
        private bool _showInMaxNormalView;
        private bool _showInMinView;
        private Type _typeOfObject;
        private Object _value;
        /// <summary>
        /// Maps each property name to its reusable event args. It is assigned only at the end of
        /// the constructor.
        /// </summary>
        private readonly Dictionary<string, PropertyChangedEventArgs> _eventArgsCache;

        public ID ItemID
        {
            get { return _itemID; }
            set
            { 
                if (_itemID != value)
                {
                    _itemID = value;
                    OnPropertyChanged("ItemID");
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public bool ShowInMaxNormalView
        {
            get { return _showInMaxNormalView; }
            set
            {
                if (_showInMaxNormalView != value)
                {
                    _showInMaxNormalView = value;
                    OnPropertyChanged("ShowInMaxNormalView");
                }
            }
        }

        public bool ShowInMinView
        {
            get { return _showInMinView; }
            set
            {
                if (_showInMinView != value)
                {
                    _showInMinView = value;
                    OnPropertyChanged("ShowInMinView");
                }
            }
        }

        public Type TypeOfObject
        {
            get { return _typeOfObject; }
            set
            {
                if (_typeOfObject != value)
                {
                    _typeOfObject = value;
                    OnPropertyChanged("TypeOfObject");
                }
            }
        }

        public Object Value
        {
            get { return _value; }
            set
            {
                // Unlike the other setters, this one raises PropertyChanged on every assignment,
                // including an equal value.
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        /// <summary>
        /// All properties are assigned before _eventArgsCache exists, so OnPropertyChanged finds a
        /// null cache and raises nothing during construction. The indent flag prefixes four spaces
        /// to the label.
        /// </summary>
        public SlmStatusItem(ID id, string name, Type valType, object value, bool showInMaxNormalView, bool showInMinView, bool indent = false)
        {
            Name = indent ? "    " + name : name;
            TypeOfObject = valType;
            ShowInMaxNormalView = showInMaxNormalView;
            ShowInMinView = showInMinView;
            Value = value;
            ItemID = id;
            _eventArgsCache = new Dictionary<string, PropertyChangedEventArgs>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string property)
        {
            // This check is what keeps the constructor's property assignments from failing, since
            // the cache is still null then.
            if (_eventArgsCache != null)
            {
                PropertyChangedEventArgs args;

                // The lock serializes lookups and Adds on the shared dictionary when properties
                // change from different threads. The event is raised outside the lock.
                lock (_eventArgsCache)
                {
                    if (!_eventArgsCache.TryGetValue(property, out args))
                    {
                        args = new PropertyChangedEventArgs(property);
                        _eventArgsCache.Add(property, args);
                    }
                }
                OnPropertyChanged(args);
            }
        }

        protected void OnPropertyChanged(
            PropertyChangedEventArgs args)
        {
            // The event is raised only when at least one handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, args);
            }
        }
    }
}
