// Stand-in for System.Windows.Interactivity (Blend SDK): TriggerAction, TriggerAction<T> and TargetedTriggerAction<T>.
// A plain stand-in: nothing in the parts attaches a trigger action to an element, so AssociatedObject
// stays null and Invoke is not called.
using System.Windows;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// An action run by a trigger.
    /// </summary>
    public abstract class TriggerAction : DependencyObject
    {
        protected abstract void Invoke(object parameter);
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected T AssociatedObject { get; }
    }

    /// <summary>
    /// An action aimed at another element, TargetObject.
    /// </summary>
    public abstract class TargetedTriggerAction<T> : TriggerAction<DependencyObject> where T : class
    {
        public static readonly DependencyProperty TargetObjectProperty =
            DependencyProperty.Register("TargetObject", typeof(object), typeof(TargetedTriggerAction<T>), new FrameworkPropertyMetadata(null));

        public object TargetObject
        {
            get { return GetValue(TargetObjectProperty); }
            set { SetValue(TargetObjectProperty, value); }
        }
    }
}
