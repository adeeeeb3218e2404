/*
 * Searches the visual tree under a parent, depth first, for an element of type T. It returns the
 * first one whose Name equals childName, or simply the first T when childName is null or empty,
 * and returns null when the parent is null or nothing matches.
 */
using System.Windows;
using System.Windows.Media;

namespace BrireTo.SelmeVex.GalviLia.Utilities
{
    public class VisualTreeFindChild
    {
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;

            T result = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                // Children of other types are never returned, but their own children are still
                // searched.
                if (!(child is T))
                {
                    result = FindChild<T>(child, childName);
                    if (result != null)
                        break;
                }
                else
                {
                    // A T whose name does not match is skipped, but its own children are
                    // searched.
                    if (!string.IsNullOrEmpty(childName))
                    {
                        FrameworkElement frameworkElement = child as FrameworkElement;
                        if (frameworkElement != null && frameworkElement.Name == childName)
                        {
                            result = (T)child;
                            break;
                        }
                        else
                        {
                            result = FindChild<T>(child, childName);
                            if (result != null)
                                break;
                        }
                    }
                    else
                    {
                        // With no name given, the first T reached in depth-first order is
                        // returned.
                        result = (T)child;
                        break;
                    }
                }
            }
            return result;
        }

    }
}
