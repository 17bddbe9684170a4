using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    /// <summary>
    /// true gives false and false gives true, in both directions. A non-bool value counts as false.
    /// </summary>
    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
