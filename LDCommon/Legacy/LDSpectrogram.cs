using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Shared resources of the spectrogram (heat map) views. "DeleteTemplate" is the template a
    /// note's menu item switches to when the user picks it for deletion.
    /// </summary>
    public static class LDSpectrogram
    {
        private static ResourceDictionary resources;

        public static ResourceDictionary Resources
        {
            get
            {
                if (resources == null)
                {
                    resources = new ResourceDictionary();
                    resources.Add("DeleteTemplate", CreateDeleteTemplate());
                }
                return resources;
            }
        }

        private static DataTemplate CreateDeleteTemplate()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextProperty, "Delete");
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            return new DataTemplate { VisualTree = text };
        }
    }
}
