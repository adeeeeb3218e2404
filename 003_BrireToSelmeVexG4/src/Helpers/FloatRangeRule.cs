/*
 * WPF validation rule that parses the input text as a float and accepts it only within the
 * inclusive Min to Max range.
 */
using System;
using System.Windows.Controls;
using System.Globalization;

namespace BrireTo.SelmeVex.G4.Helpers
{
    public class FloatRangeRule : ValidationRule
    {
        private float _min;
        private float _max;

        public FloatRangeRule()
        {
        }

        public float Min
        {
            get { return _min; }
            set { _min = value; }
        }
        public float Max
        {
            get { return _max; }
            set { _max = value; }

        }
        /// <summary>
        /// Empty text counts as 0 and passes only if 0 is in range. Null or non-string input throws
        /// inside the try and is reported as invalid. With Min 0 and Max 10, "10" passes and "10.5"
        /// fails.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            float ratio = 0;

            try
            {
                if (((string)value).Length > 0)
                    ratio = float.Parse((String)value);
            }
            catch (Exception e)
            {
                return new ValidationResult(false, "Illegal characters or " + e.Message);
            }

            if (ratio < Min || ratio > Max)
            {
                return new ValidationResult(false, String.Format("Invalid! Range is {0:F2} - {1:F2}", Min, Max));
            }
            else
            {
                return new ValidationResult(true, null);
            }
        }
    }
}
