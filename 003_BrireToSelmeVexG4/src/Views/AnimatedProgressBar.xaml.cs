/*
 * Wraps the inner progress bar named Progress so that each change of Value is animated rather than
 * applied at once. The Value callback builds a one-off storyboard that moves the inner bar's value
 * to the new target over Speed seconds. The Indeterminate flag is copied to the inner bar only at
 * that moment. Any exception is logged and not rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for AnimatedProgressBar.xaml
    /// </summary>
    public partial class AnimatedProgressBar : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(AnimatedProgressBar), new PropertyMetadata(0.0, new PropertyChangedCallback(ValueChanged)));
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty SpeedProperty = DependencyProperty.Register("Speed", typeof(double), typeof(AnimatedProgressBar), new PropertyMetadata(0.0, new PropertyChangedCallback(DummyFunction)));
        public double Speed
        {
            get { return (double)GetValue(SpeedProperty); }
            set { SetValue(SpeedProperty, value); }
        }

        public static readonly DependencyProperty IndeterminateProperty = DependencyProperty.Register("Indeterminate", typeof(bool), typeof(AnimatedProgressBar), new PropertyMetadata(false, new PropertyChangedCallback(DummyFunction)));
        public bool Indeterminate
        {
            get { return (bool)GetValue(IndeterminateProperty); }
            set { SetValue(IndeterminateProperty, value); }
        }

        public AnimatedProgressBar()
        {
            InitializeComponent();
            // Value already defaults to 0.0, and WPF raises the change callback only when a value
            // actually changes, so this assignment does not start an animation.
            Value = 0;
            // Sets the default animation length: with Speed 0.8, a change from 0 to 40 takes 0.8
            // seconds to reach 40.
            Speed = 0.8;
            Indeterminate = false;
        }

        public static void ValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var self = (AnimatedProgressBar)sender;
            self.ValueChanged();
        }

        private void ValueChanged()
        {
            try
            {
                Progress.IsIndeterminate = Indeterminate;

                // No From value is set, so the animation starts from the bar's current value,
                // including a value still in the middle of an earlier animation.
                DoubleAnimation animation = new DoubleAnimation();
                animation.To = Value;
                // A zero target gets a zero duration, so a reset snaps the bar back to empty while
                // any rise toward a nonzero value is animated.
                if (Value == 0)
                {
                    animation.Duration = new Duration(TimeSpan.FromSeconds(0));
                }
                else
                {
                    animation.Duration = new Duration(TimeSpan.FromSeconds(Speed));
                }
                Storyboard storyboard = new Storyboard();
                storyboard.Children.Add(animation);
                Storyboard.SetTarget(animation, Progress);
                Storyboard.SetTargetProperty(animation, new PropertyPath(RangeBase.ValueProperty));
                storyboard.Begin();
            }
            catch (Exception e)
            {
                ConsoleHelper.WriteLine(string.Format("Exception occurred in AnimatedProgressBar.cs, ValueChanged()  Msg: {0}", e.Message));
            }
        }

        /// <summary>
        /// The empty callback means a change to Speed or Indeterminate alone changes nothing
        /// visible until the next Value change.
        /// </summary>
        public static void DummyFunction(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        { }
    }
}
