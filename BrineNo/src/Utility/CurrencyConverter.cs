namespace BrineNo.Utility
{
    using BrineNo.Resources;
    using System;
    using System.Globalization;
    using Xamarin.Forms;

    /// <summary>
    /// Represents a converter to use to convert <see cref="string"/> to <see cref="decimal"/> and <see cref="decimal"/> to <see cref="string"/>.
    /// </summary>
    public class CurrencyConverter : IValueConverter
    {
        private readonly NumberFormatInfo format;

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrencyConverter"/> class.
        /// </summary>
        public CurrencyConverter()
        {
            // CurrentInfo is read-only, so a copy is changed. Separators and patterns still follow
            // the culture at the moment the converter is created.
            this.format = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
            // The currency code is shown where the culture's symbol would normally appear.
            this.format.CurrencySymbol = GlobalResources.Instance.CurrencyCode;
            this.format.CurrencyDecimalDigits = 2;
        }

            #region IValueConverter implementation

            /// <summary>
            /// Converts the <see cref="decimal"/> value to a monetary <see cref="string"/>.
            /// </summary>
            /// <returns>The <see cref="string"/> that has been converted from <see cref="decimal"/>.</returns>
            /// <param name="value">The value to convert.</param>
            /// <param name="targetType">The target type.</param>
            /// <param name="parameter">The parameter to use.</param>
            /// <param name="culture">The culture.</param>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null amount is shown as zero.
            value = value ?? 0M;
            // The parameter gives the divisor. Without a parseable one, amounts are taken as minor
            // units, so 1999 shows as 19.99 with the code.
            var multiplyingFactor = decimal.TryParse(parameter?.ToString(), out decimal result) ? result : 100M;
            if (value != null)
            {
                if (decimal.TryParse(value.ToString(), out decimal amount))
                {
                    return (amount / multiplyingFactor).ToString("C", this.format);
                }
                // A value that does not parse as a number is passed through unchanged.
                return value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts the monetary <see cref="string"/> to a <see cref="decimal"/> value.
        /// </summary>
        /// <returns>The <see cref="decimal"/> that has been converted from <see cref="string"/>.</returns>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter to use.</param>
        /// <param name="culture">The culture.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            value = value ?? 0M;
            var multiplyingFactor = decimal.TryParse(parameter?.ToString(), out decimal result) ? result : 100M;
            // This reverses Convert: "19.99" with or without the code parses with the same format
            // and becomes 1999. Unparseable text gives 0.
            return decimal.TryParse(value.ToString(), NumberStyles.Currency, this.format, out decimal amount) ? amount * multiplyingFactor : 0M;
        }

        #endregion
    }
}
