/*
 * Turns a boxed int into true when it is above zero, so 3 gives true and 0 gives false; binding
 * back throws.
 */
using System;
using Xamarin.Forms;
using BrineNo.Resources.Messages;
using System.Globalization;

namespace BrineNo.Utility
{
    public class EntryPopulatedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (int)value > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
