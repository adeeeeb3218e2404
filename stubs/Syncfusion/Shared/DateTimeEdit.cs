// Stand-in for Syncfusion.Windows.Shared (Syncfusion DateTimeEdit): a text box that edits a date
// and time shown with a pattern and kept between MinDateTime and MaxDateTime.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syncfusion.Windows.Shared
{
    public enum DateTimePattern
    {
        ShortDate,
        LongDate,
        FullDateTime,
        ShortTime,
        LongTime,
        CustomPattern
    }

    public class DateTimeEdit : TextBox
    {
        public static readonly DependencyProperty DateTimeProperty =
            DependencyProperty.Register("DateTime", typeof(DateTime?), typeof(DateTimeEdit),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDateTimeChanged, CoerceDateTime));

        public static readonly DependencyProperty MinDateTimeProperty =
            DependencyProperty.Register("MinDateTime", typeof(DateTime), typeof(DateTimeEdit), new PropertyMetadata(System.DateTime.MinValue, OnLimitChanged));

        public static readonly DependencyProperty MaxDateTimeProperty =
            DependencyProperty.Register("MaxDateTime", typeof(DateTime), typeof(DateTimeEdit), new PropertyMetadata(System.DateTime.MaxValue, OnLimitChanged));

        public static readonly DependencyProperty PatternProperty =
            DependencyProperty.Register("Pattern", typeof(DateTimePattern), typeof(DateTimeEdit), new PropertyMetadata(DateTimePattern.ShortDate, OnFormatChanged));

        public static readonly DependencyProperty CustomPatternProperty =
            DependencyProperty.Register("CustomPattern", typeof(string), typeof(DateTimeEdit), new PropertyMetadata(string.Empty, OnFormatChanged));

        public DateTime? DateTime
        {
            get { return (DateTime?)GetValue(DateTimeProperty); }
            set { SetValue(DateTimeProperty, value); }
        }

        public DateTime MinDateTime
        {
            get { return (DateTime)GetValue(MinDateTimeProperty); }
            set { SetValue(MinDateTimeProperty, value); }
        }

        public DateTime MaxDateTime
        {
            get { return (DateTime)GetValue(MaxDateTimeProperty); }
            set { SetValue(MaxDateTimeProperty, value); }
        }

        public DateTimePattern Pattern
        {
            get { return (DateTimePattern)GetValue(PatternProperty); }
            set { SetValue(PatternProperty, value); }
        }

        public string CustomPattern
        {
            get { return (string)GetValue(CustomPatternProperty); }
            set { SetValue(CustomPatternProperty, value); }
        }

        /// <summary>
        /// Raised after DateTime changed, with its old and new value.
        /// </summary>
        public event PropertyChangedCallback DateTimeChanged;

        private string FormatString
        {
            get
            {
                switch (Pattern)
                {
                    case DateTimePattern.LongDate: return "D";
                    case DateTimePattern.FullDateTime: return "F";
                    case DateTimePattern.ShortTime: return "t";
                    case DateTimePattern.LongTime: return "T";
                    case DateTimePattern.CustomPattern: return string.IsNullOrEmpty(CustomPattern) ? "G" : CustomPattern;
                    default: return "d";
                }
            }
        }

        /// <summary>
        /// The text is read back only on Enter or on focus loss; this stub has no drop-down
        /// calendar and no field-by-field editing with arrow keys, both of which Syncfusion's
        /// DateTimeEdit offers.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            CommitText();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
                CommitText();
        }

        /// <summary>
        /// Takes the typed text as the new value when it parses with the pattern; otherwise the
        /// text goes back to the current value.
        /// </summary>
        private void CommitText()
        {
            if (System.DateTime.TryParseExact(Text, FormatString, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime parsed)
                || System.DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
                DateTime = parsed;
            UpdateText();
        }

        private void UpdateText()
        {
            Text = DateTime.HasValue ? DateTime.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
        }

        private static object CoerceDateTime(DependencyObject d, object value)
        {
            var edit = (DateTimeEdit)d;
            if (!(value is DateTime date))
                return value;
            if (date < edit.MinDateTime)
                return edit.MinDateTime;
            if (date > edit.MaxDateTime)
                return edit.MaxDateTime;
            return date;
        }

        private static void OnDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var edit = (DateTimeEdit)d;
            edit.UpdateText();
            edit.DateTimeChanged?.Invoke(d, e);
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(DateTimeProperty);
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DateTimeEdit)d).UpdateText();
        }
    }
}
