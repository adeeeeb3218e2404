// Stand-in for System.Windows.Interactivity (Blend SDK): the attached collections.
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// A collection that is attached to one element and attaches every item to that element:
    /// items added while attached are attached at once, removed items are detached.
    /// </summary>
    public abstract class AttachableCollection<T> : Collection<T>, IAttachedObject where T : DependencyObject, IAttachedObject
    {
        private DependencyObject associatedObject;

        protected DependencyObject AssociatedObject
        {
            get { return associatedObject; }
        }

        DependencyObject IAttachedObject.AssociatedObject
        {
            get { return associatedObject; }
        }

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

        public void Detach()
        {
            foreach (T item in this)
                item.Detach();
            associatedObject = null;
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

        protected override void SetItem(int index, T item)
        {
            T old = this[index];
            if (associatedObject != null)
                old.Detach();
            base.SetItem(index, item);
            if (associatedObject != null)
                item.Attach(associatedObject);
        }

        protected override void RemoveItem(int index)
        {
            T old = this[index];
            if (associatedObject != null)
                old.Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            if (associatedObject != null)
            {
                foreach (T item in this)
                    item.Detach();
            }
            base.ClearItems();
        }
    }

    public sealed class BehaviorCollection : AttachableCollection<Behavior>
    {
    }

    public sealed class TriggerCollection : AttachableCollection<TriggerBase>
    {
    }

    public sealed class TriggerActionCollection : AttachableCollection<TriggerAction>
    {
    }
}
