using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Windows;
using System.Windows.Markup;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// Resource dictionary that loads resources just once across solution.
    /// </summary>
    public class SharedResourceDictionary : ResourceDictionary
    {
        /// <summary>
        /// Internal dictionary of shared dictionaries.
        /// </summary>
        public static Dictionary<Uri, ResourceDictionary> _sharedDictionaries = new Dictionary<Uri, ResourceDictionary>();

        /// <summary>
        /// Local member of the source uri.
        /// </summary>
        private Uri _sourceUri;

        /// <summary>
        /// Gets or sets the uniform resource identifier (URI) to load resources from.
        /// </summary>
        public new Uri Source
        {
            // Outside the designer this returns the cloned URI. base.Source stays unset on
            // instances that only merged the shared one.
            get
            {
                // If we are in the designer, load the dictionary as per normal
                if (IsInDesignMode)
                {
                    return base.Source;
                }
                return _sourceUri;
            }
            set
            {
                // If we are in the designer, load the dictionary as per normal
                if (IsInDesignMode)
                {
                    base.Source = value;
                    return;
                }

                // Clone the URI - the same instance cannot appear in more than
                // one place in the logical tree, of which MergedDictionaries counts.
                _sourceUri = new Uri(value.OriginalString);

                // The first instance for a URI loads it and registers itself. Later instances
                // merge that first instance instead of parsing the XAML again. The static map is
                // never cleared, so first instances live for the whole process.
                if (!_sharedDictionaries.ContainsKey(value))
                {
                    base.Source = value;
                    _sharedDictionaries.Add(value, this);
                }
                else
                {
                    // This instance has no resources of its own; lookups resolve through the
                    // merged shared instance.
                    MergedDictionaries.Add(_sharedDictionaries[value]);
                }
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the process is running in the Visual Studio or Blend designer.
        /// </summary>
        private static bool IsInDesignMode
        {
            // The default metadata of IsInDesignModeProperty is true only when a designer host has
            // overridden it, so this reads false at runtime.
            get
            {
                var prop = DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(DependencyObject));
                var isDesignMode = (bool)prop.Metadata.DefaultValue;

                return isDesignMode;
            }
        }
    }
}
