// Stand-in for System.Windows.Interactivity (Blend SDK): Behavior and Behavior<T>.
using System;
using System.Windows;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// Adds behaviour to the element it is attached to: OnAttached runs when it is attached
    /// (AssociatedObject is set).
    /// </summary>
    public abstract class Behavior : DependencyObject, IAttachedObject
    {
        private readonly Type associatedType;
        private DependencyObject associatedObject;

        internal Behavior(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        protected DependencyObject AssociatedObject
        {
            get { return associatedObject; }
        }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
                return;
            if (associatedObject != null)
                throw new InvalidOperationException("The behavior is already attached to another element.");
            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {associatedType.Name}, not to a {dependencyObject.GetType().Name}.");

            associatedObject = dependencyObject;
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }
    }

    /// <summary>
    /// A behaviour that attaches only to a T.
    /// </summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected new T AssociatedObject
        {
            get { return (T)base.AssociatedObject; }
        }
    }
}
