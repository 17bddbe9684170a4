/*
 * Converts an array of values into one object for a target type and culture.
 */
using System;
using System.Globalization;

namespace BrineNo.Interfaces
{
    public interface IMultiValueConverter
    {
        object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);
    }
}
