/*
 * Converts an MVCode whose CommProtMvCode is 0 into a localized unused text and passes every other
 * value through; null gives null. Use from markup returns one shared instance. The text object is
 * created on first need and kept in a static field for all later calls. Converting back always
 * yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;

namespace milador.evvodor.converter
{
    public class MVCodeInvalidToUnusedConverter : MarkupExtension, IValueConverter
    {
        static MVCodeInvalidToUnusedConverter Instance;
        static CultureAwareString UnusedText;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            if (value is MVCode)
            {
                if (((MVCode)value).CommProtMvCode == 0)
                {
                    if (UnusedText == null)
                    {
                        UnusedText = new CultureAwareString("mvclass.INVALID.means.unused");
                    }

                    return UnusedText;
                }
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Instance == null)
            {
                Instance = new MVCodeInvalidToUnusedConverter();
            }
            return Instance;
        }
    }
}
