// Stand-in for System.Windows.Interactivity (Blend SDK): the attached behaviour collection.
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// A collection that is attached to one element and attaches every item to that element:
    /// items added while attached are attached at once.
    /// </summary>
    public abstract class AttachableCollection<T> : Collection<T>, IAttachedObject where T : DependencyObject, IAttachedObject
    {
        private DependencyObject associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
                return;
            if (associatedObject != null)
                throw new InvalidOperationException("The collection is already attached to another element.");
            associatedObject = dependencyObject;
            foreach (T item in this)
                item.Attach(dependencyObject);
        }

        protected override void InsertItem(int index, T item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            if (Contains(item))
                throw new InvalidOperationException("The item is already in the collection.");
            base.InsertItem(index, item);
            if (associatedObject != null)
                item.Attach(associatedObject);
        }
    }

    public sealed class BehaviorCollection : AttachableCollection<Behavior>
    {
    }
}
