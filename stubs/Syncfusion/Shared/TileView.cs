// Stand-in for Syncfusion.Windows.Shared (Syncfusion TileViewControl): tiles that are shown
// normal, maximized or minimized.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Shared
{
    public enum TileViewItemState
    {
        Normal,
        Maximized,
        Minimized
    }

    /// <summary>
    /// The side on which the minimized tiles line up while one tile is maximized.
    /// </summary>
    public enum MinimizedItemsOrientation
    {
        Left,
        Right,
        Top,
        Bottom
    }

    public class TileViewEventArgs : RoutedEventArgs
    {
        public TileViewEventArgs(TileViewItem item)
        {
            Source = item;
        }
    }

    /// <summary>
    /// Raised before a tile changes state; setting Cancel keeps the old state.
    /// </summary>
    public class TileViewCancelEventArgs : CancelEventArgs
    {
    }

    public delegate void TileViewEventHandler(object sender, TileViewEventArgs args);

    public delegate void TileViewCancelEventHandler(object sender, TileViewCancelEventArgs args);

    public class TileViewItem : HeaderedContentControl
    {
        public static readonly DependencyProperty TileViewItemStateProperty =
            DependencyProperty.Register("TileViewItemState", typeof(TileViewItemState), typeof(TileViewItem),
                new PropertyMetadata(TileViewItemState.Normal, OnStateChanged));

        public static readonly DependencyProperty MinimizedItemContentProperty =
            DependencyProperty.Register("MinimizedItemContent", typeof(object), typeof(TileViewItem), new PropertyMetadata(null));

        public static readonly DependencyProperty OnMinimizedHeightProperty =
            DependencyProperty.Register("OnMinimizedHeight", typeof(GridLength), typeof(TileViewItem), new PropertyMetadata(GridLength.Auto));

        private bool revertingState;

        public TileViewItemState TileViewItemState
        {
            get { return (TileViewItemState)GetValue(TileViewItemStateProperty); }
            set { SetValue(TileViewItemStateProperty, value); }
        }

        public object MinimizedItemContent
        {
            get { return GetValue(MinimizedItemContentProperty); }
            set { SetValue(MinimizedItemContentProperty, value); }
        }

        public GridLength OnMinimizedHeight
        {
            get { return (GridLength)GetValue(OnMinimizedHeightProperty); }
            set { SetValue(OnMinimizedHeightProperty, value); }
        }

        public event TileViewCancelEventHandler StateChanging;

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (TileViewItem)d;
            if (item.revertingState)
                return;

            var oldState = (TileViewItemState)e.OldValue;
            var newState = (TileViewItemState)e.NewValue;
            var args = new TileViewCancelEventArgs();
            item.StateChanging?.Invoke(item, args);
            if (args.Cancel)
            {
                item.revertingState = true;
                try
                {
                    item.TileViewItemState = oldState;
                }
                finally
                {
                    item.revertingState = false;
                }
                return;
            }

            (ItemsControl.ItemsControlFromItemContainer(item) as TileViewControl ?? item.Parent as TileViewControl)
                ?.OnItemStateChanged(item, oldState, newState);
        }
    }

    public class TileViewControl : ItemsControl
    {
        public static readonly DependencyProperty MinimizedItemsOrientationProperty =
            DependencyProperty.Register("MinimizedItemsOrientation", typeof(MinimizedItemsOrientation), typeof(TileViewControl),
                new PropertyMetadata(MinimizedItemsOrientation.Right));

        public static readonly DependencyProperty AnimationDurationProperty =
            DependencyProperty.Register("AnimationDuration", typeof(TimeSpan), typeof(TileViewControl), new PropertyMetadata(TimeSpan.FromMilliseconds(300)));

        public MinimizedItemsOrientation MinimizedItemsOrientation
        {
            get { return (MinimizedItemsOrientation)GetValue(MinimizedItemsOrientationProperty); }
            set { SetValue(MinimizedItemsOrientationProperty, value); }
        }

        public TimeSpan AnimationDuration
        {
            get { return (TimeSpan)GetValue(AnimationDurationProperty); }
            set { SetValue(AnimationDurationProperty, value); }
        }

        /// <summary>
        /// Raised when a maximized tile goes back to normal.
        /// </summary>
        public event TileViewEventHandler Restored;

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TileViewItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TileViewItem();
        }

        /// <summary>
        /// Only raises Restored: this stub moves no tiles, so maximizing one does not minimize the
        /// others, and MinimizedItemsOrientation, OnMinimizedHeight and AnimationDuration go
        /// unused, whereas Syncfusion's TileViewControl lays out and animates the tiles by their
        /// state.
        /// </summary>
        internal void OnItemStateChanged(TileViewItem item, TileViewItemState oldState, TileViewItemState newState)
        {
            if (oldState == TileViewItemState.Maximized && newState == TileViewItemState.Normal)
                Restored?.Invoke(this, new TileViewEventArgs(item));
        }
    }
}
