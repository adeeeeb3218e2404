using System;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A JSON object that reports its changes through <see cref="SupressableChanged"/>. While a
    /// batch of changes is merged in, the single changes are not reported; the owner reports the
    /// whole batch once with <see cref="BroadcastChanged"/>.
    /// </summary>
    public class BatchJsonObject : JObject, IDisposable
    {
        private int suppressCount;
        private bool disposed;

        public BatchJsonObject()
        {
            // A property added, removed or given a new value is one collection change.
            CollectionChanged += OnContentChanged;
        }

        /// <summary>Raised for each change made outside a batch, and by BroadcastChanged.</summary>
        public event EventHandler SupressableChanged;

        /// <summary>Merges content in as one batch: no change is reported while it runs.</summary>
        public new void Merge(object content, JsonMergeSettings settings)
        {
            suppressCount++;
            try
            {
                base.Merge(content, settings);
            }
            finally
            {
                suppressCount--;
            }
        }

        /// <summary>Reports that the object changed, batch or not.</summary>
        public void BroadcastChanged()
        {
            if (!disposed)
                SupressableChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnContentChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (suppressCount == 0)
                BroadcastChanged();
        }

        public void Dispose()
        {
            if (!disposed)
            {
                CollectionChanged -= OnContentChanged;
                SupressableChanged = null;
                disposed = true;
            }
        }
    }
}
