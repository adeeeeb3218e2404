/*
 * Places user notes and overload markers on a Syncfusion chart for an HvmRecord. AddNoteToChart
 * turns a clicked location string into a new MeterAnnotation after a dialog, and
 * InsertNoteIntoPlot renders one note: an icon image for Text and Brand notes, a red vertical line
 * for VLine notes. DrawAnnotation hides what the chart already shows, then inserts every note of
 * the record and an orange line per overload. DelayedDrawAnnotation runs that redraw once on the
 * UI thread after a delay, using a static timer field.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Syncfusion.UI.Xaml.Charts;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.GalviLia.Utilities
{
    public class LDAnnotation
    {
        /// <summary>
        /// This is a WPF pack URI prefix for resources compiled into the G4 assembly; the icon
        /// paths are appended to it.
        /// </summary>
        public static readonly string G4_RESOURCE_ROOT = "pack://application:,,,/G4;component/";
        /// <summary>
        /// The static reference keeps the one-shot timer from being collected before it fires. Each
        /// new delayed call replaces the reference.
        /// </summary>
        static Timer delayedMethodTimer = null;

        /// <summary>
        /// Only the text before the first comma is used, parsed as an OA date with the invariant
        /// culture. null is returned when the location is empty, does not parse, or the dialog is
        /// not confirmed with true.
        /// </summary>
        public static MeterAnnotation AddNoteToChart(SfChart chart, string location)
        {
            MeterAnnotation note = null;

            if (!string.IsNullOrEmpty(location))
            {
                string[] locations = location.Split(',');
                double oaDate = 0;
                if (double.TryParse(locations[0], NumberStyles.Float, CultureInfo.InvariantCulture, out oaDate))
                {
                    DateTime dt = DateTime.FromOADate(oaDate);

                    PlotAnnotationDlg dlg = new PlotAnnotationDlg();
                    if (true == dlg.ShowDialog())
                    {
                        note = new MeterAnnotation(dt, AnnotationTypes.Text);
                        note.Append(dlg.NoteText);
                    }
                }
            }

            return note;
        }

        /// <summary>
        /// Existing annotations are collapsed rather than removed before new ones are added for the
        /// notes and overloads. A null record leaves the chart untouched.
        /// </summary>
        public static void DrawAnnotation(HvmRecord hvmRecord, SfChart chart, string description = "unknown")
        {
            if (hvmRecord != null)
            {
                for (int i = 0; i < chart.Annotations.Count; i++)
                {
                    chart.Annotations[i].Visibility = Visibility.Collapsed;
                }

                foreach (var note in hvmRecord.MeterNotesList)
                {
                    InsertNoteIntoPlot(hvmRecord, chart, note);
                }

                DrawOverloadVerticalLines(hvmRecord, chart);
            }
        }

        private static void DrawOverloadVerticalLines(HvmRecord hvmRecord, SfChart chart)
        {
            foreach (var overload in hvmRecord.Overloads)
            {
                VerticalLineAnnotation vl = new VerticalLineAnnotation();
                vl.X1 = overload.ToOADate();
                vl.ToolTipContent = "Overload";
                vl.ToolTipPlacement = ToolTipLabelPlacement.Top;
                vl.ShowToolTip = true;
                vl.Stroke = new System.Windows.Media.SolidColorBrush
                    (System.Windows.Media.Colors.Orange);
                vl.StrokeThickness = 2;

                chart.Annotations.Add(vl);
            }
        }

        /// <summary>
        /// This changes note.timeStamp when the note lies past 95% of the record's span, so the
        /// caller's note keeps the clamped time.
        /// </summary>
        public static void InsertNoteIntoPlot(HvmRecord hvmRecord, SfChart chart, MeterAnnotation note)
        {
            string iconPath = string.Empty;

            //Image
            if (note.type == AnnotationTypes.Text ||
                note.type == AnnotationTypes.Brand)
            {
                ImageAnnotation noteAnnotation = new ImageAnnotation();
                try
                {
                    if (chart.AreaBackground == null)
                    {
                        iconPath = $"{G4_RESOURCE_ROOT}Images/Pencil.png";
                    }
                    else
                    {
                        iconPath = $"{G4_RESOURCE_ROOT}Images/Pencil-White.png";
                    }
                    // A failed image load only shows a message on the UI dispatcher. The note is
                    // still positioned and added without an icon.
                    noteAnnotation.ImageSource = new BitmapImage(new Uri(iconPath, UriKind.Absolute));
                }
                catch (Exception err)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show($"Exception while loading image\n\nPath: {iconPath}\n\nException: {err.Message}");
                    });
                }

                try
                {
                    double height = chart.ActualHeight;
                    double width = chart.ActualWidth;

                    TimeSpan dataLength = hvmRecord.TimeStamp[hvmRecord.TimeStamp.Count - 1] - hvmRecord.TimeStamp[0];

                    // The icon is kept inside 95% of the record's time span so it stays clear of
                    // the right edge. Past 70% its tooltip opens to the left instead.
                    DateTime edgeBoundaryRight = hvmRecord.TimeStamp[0] + TimeSpan.FromTicks((long)(dataLength.Ticks * .95));
                    DateTime edgeBoundaryLeft = hvmRecord.TimeStamp[0] + TimeSpan.FromTicks((long)(dataLength.Ticks * .70));

                    if (DateTime.Compare(note.timeStamp, edgeBoundaryRight) > 0)
                    {
                        note.timeStamp = edgeBoundaryRight;
                    }
                    if (DateTime.Compare(note.timeStamp, edgeBoundaryLeft) > 0)
                    {
                        noteAnnotation.ToolTipPlacement = ToolTipLabelPlacement.Left;
                    }
                    noteAnnotation.X1 = note.timeStamp.ToOADate();
                    // The icon's right edge is 30 pixels right of X1, converted back to an axis
                    // value. This gives a fixed on-screen width whatever the zoom.
                    double coord = chart.ValueToPoint(chart.PrimaryAxis, (double)noteAnnotation.X1);
                    
                    System.Windows.Point pt = new Point() { X = coord + 30, Y = 0 };
                    double r =chart.PointToValue(chart.PrimaryAxis, pt);
                    noteAnnotation.X2 = r;

                    var range = chart.SecondaryAxis.VisibleRange;
                    double end = range.End;
                    double delta = range.Delta;

                    if (chart.AreaBackground == null)
                    {
                        noteAnnotation.Y1 = end * .9;
                        // Without a background, the icon sits at 90% of the visible Y maximum and
                        // is 28 pixels tall, converted via delta / height. Example: end 100, delta
                        // 100, height 400 give Y1 90 and Y2 83.
                        noteAnnotation.Y2 = end * .9 - (28d * (delta / height));
                    }
                    else
                    {
                        double tmpHeight = chart.RenderSize.Height;
                        noteAnnotation.Y1 = 1600;
                        // With a background, Y uses fixed values. Example: render height 400 gives
                        // Y2 = 530.21 × ln 400 − 2375.8 ≈ 800.9.
                        noteAnnotation.Y2 = 530.21 * Math.Log(tmpHeight) - 2375.8;
                    }
                }
                catch (Exception)
                {
                }

                noteAnnotation.ToolTipContent = note.noteText;
                noteAnnotation.ToolTipShowDuration = 8000;
                noteAnnotation.ShowToolTip = true;

                chart.Annotations.Add(noteAnnotation);
            }
            else if (note.type == AnnotationTypes.VLine)
            {
                VerticalLineAnnotation annotation = new VerticalLineAnnotation();
                annotation.X1 = note.timeStamp.ToOADate();
                annotation.ToolTipContent = note.noteText;
                annotation.ToolTipPlacement = ToolTipLabelPlacement.Right;
                annotation.ShowToolTip = true;
                annotation.Stroke = new System.Windows.Media.SolidColorBrush
                    (System.Windows.Media.Colors.Red);
                annotation.StrokeThickness = 2;

                chart.Annotations.Add(annotation);
            }
        }

        private static void imgAnnotation_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            MessageBox.Show("Tooltip Text");
        }

        /// <summary>
        /// The System.Threading.Timer fires once on a pool thread after the given delay, with
        /// period Infinite. The redraw is marshalled to the UI dispatcher because chart objects
        /// belong to that thread.
        /// </summary>
        public static void DelayedDrawAnnotation(HvmRecord hvmRecord, SfChart chart, int milliseconds)
        {
            delayedMethodTimer = new Timer((obj) => {
                Application.Current.Dispatcher.Invoke(() => {
                    DrawAnnotation(hvmRecord, chart);
                });
            }, null, milliseconds, Timeout.Infinite);
        }

        public static bool DeleteNoteFromChart(SfChart chart, string noteText)
        {
            return true;
        }
    }
}
