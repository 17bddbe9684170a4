using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    /// <summary>
    /// true when the value is not null, e.g. to show a view only while something is set.
    /// </summary>
    public class NullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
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
