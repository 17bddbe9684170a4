namespace BrineNo.Utility
{
    using BrineNo.Resources.Messages;
    using System;
    using System.Globalization;
    using Xamarin.Forms;

    /// <summary>
    /// DateTime to string (Today/Yesterday or actual date) converter
    /// </summary>
    public class DateToStringTodayConverter : IValueConverter
    {
        /// <summary>
        /// Converts a <see cref="DateTime"/> to a string representation
        /// </summary>
        /// <returns>The converted string.</returns>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter to use.</param>
        /// <param name="culture">The culture.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The format is used only for dates that are neither today nor yesterday.
            var format = (string)parameter ?? culture.DateTimeFormat.FullDateTimePattern;
            if (value == null)
            {
                return string.Empty;
            }

            // The value must be a DateTime; any other type throws here.
            var dateTime = (DateTime)value;
            // Only calendar dates against the device clock are compared, so the time of day is
            // ignored. A shown "today" does not change at midnight until the binding converts
            // again.
            var today = DateTime.Now;
            var yesterday = DateTime.Now.AddDays(-1);
            if (dateTime.Date.Equals(today.Date))   //show "today"
            {
                return Messages.DateConverterToday;
            }
            else
            {
                if (dateTime.Date.Equals(yesterday.Date))   //show "yesterday"
                {
                    return Messages.DateConverterYesterday;
                }
                else    //otherwise show actual date
                {
                    // This uses the current culture, not the binding's culture.
                    return dateTime.ToString(format);
                }
            }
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
            if (value == null)
            {
                return null;
            }

            var dateTimeString = (string)value;
            // The localised labels map back to midnight of that day, so the time of day is lost on
            // a round trip. Other text must match the format exactly.
            return dateTimeString.Equals(Messages.DateConverterToday)
               ? DateTime.Now.Date
               : dateTimeString.Equals(Messages.DateConverterYesterday)
                   ? DateTime.Now.AddDays(-1).Date
                   : DateTime.ParseExact(dateTimeString, format, culture);
        }
    }
}
