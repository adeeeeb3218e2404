/*
 * Wraps a BatchJsonObject status tree and re-raises its SupressableChanged event as StatusUpdated,
 * with the mount itself as sender. SetStatus merges incoming JSON into the tree and broadcasts a
 * single change, logging failures instead of throwing. MapSettings makes this mount share another
 * mount's tree, moving its subscription over. Dispose unsubscribes and disposes the tree.
 */
using System;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.Core
{
    public class JsonMount : IDisposable
    {
        /// <summary>
        /// A static counter shared by all mounts, so each new instance gets the next id starting
        /// from 1.
        /// </summary>
        private static Int32 _count;
        private Int32 _id;
        private BatchJsonObject _status;

        public JContainer Status
        {
            get
            {
                return _status;
            }
        }

        public JsonMount()
        {
            _id = ++_count;
            _status = new BatchJsonObject();
            _status.SupressableChanged += Status_CollectionChanged;
        }

        private void Status_CollectionChanged(object sender, EventArgs e)
        {
            StatusUpdated?.Invoke(this, e);
        }

        public void SetStatus(JContainer status)
        {
            try
            {
                // Union appends array items that are not already present, so [1,2] merged with
                // [2,3] gives [1,2,3]; objects are merged property by property.
                _status.Merge(status, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Union });
                _status.BroadcastChanged();
            }
            catch (Exception e)
            {
                LogFile.WriteLog(e.ToString());
            }
        }

        /// <summary>
        /// Afterwards both mounts raise StatusUpdated for the same changes, and disposing either
        /// one disposes the shared tree. The previous tree is only unsubscribed, not disposed.
        /// </summary>
        public void MapSettings(JsonMount jm)
        {
            _status.SupressableChanged -= Status_CollectionChanged;

            _status = jm._status;

            _status.SupressableChanged += Status_CollectionChanged;
        }

        public event EventHandler StatusUpdated;

        #region IDisposable

        private bool isDisposed;

        /// <summary>
        /// Runs once: it unhooks the handler before disposing the tree so no change event reaches
        /// this mount during disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    if(_status != null)
                    {
                        _status.SupressableChanged -= Status_CollectionChanged;
                        _status.Dispose();
                        _status = null;
                    }
                }
                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion //////////////////////////////////////////////////
    }
}
