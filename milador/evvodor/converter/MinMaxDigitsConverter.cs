/*
 * One-way converter that turns a MeasureCapability or an AnalogOutput into either a formatted
 * limit string or a Visibility, depending on which string the ConverterParameter holds. Each
 * object type has its own set of parameter names: a MeasureCapability formats its limits with its
 * own default format, while an AnalogOutput formats its MV range with its MV-code format and its
 * physical range with at most two decimals. The Show parameters collapse the limit display only
 * when both ends of the range are zero. Any other value type or unknown parameter gives null.
 */
using milador.evvodor.connection.model;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace milador.evvodor.converter
{
    public class MinMaxDigitsConverter : IValueConverter
    {
        public object Convert(object value,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
        {
            // The is check means the as cast below cannot yield null, so the null test there
            // effectively guards only param.
            if (value is MeasureCapability)
            {
                MeasureCapability measCap = value as MeasureCapability;
                string param = parameter as string;

                if (measCap != null && param != null)
                {

                    string formatString = measCap.GetDefaultStringFormat();

                    // Limit cases return the formatted string directly, only the Show case breaks
                    // out to reach the Visible return, and an unrecognised parameter returns null.
                    switch (param)
                    {
                        case "MinValue":
                            return String.Format( formatString, measCap.MinValue);

                        case "MaxValue":
                            return String.Format( formatString, measCap.MaxValue);

                        case "ShowMinMaxValue":
                            //for F6.34 e.g. we have only one element in sensor selection, explaining it better than missing the suffix (°C)
                            if (measCap.MinValue == 0 && measCap.MaxValue == 0)
                            {
                                // Example: MinValue 0 and MaxValue 0 collapse the element, while
                                // MinValue 0 and MaxValue 100 break out to Visible.
                                return Visibility.Collapsed;
                            }
                            break;

                        default:
                            return null;
                    }
                    return Visibility.Visible;
                }
            }

            /////////////////////////////////////////////////////////////////////
            // Check for AnalogOutput Object
            /////////////////////////////////////////////////////////////////////
            if (value is AnalogOutput)
            {
                AnalogOutput measCap = value as AnalogOutput;
                string param = parameter as string;

                if (measCap != null && param != null)
                {

                    string formatString = measCap.GetDefaultStringFormatForMVCode();

                    switch (param)
                    {
                        case "MVMinValue":
                            return String.Format( formatString, measCap.CommProtAnalogOutput.MVRange.Min);
                        case "MVMaxValue":
                            return String.Format( formatString, measCap.CommProtAnalogOutput.MVRange.Max);
                        case "ShowMVMinMaxValue":
                            //for F6.34 e.g. we have only one element in sensor selection, explaining it better than missing the suffix (°C)
                            if (measCap.CommProtAnalogOutput.MVRange.Min == 0
                                && measCap.CommProtAnalogOutput.MVRange.Max == 0)
                            {
                                return Visibility.Collapsed;
                            }
                            break;

                        case "PhysMinValue":
                            // Physical limits ignore the MV-code format and use a fixed pattern
                            // with up to two decimals: 12.5 becomes "12.5", 4.0 becomes "4" and
                            // 3.14159 becomes "3.14".
                            return String.Format("{0:0.##}", measCap.CommProtAnalogOutput.PhysRange.Min);
                        case "PhysMaxValue":
                            return String.Format("{0:0.##}", measCap.CommProtAnalogOutput.PhysRange.Max);
                        case "ShowPhysMinMaxValue":
                            // The physical range is tested separately from the MV range, so one
                            // display can be hidden while the other stays visible.
                            if (measCap.CommProtAnalogOutput.PhysRange.Min == 0
                                && measCap.CommProtAnalogOutput.PhysRange.Max == 0)
                            {
                                return Visibility.Collapsed;
                            }
                            break;

                        default:
                            return null;
                    }
                    return Visibility.Visible;
                }
            }

            // Reached for null, for any other value type, or when the parameter is not a string.
            return null;
        }

        public object ConvertBack(object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Produces no value for the source.
            return null;
        }
    }
}
