// Stand-in for System.Windows.Interactivity (Blend SDK): IAttachedObject.
using System.Windows;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// An object that can be attached to one DependencyObject at a time.
    /// </summary>
    public interface IAttachedObject
    {
        void Attach(DependencyObject dependencyObject);
    }
}
