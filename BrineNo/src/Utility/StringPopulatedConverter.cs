using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    /// <summary>
    /// true when the value is a string with at least one character; null or "" gives false.
    /// </summary>
    public class StringPopulatedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(value as string);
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
