namespace BrineNo.Utility
{
    using System;
    using System.Globalization;
    using Xamarin.Forms;

    /// <summary>
    /// Represents an Int populated converter to check whether
    /// an <see cref="int"/> has been populated or not.
    /// </summary>
    public class IntPopulatedConverter : IValueConverter
    {
        /// <summary>
        /// Converts the int value to a <see cref="bool"/> value
        /// to check whether the value has been populated or not.
        /// </summary>
        /// <returns>The is populated.</returns>
        /// <param name="value">Value.</param>
        /// <param name="targetType">Target type.</param>
        /// <param name="parameter">Parameter.</param>
        /// <param name="culture">Culture.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed int counts. Null, a long or a numeric string gives false. Otherwise 5
            // gives true and 0 gives false.
            return value is int ? (int?)value != 0 : false;
        }

        /// <summary>
        /// Converts a <see cref="bool"/> value back to an <see cref="int"/>.
        /// </summary>
        /// <returns>The <see cref="int"/>.</returns>
        /// <param name="value">Value.</param>
        /// <param name="targetType">Target type.</param>
        /// <param name="parameter">Parameter.</param>
        /// <param name="culture">Culture.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way; a two-way binding throws here.
            throw new NotSupportedException();
        }
    }
}
