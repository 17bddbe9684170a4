using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    /// <summary>
    /// Reads a setting held as text: "true" (any case) gives true, anything else, including null,
    /// gives false. Back, a bool is written as "true" or "false".
    /// </summary>
    public class StringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return bool.TryParse(value as string, out bool result) && result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? "true" : "false";
        }
    }
}
