namespace BrineNo.Utility
{
    using System;
    using System.Globalization;
    using Xamarin.Forms;

    /// <summary>
    /// DateTime to string converter.
    /// </summary>
    public class DateTimeToStringConverter : IValueConverter
    {        
        /// <summary>
        /// Converts a <see cref="DateTime"/> to a string representation with format specified by <c>parameter</c>.
        /// </summary>
        /// <returns>The converted string.</returns>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter to use.</param>
        /// <param name="culture">The culture.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is a .NET format string, and a non-string parameter throws on this
            // cast. Without one, the culture's full date and time pattern is used.
            var format = (string)parameter ?? culture.DateTimeFormat.FullDateTimePattern;
            // A value that is not a DateTime is parsed from its text with the current culture
            // before formatting.
            return value != null ? (value is DateTime ? ((DateTime)value).ToString(format, culture) : DateTime.Parse(value.ToString()).ToString(format, culture)) : string.Empty;
        }

        /// <summary>
        /// Converts a <see cref="String"/> to its <see cref="DateTime"/> representation using the format in the <c>parameter</c>.
        /// </summary>
        /// <returns>The <see cref="DateTime"/>.</returns>
        /// <param name="value">The <see cref="String"/> to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter to use.</param>
        /// <param name="culture">The culture.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var format = (string)parameter ?? culture.DateTimeFormat.FullDateTimePattern;
            // The text must match the format exactly or ParseExact throws. Null maps back to a
            // null DateTime?.
            return value != null ? DateTime.ParseExact((string)value, format, culture) : (DateTime?)null;
        }
    }
}
