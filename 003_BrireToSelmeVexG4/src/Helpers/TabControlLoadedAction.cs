/*
 * Restyles a Syncfusion TabControlExt's scroll and menu buttons and hides close buttons on new
 * tabs. It finds named parts in the control's and the tab panel's templates, paints their arrow
 * paths gray, and hooks mouse-over changes to switch them to red and back. Every named part must
 * exist in the applied templates, since each lookup result is used directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Syncfusion.Windows.Tools.Controls;
using System.Windows.Shapes;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Helpers
{
    public class TabControlLoadedAction : TargetedTriggerAction<TabControlExt>
    {
        /// <summary>
        /// These tab-panel parts are kept as fields so the hover handlers below can reach them.
        /// </summary>
        private Button Part_NextButton;
        private Button Part_PrevButton;
        private ToggleButton PART_ToggleButton;

        /// <summary>
        /// The templates must already be applied when the trigger fires, or the part lookups fail.
        /// </summary>
        protected override void Invoke(Object parameter)
        {
            TabControlExt tabControl = this.TargetObject as TabControlExt;
            var tabPanel = tabControl.Template.FindName("PART_TabPanel", tabControl) as TabPanelAdv;
            Part_NextButton = tabPanel.Template.FindName("PART_NextTab", tabPanel) as Button;
            Part_PrevButton = tabPanel.Template.FindName("PART_PrevTab", tabPanel) as Button;
            PART_ToggleButton = tabPanel.Template.FindName("PART_MenuButton", tabPanel) as ToggleButton;

            var path1Next = Part_NextButton.Template.FindName("PART_Path1", Part_NextButton) as Path;
            path1Next.Fill = Brushes.Gray;

            var path1Previous = Part_PrevButton.Template.FindName("PART_Path1", Part_PrevButton) as Path;
            path1Previous.Fill = Brushes.Gray;

            var pathButton = PART_ToggleButton.Template.FindName("pathButton", PART_ToggleButton) as Path;
            pathButton.Fill =  Brushes.Gray;

            // When IsMouseDirectlyOverChanged reports true the arrow turns red, and when it
            // reports false the arrow turns gray; the path is looked up again on each change.
            Part_NextButton.IsMouseDirectlyOverChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    var path1 = Part_NextButton.Template.FindName("PART_Path1", Part_NextButton) as Path;
                    path1.Fill = Brushes.Red;
                }
                if (!(bool)e.NewValue)
                {
                    var path1 = Part_NextButton.Template.FindName("PART_Path1", Part_NextButton) as Path;
                    path1.Fill = Brushes.Gray;
                }
            };

            PART_ToggleButton.IsMouseDirectlyOverChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    var pathButton1 = PART_ToggleButton.Template.FindName("pathButton", PART_ToggleButton) as Path;
                    pathButton1.Fill = Brushes.Red;
                }
                if (!(bool)e.NewValue)
                {
                    var pathButton2 = PART_ToggleButton.Template.FindName("pathButton", PART_ToggleButton) as Path;
                    pathButton2.Fill = Brushes.Gray;
                }
            };

            Part_PrevButton.IsMouseDirectlyOverChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    var path1 = Part_PrevButton.Template.FindName("PART_Path1", Part_PrevButton) as Path;
                    path1.Fill = Brushes.Red;
                }
                if (!(bool)e.NewValue)
                {
                    var path1 = Part_PrevButton.Template.FindName("PART_Path1", Part_PrevButton) as Path;
                    path1.Fill = Brushes.Gray;
                }
            };

            // Every item must be a BaseViewModel. Tabs flagged IsNewTab lose their close button,
            // but items with no generated container yet are skipped and keep it.
            foreach (var item in tabControl.Items)
            {
                if ((item as BaseViewModel).IsNewTab)
                {
                    var tabitemext = tabControl.ItemContainerGenerator.ContainerFromItem(item as BaseViewModel) as Syncfusion.Windows.Tools.Controls.TabItemExt;

                    if (tabitemext != null)
                    {
                        (tabitemext.Template.FindName("PART_CloseButton", tabitemext as FrameworkElement) as ToggleButton).Visibility = Visibility.Hidden;
                    }
                }
            }
        }
    }
}
