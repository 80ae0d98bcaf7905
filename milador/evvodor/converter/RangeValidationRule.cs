/*
 * Validates that bound input parses as an int within the inclusive bounds held by a Range, which
 * is a DependencyObject so its Min and Max can be set as properties in XAML inside the rule
 * declaration.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace milador.evvodor.converter
{
    public class RangeValidationRule : ValidationRule
    {
        public Range MinMaxRange { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A null value passes unchecked.
            if (value != null)
            {
                int number = 0;
                if (!int.TryParse(value.ToString(), out number))
                {
                    return new ValidationResult(false, "NaN");
                }
                // Both bounds are inclusive: with Min 1 and Max 10, both 1 and 10 pass, while 0
                // and 11 fail. MinMaxRange has to be set before validation runs.
                if (number > this.MinMaxRange.Max ||
                    number < this.MinMaxRange.Min)
                {
                    // The message names both bounds, for example "out of range (1 - 10)".
                    return new ValidationResult(false,
                        string.Format("out of range ({0} - {1})",
                        this.MinMaxRange.Min,
                        this.MinMaxRange.Max)
                        );
                }
            }

            return ValidationResult.ValidResult;
        }
    }


    public class Range : System.Windows.DependencyObject
    {
        /// <summary>
        /// Registered without a default value, so Min and Max start at 0 until set.
        /// </summary>
        public static readonly System.Windows.DependencyProperty MinProperty =
            System.Windows.DependencyProperty.Register("Min",
            typeof(int),
            typeof(Range),
            new System.Windows.FrameworkPropertyMetadata());

        public int Min
        {
            get { return (int)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        public static readonly System.Windows.DependencyProperty MaxProperty =
            System.Windows.DependencyProperty.Register("Max",
            typeof(int),
            typeof(Range),
            new System.Windows.FrameworkPropertyMetadata());

        public int Max
        {
            get { return (int)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
    }

}
