/*
 * Converts between an enum-valued binding and a bool, so that each RadioButton in a group can bind
 * to the same enum property while its ConverterParameter names the enum member that button
 * represents.
 */
using System;
using System.Windows.Data;

namespace milador.evvodor.converter
{
    /// <summary>
    /// EnumToBooleanConverter - useful for RadioButtons
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            string checkValue = value.ToString();
            string targetValue = parameter.ToString();
            // Names are compared, not numeric values, and case is ignored: a value whose ToString
            // is "Fast" with parameter "fast" yields true.
            return checkValue.Equals(targetValue, StringComparison.InvariantCultureIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return null;

            bool useValue = (bool)value;
            string targetValue = parameter.ToString();
            // Only true is parsed back into a member of targetType, and Enum.Parse throws if the
            // parameter names no member; false yields null.
            if (useValue)
                return Enum.Parse(targetType, targetValue);

            return null;
        }
    }
}
