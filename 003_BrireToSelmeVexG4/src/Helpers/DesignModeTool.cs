using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace BrireTo.SelmeVex.G4.Helpers
{
    /// <summary>
    /// https://stackoverflow.com/questions/19487501/start-an-animation-on-element-in-datatemplate-designtime-and-no-animation-at-run
    /// ==========================
    /// Scales an element down to nothing in the designer while IsHidden is set; at runtime it has no effect.
    /// Use this tool like this:
    /// LDU:DesignModeTool.IsHidden="{Binding Hidden}"
    /// </summary>
    public static class DesignModeTool
    {
        public static readonly DependencyProperty IsHiddenProperty =
            DependencyProperty.RegisterAttached("IsHidden", typeof(bool), typeof(DesignModeTool),
            new FrameworkPropertyMetadata(false, OnIsHiddenChanged));

        public static void SetIsHidden(FrameworkElement element, bool value)
        {
            element.SetValue(IsHiddenProperty, value);
        }
        public static bool GetIsHidden(FrameworkElement element)
        {
            return (bool)element.GetValue(IsHiddenProperty);
        }

        /// <summary>
        /// Outside the designer this returns at once, so the property has no effect at runtime.
        /// </summary>
        private static void OnIsHiddenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(d))
            {
                return;
            }

            (d as FrameworkElement).RenderTransform = (bool)e.NewValue ?
            new ScaleTransform(0, 0) : null;
        }
    }
}
