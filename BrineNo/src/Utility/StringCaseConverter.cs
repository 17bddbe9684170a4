using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    /// <summary>
    /// Parameter "U" gives upper case and "L" lower case; any other parameter leaves the text as
    /// it is. Null gives an empty string.
    /// </summary>
    public class StringCaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value?.ToString() ?? string.Empty;
            switch (parameter as string)
            {
                case "U":
                    return text.ToUpper();
                case "L":
                    return text.ToLower();
                default:
                    return text;
            }
        }

        /// <summary>
        /// One-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
