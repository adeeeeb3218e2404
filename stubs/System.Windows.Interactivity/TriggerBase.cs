// Stand-in for System.Windows.Interactivity (Blend SDK): TriggerBase and EventTrigger.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// Runs its actions when it fires (InvokeActions). The actions are attached to the same
    /// element as the trigger.
    /// </summary>
    [ContentProperty("Actions")]
    public abstract class TriggerBase : DependencyObject, IAttachedObject
    {
        private readonly Type associatedType;
        private DependencyObject associatedObject;

        internal TriggerBase(Type associatedType)
        {
            this.associatedType = associatedType;
            Actions = new TriggerActionCollection();
        }

        public TriggerActionCollection Actions { get; }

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
                throw new InvalidOperationException("The trigger is already attached to another element.");
            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {associatedType.Name}.");
            associatedObject = dependencyObject;
            Actions.Attach(dependencyObject);
            OnAttached();
        }

        public void Detach()
        {
            if (associatedObject == null)
                return;
            OnDetaching();
            Actions.Detach();
            associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected void InvokeActions(object parameter)
        {
            foreach (TriggerAction action in Actions)
                action.CallInvoke(parameter);
        }
    }

    public abstract class TriggerBase<T> : TriggerBase where T : DependencyObject
    {
        protected TriggerBase() : base(typeof(T))
        {
        }

        protected new T AssociatedObject
        {
            get { return (T)base.AssociatedObject; }
        }
    }

    /// <summary>
    /// Fires when the named event of the element it is attached to is raised (Loaded by default);
    /// the event's arguments are handed to the actions.
    /// </summary>
    public class EventTrigger : TriggerBase<DependencyObject>
    {
        public static readonly DependencyProperty EventNameProperty =
            DependencyProperty.Register("EventName", typeof(string), typeof(EventTrigger), new FrameworkPropertyMetadata("Loaded"));

        private Delegate handler;
        private EventInfo hookedEvent;

        public EventTrigger()
        {
        }

        public EventTrigger(string eventName)
        {
            EventName = eventName;
        }

        public string EventName
        {
            get { return (string)GetValue(EventNameProperty); }
            set { SetValue(EventNameProperty, value); }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject == null || string.IsNullOrEmpty(EventName))
                return;

            hookedEvent = AssociatedObject.GetType().GetEvent(EventName);
            if (hookedEvent == null)
                throw new ArgumentException($"{AssociatedObject.GetType().Name} has no event {EventName}.");

            MethodInfo fire = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            handler = Delegate.CreateDelegate(hookedEvent.EventHandlerType, this, fire);
            hookedEvent.AddEventHandler(AssociatedObject, handler);
        }

        protected override void OnDetaching()
        {
            if (hookedEvent != null && handler != null && AssociatedObject != null)
                hookedEvent.RemoveEventHandler(AssociatedObject, handler);
            hookedEvent = null;
            handler = null;
            base.OnDetaching();
        }

        private void OnEvent(object sender, EventArgs e)
        {
            InvokeActions(e);
        }
    }
}
