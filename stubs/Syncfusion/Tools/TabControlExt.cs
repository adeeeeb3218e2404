// Stand-in for Syncfusion.Windows.Tools.Controls (Syncfusion TabControlExt, TabItemExt,
// TabPanelAdv): a tab control whose selection change can be cancelled.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls
{
    /// <summary>
    /// Raised by TabControlExt when another tab is selected; setting Cancel puts the old tab back.
    /// </summary>
    public class SelectedItemChangedEventArgs : CancelEventArgs
    {
    }

    public delegate void SelectedItemChangedEventHandler(object sender, SelectedItemChangedEventArgs e);

    public class TabControlExt : TabControl
    {
        private bool revertingSelection;

        public event SelectedItemChangedEventHandler SelectedItemChangedEvent;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (revertingSelection)
                return;

            object oldItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            var args = new SelectedItemChangedEventArgs();
            SelectedItemChangedEvent?.Invoke(this, args);
            if (args.Cancel && oldItem != null)
            {
                revertingSelection = true;
                try
                {
                    SelectedItem = oldItem;
                }
                finally
                {
                    revertingSelection = false;
                }
                return;
            }

            base.OnSelectionChanged(e);
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TabItemExt;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TabItemExt();
        }
    }

    public class TabItemExt : TabItem
    {
    }

    /// <summary>
    /// The strip of tab headers inside a TabControlExt's template.
    /// </summary>
    public class TabPanelAdv : Control
    {
    }

    public class TreeViewAdv : TreeView
    {
    }
}
