/*
 * Turns mouse input on a chart view into chart edits. A plain left drag draws a cyan zoom band; on
 * release the series reloads for that span and the range navigator is synced. A Shift drag draws a
 * new edit band, and a Shift click on existing bands opens the edit dialog, either directly or
 * through a menu. The wheel zooms or pans through ZoomPanUtility, and a right click inside the
 * plot stores an annotation point. Press, move and release share state through fields: realStart
 * anchors the drag, zoomBand or EditBandPositioning marks the active drag, and the last
 * EditBandsList entry is the band being drawn.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Charts;
using BrireTo.SelmeVex.GalviLia.Dialogs;
using BrireTo.SelmeVex.GalviLia.Models;
using System.Threading;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BrireTo.SelmeVex.GalviLia.Utilities;
using System.Runtime.CompilerServices;
using ConsoleHelper = BrireTo.SelmeVex.LDCommon.Utilities.ConsoleHelper;
using System.Windows.Media.Animation;
using BrireTo.SelmeVex.GalviLia.Views;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.GalviLia.Behaviors {
    /// <summary>
    /// Attached to an LDChartView: plain drag draws a cyan zoom band, shift-drag draws or picks an
    /// edit band, wheel zooms and pans, right-click records the annotation point.
    /// </summary>
    public class MouseEventsBehavior : Behavior<LDChartView> {
        /// <summary>
        /// True from a Shift press on empty space until the release finishes the band or the click
        /// is discarded; mouse move only resizes the new band while this and EditBandPositioning
        /// are both set.
        /// </summary>
        private bool createStripLineInProgress;
        /// <summary>
        /// Cyan band of a plain left drag; non-null means a zoom drag is active, and a second plain
        /// press is ignored until release clears it.
        /// </summary>
        private ChartStripLine zoomBand;
        /// <summary>
        /// Pixel position of the last right click relative to the chart, tested against the series
        /// clip rectangle.
        /// </summary>
        private double rightMouseDownPosX, rightMouseDownPosY;
        /// <summary>
        /// Pixel position of the last left press; release compares x against it to tell a click
        /// (under 2 pixels) from a drag, then resets both to 0.
        /// </summary>
        private double leftMouseDownPosX, leftMouseDownPosY;
        /// <summary>
        /// A new timer is created for each accepted wheel tick; its callback runs on a thread-pool
        /// thread and only clears MouseWheelWaitingForTimer.
        /// </summary>
        private System.Threading.Timer MouseWheelTimer;
        private bool MouseWheelWaitingForTimer;

        /// <summary>
        /// Time span of the first navigator series, read on Loaded from its first and last points;
        /// both stay DateTime.MinValue when that series is empty. They are passed to ZoomPanUtility
        /// and used to map a zoom band onto the navigator.
        /// </summary>
        DateTime fullRangeStartTime = DateTime.MinValue;
        DateTime fullRangeEndTime = DateTime.MinValue;
        TimeSpan fullRangeTime = TimeSpan.MinValue;

        /// <summary>
        /// EditBandInProgress is true while the band dialog is open and blocks new Shift presses;
        /// EditBandPositioning is true while a new band is being dragged out.
        /// </summary>
        private bool EditBandInProgress, EditBandPositioning;

        /// <summary>
        /// Band tooltip opened by hovering; mouse move closes it when a different band, or none, is
        /// picked.
        /// </summary>
        private ToolTip currentToolTip;

        /// <summary>
        /// Trackball x value at which a tooltip was last picked; a move that reports the same x
        /// picks no band, so the open tooltip closes.
        /// </summary>
        private double xPosOfLastMove = 0;

        /**
         * <summary>
         * Handles the attachment of the chart to the view
         * </summary>
         */
        protected override void OnAttached() {
            // Only Loaded and Unloaded are hooked here; the mouse handlers are attached and
            // detached with them, so a view that loads again gets them back.
            this.AssociatedObject.Loaded += AssociatedObject_Loaded;
            this.AssociatedObject.Unloaded += AssociatedObject_Unloaded;
        }

        /**
         * <summary>
         * Handles the un attachment of the chart to the view
         * </summary>
         */
        private void AssociatedObject_Unloaded(object sender, RoutedEventArgs e) {
            AssociatedObject.MouseLeftButtonDown -= Chart_MouseLeftButtonDown;
            AssociatedObject.MouseLeftButtonUp -= Chart_MouseLeftButtonUp;
            AssociatedObject.MouseMove -= Chart_MouseMove;
            AssociatedObject.MouseWheel -= Navigator_MouseWheel;
            // One wheel handler serves both the chart and its range navigator, so both are
            // detached.
            this.AssociatedObject.RangeNavigator.MouseWheel -= Navigator_MouseWheel;
            AssociatedObject.MouseRightButtonDown -= Chart_MouseRightButtonDown;
        }
        /**
         * <summary>
         * Loads mouse event on load
         * </summary>
         */
        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e) {
            try {
                AssociatedObject.MouseLeftButtonDown += Chart_MouseLeftButtonDown;
                AssociatedObject.MouseLeftButtonUp += Chart_MouseLeftButtonUp;
                AssociatedObject.MouseMove += Chart_MouseMove;
                AssociatedObject.MouseWheel += Navigator_MouseWheel;
                this.AssociatedObject.RangeNavigator.MouseWheel += Navigator_MouseWheel;
                AssociatedObject.MouseRightButtonDown += Chart_MouseRightButtonDown;
                

                // The full range is taken from the first and last points of the first navigator
                // series, so that series must be in time order for the range to be right.
                LDChartView view = sender as LDChartView;
                if (view.viewModel.NavigatorPlot.Count > 0 && view.viewModel.NavigatorPlot[0].Count > 0) {
                    fullRangeStartTime = view.viewModel.NavigatorPlot[0][0].xDateTime;
                    fullRangeEndTime = view.viewModel.NavigatorPlot[0][view.viewModel.NavigatorPlot[0].Count - 1].xDateTime;
                    fullRangeTime = fullRangeEndTime - fullRangeStartTime;
                        
                }
                // Redraws, then applies every stored edit band to the data again, skipping null
                // entries.
                view.UpdateChart();
                if (view.viewModel.EditBandsList != null) {
                    foreach (EditBand band in view.viewModel.EditBandsList) {
                        if (band != null)
                            view.viewModel.ApplyEditBand(band);
                    }
                }
            }
            catch (Exception ex) {
                // Any failure while hooking handlers or applying bands is shown in a message box
                // instead of escaping the Loaded event.
                System.Windows.MessageBox.Show(string.Format("MouseEventsBehavior - exception occurred: {0}", ex.Message));
            }
        }


        /// <summary>
        /// Opens the non-modal band dialog for EditBandsList[selectedStripline], filled with its
        /// type, start, end and offset, where the end's minimum and the start's maximum bound each
        /// other. dlg.Show returns at once, so every change happens in DialogClosed. Delete removes
        /// the band from the model, the chart and the record. OK withdraws the band, writes the
        /// dialog values back, restyles it and applies it again. Cancel changes nothing.
        /// EditBandInProgress stays true while the dialog is open.
        /// </summary>
        private void EditAnExistingBand(LDChartView view, int selectedStripline) {
            // Stops mouse moves from resizing a band while the dialog is open.
            createStripLineInProgress = false;

            EditShadedBandDialog dlg = new EditShadedBandDialog(AssociatedObject.viewModel.chartDataSeries, view.viewModel);
            dlg.Owner = Application.Current.MainWindow;
            dlg.BandInsertionMode = view.viewModel.EditBandsList[selectedStripline].BandType;
            // StripLine Start and Width are OLE Automation dates in days, so the end time is Start
            // plus Width.
            DateTime startTime = DateTime.FromOADate(view.viewModel.EditBandsList[selectedStripline].StripLine.Start);
            DateTime endTime = DateTime.FromOADate(view.viewModel.EditBandsList[selectedStripline].StripLine.Start + view.viewModel.EditBandsList[selectedStripline].StripLine.Width);
            double offset = view.viewModel.EditBandsList[selectedStripline].StripLine.Offset;
            dlg.StartTime = startTime;
            dlg.EndTime = endTime;
            dlg.SetNewEndMin(startTime);
            dlg.SetNewStartMax(endTime);
            dlg.AdjustmentOffset = offset;
            EditBandInProgress = true;
            dlg.Show();
            dlg.Closed += DialogClosed;


            void DialogClosed(object sender, EventArgs e) {
                EditBandInProgress = false;
                // Delete path: the band leaves the model list, the chart's strip lines and the
                // record, and the method returns without the update path.
                if (dlg.DeleteTheBand) {
                    EditBand editBand = view.viewModel.EditBandsList[selectedStripline];
                    view.viewModel.RemoveEditBand(editBand);
                    view.DeleteBand(selectedStripline);
                    view.UpdateChart();
                    view.viewModel.ApplyEditBandsToHVMRecord();
                    view.viewModel.HvmRecord.IsModified = true;
                    return;
                }
                if (!dlg.CancelButtonPressed) {
                    EditBand tmpEditBand = null;
                    // RemoveEditBand runs before the band's values change, and ApplyEditBand runs
                    // on the same object afterwards, so the old extent is withdrawn and the new
                    // one applied.
                    if (view.viewModel.EditBandsList.Count > selectedStripline) {
                        tmpEditBand = view.viewModel.EditBandsList[selectedStripline];
                        view.viewModel.RemoveEditBand(tmpEditBand);
                    }
                    // Truncates to whole seconds: 10:00:05.750 becomes 10:00:05.000 before it is
                    // stored as Start.
                    dlg.StartTime = dlg.StartTime.Subtract(TimeSpan.FromMilliseconds(dlg.StartTime.Millisecond));
                    view.viewModel.EditBandsList[selectedStripline].StripLine.Start = dlg.StartTime.ToOADate();
                    dlg.EndTime = dlg.EndTime.Subtract(TimeSpan.FromMilliseconds(dlg.EndTime.Millisecond));
                    // Width is end minus start in days, both truncated to whole seconds; 10:00:05
                    // to 10:00:35 gives 30 / 86400 ≈ 0.000347.
                    view.viewModel.EditBandsList[selectedStripline].StripLine.Width = dlg.EndTime.ToOADate() - dlg.StartTime.ToOADate();
                    view.viewModel.EditBandsList[selectedStripline].StripLine.Offset = dlg.AdjustmentOffset;
                    view.viewModel.EditBandsList[selectedStripline].BandType = dlg.BandInsertionMode;

                    FormattedText StripLineStartTextLabel = null;
                    // Adjustment bands get a signed label, such as +2.5 or -1 followed by the
                    // Y-axis units, on a blue background; other types are labelled Excluded on
                    // light salmon. The FormattedText is kept for its measured width.
                    if (dlg.BandInsertionMode == EditBandType.Adjustment) {
                        StripLineStartTextLabel = new FormattedText(string.Format("{0}{1} {2}",
                                    (dlg.AdjustmentOffset < 0 ? "" : "+"), dlg.AdjustmentOffset, view.viewModel.YAxisUnits),
                                CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight,
                                new Typeface("Arial"),
                                10,
                                Brushes.DarkBlue,
                                DpiUtilities.PixelsPerDip
                            );
                        view.viewModel.EditBandsList[selectedStripline].StripLine.Label = StripLineStartTextLabel.Text;
                        Brush bkg = new SolidColorBrush(Color.FromArgb(255, 107, 143, 212));
                        bkg.Opacity = 0.5;
                        view.viewModel.EditBandsList[selectedStripline].StripLine.Background = bkg;
                    } else {
                        StripLineStartTextLabel = new FormattedText(string.Format("Excluded"),
                                CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight,
                                new Typeface("Arial"),
                                10,
                                Brushes.DarkRed,
                                DpiUtilities.PixelsPerDip
                            );
                        view.viewModel.EditBandsList[selectedStripline].StripLine.Label = StripLineStartTextLabel.Text;
                        Brush bkg = new SolidColorBrush(Colors.LightSalmon);
                        bkg.Opacity = 0.5;
                        view.viewModel.EditBandsList[selectedStripline].StripLine.Background = bkg;
                    }

                    view.viewModel.EditBandsList[selectedStripline].ToolTip.Content = view.viewModel.EditBandsList[selectedStripline].StripLine.Label;

                    // Band width in pixels is its share of the visible x range times the chart
                    // width less 80. Example: 0.01 days on a 0.1-day axis in an 880-pixel chart
                    // gives 0.1 × 800 = 80 pixels.
                    double bandWidthPixels = view.viewModel.EditBandsList[selectedStripline].StripLine.Width / (view.xAxisMax - view.xAxisMin) * (view.chart.ActualWidth - 80);
                    if (StripLineStartTextLabel != null) {
                        // The tooltip is disabled when the label is narrower than the band, and
                        // enabled when the label is at least as wide as the band.
                        view.viewModel.EditBandsList[selectedStripline].DisableToolTip = StripLineStartTextLabel.Width >= bandWidthPixels ? false : true;
                    }
                    view.UpdateBandsOnChart();

                    // tmpEditBand is the object just updated, so applying it puts the dialog's
                    // values into effect before the redraw and record update.
                    if (tmpEditBand != null)
                        view.viewModel.ApplyEditBand(tmpEditBand);
                    view.UpdateChart();
                    view.viewModel.ApplyEditBandsToHVMRecord();
                    view.viewModel.HvmRecord.IsModified = true;
                }
            }
            
        }


        /**
         * <summary>
         * Finds the parent of the given dependency object (ui representation) of type T. 
         * This assumes that the given ui element is indeed a child of the thing generic type.
         * </summary>
         */
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject {
            // get parent item
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            // we've reached the end of the tree
            if (parentObject == null)
                return null;

            // check if the parent matches the type we're looking for
            if (parentObject is T parent)
                return parent;
            else
                return FindParent<T>(parentObject);
        }

        /// <summary>
        /// The sender is either the chart view or its range navigator; in the second case the view
        /// is found by walking up the visual tree. Each accepted tick sends one step: delta is +1
        /// or -1 whatever the wheel's magnitude. ctrl is true only when Ctrl is the sole modifier
        /// held.
        /// </summary>
        private void Navigator_MouseWheel(object sender, MouseWheelEventArgs e) {
            if (!MouseWheelWaitingForTimer) {
                // One-shot timer with an infinite period fires once after 1200 ms; until then further
                // wheel ticks are dropped, so a fast scroll makes one zoom or pan step rather than many.
                MouseWheelTimer = new System.Threading.Timer(OnTimerElapsed, null, 1200, Timeout.Infinite);
                MouseWheelWaitingForTimer = true;
                LDChartView view = sender as LDChartView;
                if (view == null) {
                    view = FindParent<LDChartView>(sender as SfDateTimeRangeNavigator);
                }
                int delta = e.Delta > 0 ? 1 : -1;
                bool ctrl = (Keyboard.Modifiers == ModifierKeys.Control);
                ZoomPanUtility.ZoomAndPan(view, fullRangeStartTime, fullRangeEndTime, delta, ctrl);
            }
        }

        /// <summary>
        /// Runs once per timer and only reopens the wheel throttle.
        /// </summary>
        private void OnTimerElapsed(object state) {
            MouseWheelWaitingForTimer = false;
        }

        /**
         * Handles mouse movement over the chart.
         */
        private void Chart_MouseMove(object sender, MouseEventArgs e) {
            //if the splitter is being dragged, ignore this event
            if (SplitterDragging.InProgress) return;

            // Three modes, checked in order. While a new edit band is being positioned, it is
            // stretched between realStart and the cursor. While a zoom band exists, that band is
            // stretched the same way. Otherwise the tooltip of the band under the cursor is shown.
            // Every move then gives the chart keyboard focus.
            LDChartView view = sender as LDChartView;

            // Trackball x data value as an OLE Automation date, not a pixel position.
            double curXPos = view.TrackBallBehavior.valX;

            if (EditBandPositioning) {
                // Left and right are both recomputed from realStart, so the band grows to either
                // side of the press point: a press at x=10 and a move to 8 give left 8 and right
                // 10.
                if ((curXPos > 0) && createStripLineInProgress) {
                    double left = view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start;
                    double right = curXPos;
                    if (curXPos <= realStart) {
                        left = curXPos;
                        right = realStart;
                        left = curXPos;
                    }
                    else if (curXPos > realStart) {
                        left = realStart;
                        right = curXPos;
                    }
                    DateTime tmp = DateTime.FromOADate(left);                    
                    // Snaps the band's start within its second, using half the average time times
                    // 1000 in ms. With a 1000 ms interval (half 500), 10:00:05.300 rounds down to
                    // 10:00:05.000 and 10:00:05.700 rounds up to 10:00:06.000.
                    int halfInterval = (view.viewModel.HvmRecord.IntervalTime.GetHvmAverageTime() * 1000)/2;
                    if (tmp.Millisecond < halfInterval)
                        tmp = tmp.AddMilliseconds(-tmp.Millisecond);
                    else
                        tmp = tmp.AddMilliseconds(halfInterval*2-tmp.Millisecond);
                    left = tmp.ToOADate();
                    // Goes through GetWidthFromEndMinusStart, so the band is at least 2 seconds
                    // wide even while the cursor sits on the press point.
                    double width = GetWidthFromEndMinusStart(left, right);
                    ConsoleHelper.WriteLine("Width: {0}", width);
                    view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start = tmp.ToOADate();
                    view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width = width;
                    createStripLineInProgress = true;
                }
            } else if(zoomBand!=null) {
                    // The zoom band follows the same left/right rule as an edit band, without
                    // snapping its start.
                    double left = zoomBand.Start;
                    double right = curXPos;
                    if (curXPos <= realStart) {
                        left = curXPos;
                        right = realStart;
                        left = curXPos;
                    }
                    else if (curXPos > realStart) {
                        left = realStart;
                        right = curXPos;
                    }
                    zoomBand.Start = left;
                    zoomBand.Width = GetWidthFromEndMinusStart(left, right);
            } else {
                // Among bands whose span holds the cursor and whose tooltip is enabled, the one
                // whose start lies nearest to the left of the cursor wins, so with overlapping
                // bands the latest-starting one shows. A cursor exactly on a band's start picks
                // nothing.
                double minDist = Double.PositiveInfinity;
                ToolTip lastToolTip = currentToolTip;
                currentToolTip = null;
                if (zoomBand==null) { 
                    for (int i = 0; i < view.viewModel.EditBandsList.Count; i++) {
                        double start = view.viewModel.EditBandsList[i].StripLine.Start;
                        double end = view.viewModel.EditBandsList[i].StripLine.Width + start;
                        if (curXPos >= start &&
                            curXPos <= end &&
                            curXPos - start > 0 &&
                            curXPos - start < minDist &&
                            curXPos != xPosOfLastMove &&
                            view.viewModel.EditBandsList[i].DisableToolTip == false) {

                            minDist = curXPos - start;
                            // The tooltip is placed relative to the chart, so its horizontal
                            // offset is the mouse x in chart pixels.
                            view.viewModel.EditBandsList[i].ToolTip.HorizontalOffset = e.GetPosition(view.chart).X;
                            currentToolTip = view.viewModel.EditBandsList[i].ToolTip;
                            xPosOfLastMove = curXPos;
                        }
                    }
                }

                // Tooltips are toggled only when the picked one changes, so a steady hover does
                // not reopen it on each move.
                if (currentToolTip != lastToolTip) {

                    if (lastToolTip!=null) lastToolTip.IsOpen = false;
                    if (currentToolTip!=null) currentToolTip.IsOpen = true;
                }
            }
            // Focus moves to the chart after every move, so keyboard input lands there while the
            // pointer is over it.
            view.chart.Focus();
            Keyboard.Focus(view.chart);
        }

        /// <summary>
        /// Stores the trackball's x and y data values as "x,y" in invariant culture, so a decimal
        /// point is used in any locale. It does this only when the click lies within the series
        /// clip rectangle; clicks on axes or margins keep the previous location.
        /// </summary>
        private void Chart_MouseRightButtonDown(object sender, MouseEventArgs e) {
            if (!(sender is LDChartView view)) return;

            rightMouseDownPosX = e.GetPosition(view.chart).X;
            rightMouseDownPosY = e.GetPosition(view.chart).Y;
            LDChartTrackBallBehavior behavior = view.TrackBallBehavior;
            double curXPos = behavior.valX;
            double curYPos = behavior.valY;
            Rect seriesClipRect = view.chart.SeriesClipRect;
            if ((rightMouseDownPosX >= seriesClipRect.Left) && (rightMouseDownPosX <= seriesClipRect.Right)
                && (rightMouseDownPosY >= seriesClipRect.Top) && (rightMouseDownPosY <= seriesClipRect.Bottom)) {
                view.viewModel.AnnotationLocation = string.Format(CultureInfo.InvariantCulture, "{0},{1}", curXPos, curYPos);
            }
        }

        /// <summary>
        /// Trackball x value at the left press, the fixed end of whichever band is dragged; release
        /// resets it to 0 after a drag but not after a click.
        /// </summary>
        double realStart = 0;

        /// <summary>
        /// Presses above or below the chart's height are ignored. With Shift alone held, no dialog
        /// open and x above 0, the bands covering x become menu items. If none covers x, a
        /// zero-width adjustment band is appended and positioning starts; if one does, its dialog
        /// opens; if several do, the menu opens. Without Shift, a cyan zoom band is added unless
        /// one exists. The mouse is captured and confined to the chart.
        /// </summary>
        private void Chart_MouseLeftButtonDown(object sender, MouseEventArgs e) {

            ConsoleHelper.WriteLine("Mouse Left Button Down event");

            Brush stripLineBrushColor = null;

            LDChartView view = sender as LDChartView;
            if (view == null) {
                view = FindParent<LDChartView>(sender as SfDateTimeRangeNavigator);
            }
            double curXPos = view.TrackBallBehavior.valX;

            leftMouseDownPosX = e.GetPosition(view.chart).X;
            leftMouseDownPosY = e.GetPosition(view.chart).Y;

            if (leftMouseDownPosY < 0 || leftMouseDownPosY > view.chart.ActualHeight)
                return;

            realStart = curXPos;

            view.chart.CaptureMouse();
            if (Keyboard.Modifiers == ModifierKeys.Shift) {

                //edit a band
                if (EditBandInProgress == false && curXPos>0) {
                    // Ends as the last band covering x, or NOT_A_STRIPLINE if none does; the
                    // single-item case uses that index.
                    view.viewModel.selectedStripline = view.viewModel.NOT_A_STRIPLINE;

                    ContextMenu contextMenu = new ContextMenu();

                    for (int i = 0; i < view.viewModel.EditBandsList.Count; i++) {
                        double start = view.viewModel.EditBandsList[i].StripLine.Start;
                        double end = view.viewModel.EditBandsList[i].StripLine.Width + start;
                        if (curXPos >= start && curXPos <= end) {

                            // Menu text is the band's label followed by its start and end times;
                            // the item's Tag holds the band index for menuItem_Click.
                            string menuItemHeaderText = string.Format("{0} {1}-{2}",
                                    view.viewModel.EditBandsList[i].StripLine.Label,
                                    ChartExtensionUtils.FromOADate(view.viewModel.EditBandsList[i].StripLine.Start),
                                    ChartExtensionUtils.FromOADate(view.viewModel.EditBandsList[i].StripLine.Start + view.viewModel.EditBandsList[i].StripLine.Width)
                                );



                            view.viewModel.selectedStripline = i;

                            MenuItem item = new MenuItem();
                            item.Header = menuItemHeaderText;
                            item.Tag = i;
                            item.Click += new RoutedEventHandler(menuItem_Click);
                            contextMenu.Items.Add(item);
                        }
                    }

                    // Setting it as the view's context menu also makes a later right click on the
                    // view show the same list.
                    ContextMenuService.SetContextMenu(view, contextMenu);

                    if (view.viewModel.selectedStripline == view.viewModel.NOT_A_STRIPLINE) {
                        EditBandPositioning = true;
                        view.viewModel.editingExistingBand = false;
                        EditBand band = new EditBand();
                        band.ToolTip = new ToolTip();
                        // The tooltip starts disabled; the dialog's OK path decides whether it is
                        // shown.
                        band.DisableToolTip = true;
                        band.ToolTip.PlacementTarget = view.chart;
                        band.ToolTip.Placement = PlacementMode.RelativePoint;
                        FormattedText StripLineStartTextLabel = null;
                        // New bands use the adjustment color at opacity 0.3 with the label +0 and
                        // the units; the appended band is the list's last entry, which move and
                        // release treat as the band being dragged.
                        stripLineBrushColor = new SolidColorBrush(Color.FromArgb(255, 107, 143, 212));
                        StripLineStartTextLabel = new FormattedText(string.Format("+0 {0}", view.viewModel.YAxisUnits),
                                CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight,
                                new Typeface("Arial"),
                                10,
                                Brushes.DarkBlue,
                                DpiUtilities.PixelsPerDip
                            );
                        stripLineBrushColor.Opacity = 0.3;
                        band.StripLine.Background = stripLineBrushColor;
                        band.StripLine.Start = curXPos;
                        band.StripLine.Width = 0;
                        band.StripLine.IsPixelWidth = false;
                        StripLineStartTextLabel.TextAlignment = TextAlignment.Left;
                        band.StripLine.Label = StripLineStartTextLabel.Text;
                        band.StripLine.Margin = new Thickness(0, 0, -50, 0);
                        band.StripLine.LabelHorizontalAlignment = HorizontalAlignment.Center;
                        band.StripLine.LabelVerticalAlignment = VerticalAlignment.Top;
                        band.StripLine.ClipToBounds = false;
                        band.BandType = EditBandType.Adjustment;
                        view.viewModel.EditBandsList.Add(band);
                        view.AddBandToChart(view.viewModel.EditBandsList.Count - 1);
                        createStripLineInProgress = true;
                        // The pointer stays confined to the chart until release calls
                        // WinAPI.ReleaseMouse.
                        WinAPI.ConfineMouse(view.chart);
                    }
                    else {
                        // With several bands under the cursor, the menu opens and the press
                        // returns before focusing the chart; menuItem_Click then opens the chosen
                        // band.
                        if (contextMenu.Items.Count == 1) {
                            view.viewModel.editingExistingBand = true;
                            EditAnExistingBand(view, view.viewModel.selectedStripline);
                        }
                        else {
                            contextMenu.IsOpen = true;
                            return;
                        }

                    }
                }

            }
            else {
                try {
                    // A press while a zoom band still exists is ignored, so at most one zoom band
                    // exists.
                    if (zoomBand != null)
                        return;
                    stripLineBrushColor = new SolidColorBrush(Colors.Cyan);
                    stripLineBrushColor.Opacity = .4;
                    zoomBand = new ChartStripLine();
                    zoomBand.Background = stripLineBrushColor;
                    zoomBand.BorderBrush = new SolidColorBrush(Colors.Black);
                    zoomBand.BorderThickness = new Thickness(2.0);
                    zoomBand.Start = curXPos;
                    zoomBand.Width = 0;
                    zoomBand.IsPixelWidth = false;
                    view.chart.PrimaryAxis.StripLines.Add(zoomBand);
                    // Set here and cleared by the release that finishes a drag.
                    view.zoomInProgress = true;
                    WinAPI.ConfineMouse(view.chart);
                }
                catch (Exception exp) {
                    MessageBox.Show(string.Format("Exception Occurred: {0}", exp.Message));
                }
            }
            view.chart.Focus();
            Keyboard.Focus(view.chart);

        }

        /**
         * <summary>
         * Handles the right click menu of the chart
         * </summary>
         */
        private void menuItem_Click(object sender, RoutedEventArgs e) {
            // The band index comes from the item's Tag, set when the menu was built.
            AssociatedObject.viewModel.editingExistingBand = true;
            EditAnExistingBand(AssociatedObject, (int)(sender as FrameworkElement).Tag);
        }

        /// <summary>
        /// A release within 2 pixels of the press x counts as a click. On a click, a band being
        /// positioned is removed from both the list and the chart's strip lines, and a zoom band is
        /// discarded. After a drag, a new edit band gets its final extent, is applied and opens in
        /// the dialog, or a zoom band sets the displayed range and the navigator. Every path then
        /// clears the press position, calls DelayedDrawAnnotations(1000) and releases capture.
        /// </summary>
        private void Chart_MouseLeftButtonUp(object sender, MouseEventArgs e) {
            WinAPI.ReleaseMouse();
            ConsoleHelper.WriteLine("Mouse Left Button Up event");
            LDChartView view = sender as LDChartView;
            if (view == null) {
                view = FindParent<LDChartView>(sender as SfDateTimeRangeNavigator);
            }
            LDChartTrackBallBehavior behavior = view.TrackBallBehavior;
            double curXPos = e.GetPosition(view.chart).X;
            double curXVal = behavior.valX;
            if (Math.Abs(curXPos - leftMouseDownPosX) < 2.0) {
                if (EditBandPositioning) {
                    // Removes the last entries of both lists, which are the band appended on
                    // press; this relies on nothing else being added in between.
                    view.viewModel.EditBandsList.RemoveAt(view.viewModel.EditBandsList.Count - 1);
                    view.chart.PrimaryAxis.StripLines.RemoveAt(view.chart.PrimaryAxis.StripLines.Count - 1);
                    createStripLineInProgress = false;
                    EditBandPositioning = false;
                }
                else if (zoomBand != null) {
                    ConsoleHelper.WriteLine("zoomBand is not null but we are throwing it away");
                    view.chart.PrimaryAxis.StripLines.Remove(zoomBand);
                    zoomBand = null;
                }
            }
            else {
                realStart = 0;
                if (EditBandPositioning && zoomBand==null) {
                    if (curXVal > 0) {
                        if (EditBandInProgress == false && view.viewModel.EditBandsList.Count > 0) {
                            // A release left of the band's start moves the start to the release
                            // point; in both cases right stays the end set by the last mouse move.
                            double left = view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start;
                            double right = view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start + view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width;
                            if (curXVal <= view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start) {
                                left = curXVal;
                                view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start = left;
                            }

                            // Rounds the band's length, not its start, to the interval: the
                            // millisecond part of the length is taken modulo the interval in ms.
                            // With 1000 ms and a 30.6 s length, millis is 600 ≥ 500, so 400 ms are
                            // added; the length becomes 31 s and right is left plus that.
                            DateTime tmp = DateTime.FromOADate(right - left);
                            int millis = tmp.Millisecond % (view.viewModel.HvmRecord.IntervalTime.GetHvmAverageTime() * 1000);
                            int halfInterval = (view.viewModel.HvmRecord.IntervalTime.GetHvmAverageTime() * 1000) / 2;
                            if (millis < halfInterval)
                                tmp = tmp.AddMilliseconds(-millis);
                            else
                                tmp = tmp.AddMilliseconds(halfInterval * 2 - millis);
                            right = tmp.ToOADate() + left;
                            double width = GetWidthFromEndMinusStart(left, right);
                            ConsoleHelper.WriteLine("Width: {0}",width);
                            view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width = width;
                            createStripLineInProgress = false;
                            view.viewModel.selectedStripline = view.viewModel.EditBandsList.Count - 1;
                            view.viewModel.editingExistingBand = false;
                            view.viewModel.ApplyEditBand(view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1]);
                            // The band is applied before the dialog opens; OK withdraws and
                            // reapplies it with the dialog's values, and Cancel leaves it as
                            // dragged.
                            EditAnExistingBand(view, view.viewModel.EditBandsList.Count - 1);
                        }
                    }
                    else {
                        // When the trackball x is 0 or less, the width is set to 1, which in these
                        // day units is one day.
                        view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width = 1;
                        createStripLineInProgress = false;
                        view.viewModel.selectedStripline = view.viewModel.EditBandsList.Count - 1;
                        view.viewModel.editingExistingBand = false;
                        view.viewModel.ApplyEditBand(view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1]);
                        EditAnExistingBand(view, view.viewModel.EditBandsList.Count - 1);
                    }
                    EditBandPositioning = false;
                }
                else {
                    if (zoomBand != null) {
                        ConsoleHelper.WriteLine("zoomBand is not null and we are doing something with it.");
                        // The zoom span runs from the press to the release, swapped when dragging
                        // left, with the 2-second minimum width.
                        double right = curXVal;
                        double left = zoomBand.Start;
                        if (curXVal <= zoomBand.Start) {
                            right = zoomBand.Start + zoomBand.Width;
                            left = curXVal;
                            zoomBand.Start = left;
                        }
                        double width = GetWidthFromEndMinusStart(left, right);
                        zoomBand.Width = width;
                        view.chart.PrimaryAxis.StripLines.Remove(zoomBand);

                        DateTime StartDisplayRange = DateTime.FromOADate(zoomBand.Start);
                        DateTime EndDisplayRange = DateTime.FromOADate(zoomBand.Start + zoomBand.Width);
                        ConsoleHelper.WriteLine("Start Time: {0}", StartDisplayRange);
                        ConsoleHelper.WriteLine("End Time: {0}", EndDisplayRange);
                        AssociatedObject.LoadSeriesIntoChart(StartDisplayRange, EndDisplayRange);

                        double fullRangeStart = fullRangeStartTime.ToOADate();
                        double fullRangeEnd = fullRangeEndTime.ToOADate();
                        double fullRangeLength = fullRangeEnd - fullRangeStart;
                        // The navigator shows the same span as fractions of the full range: a
                        // 2-day zoom starting 1 day into a 10-day range gives ZoomFactor 0.2 and
                        // ZoomPosition 0.1. An empty or unset range resets it to the whole.
                        if (fullRangeLength > 0) {
                            view.RangeNavigator.ZoomFactor = (EndDisplayRange - StartDisplayRange).TotalDays / fullRangeLength;
                            view.RangeNavigator.ZoomPosition = (zoomBand.Start - fullRangeStart) / fullRangeLength;
                        }
                        else {
                            view.RangeNavigator.ZoomFactor = 1;
                            view.RangeNavigator.ZoomPosition = 0;
                        }

                    }
                    // Cleared after every drag release, so the next plain press can start a new
                    // zoom band.
                    zoomBand = null;
                    view.zoomInProgress = false;
                }

            }

            leftMouseDownPosX = 0;
            leftMouseDownPosY = 0;
            view.DelayedDrawAnnotations(1000);
            view.chart.ReleaseMouseCapture();
        }


        /**
         * Returns the width if start and end are OAT; has minimum width of 2 seconds.
         */
        private double GetWidthFromEndMinusStart(double start, double end) {
            double dist = 2.0;//if the band starts and stops in the same pixel, it will draw it's start time in that pixel.
            TimeSpan ts = TimeSpan.FromSeconds(dist);

            DateTime tstart = DateTime.FromOADate(start);
            DateTime tend = DateTime.FromOADate(end);

            // The distance is absolute, but the minimum check compares times in order. Any end
            // before start plus 2 s, including an end before start, yields exactly 2 s in days (2
            // / 86400 ≈ 0.0000231). Example: 10:00:00 to 10:00:01.5 gives 2 s, and 10:00:00 to
            // 10:00:10 gives 10 s.
            dist = Math.Abs(end-start);

            if (tend < tstart + ts) {
                dist = ts.TotalDays;
            }
            return dist;
        }
    }
}
