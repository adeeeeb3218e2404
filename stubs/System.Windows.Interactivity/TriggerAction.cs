// Stand-in for System.Windows.Interactivity (Blend SDK): TriggerAction, TriggerAction<T> and TargetedTriggerAction<T>.
using System;
using System.Windows;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// An action run by a trigger. Invoke runs only while the action is attached and enabled.
    /// </summary>
    public abstract class TriggerAction : DependencyObject, IAttachedObject
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(TriggerAction), new FrameworkPropertyMetadata(true));

        private readonly Type associatedType;
        private DependencyObject associatedObject;

        internal TriggerAction(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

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
                throw new InvalidOperationException("The action is already attached to another element.");
            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {associatedType.Name}.");
            associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (associatedObject == null)
                return;
            OnDetaching();
            associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        internal void CallInvoke(object parameter)
        {
            if (IsEnabled && associatedObject != null)
                Invoke(parameter);
        }

        protected abstract void Invoke(object parameter);
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected TriggerAction() : base(typeof(T))
        {
        }

        protected new T AssociatedObject
        {
            get { return (T)base.AssociatedObject; }
        }
    }

    /// <summary>
    /// An action aimed at another element: TargetObject when it is set, otherwise the element
    /// named TargetName in the attached element's name scope, otherwise the attached element.
    /// </summary>
    public abstract class TargetedTriggerAction<T> : TriggerAction<DependencyObject> where T : class
    {
        public static readonly DependencyProperty TargetObjectProperty =
            DependencyProperty.Register("TargetObject", typeof(object), typeof(TargetedTriggerAction<T>), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty TargetNameProperty =
            DependencyProperty.Register("TargetName", typeof(string), typeof(TargetedTriggerAction<T>), new FrameworkPropertyMetadata(null));

        public object TargetObject
        {
            get { return GetValue(TargetObjectProperty); }
            set { SetValue(TargetObjectProperty, value); }
        }

        public string TargetName
        {
            get { return (string)GetValue(TargetNameProperty); }
            set { SetValue(TargetNameProperty, value); }
        }

        protected T Target
        {
            get
            {
                object target = TargetObject;
                if (target == null && !string.IsNullOrEmpty(TargetName) && AssociatedObject is FrameworkElement element)
                    target = element.FindName(TargetName);
                if (target == null)
                    target = AssociatedObject;
                return target as T;
            }
        }
    }
}
