/*
 * Maps a bound value to true only when it is a List<object> holding at least one item; converting
 * back is not supported.
 */
namespace BrineNo.Utility
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Xamarin.Forms;

    internal class ListPopulatedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, arrays and typed lists such as List<string> fail the type pattern, so they
            // yield false.
            return value is List<object> list && list.Count > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
