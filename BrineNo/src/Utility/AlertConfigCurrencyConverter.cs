/*
 * Converts between a whole number of hundredths and a two-decimal display string: 1234 shows as
 * "12.34", and "12.34" converts back to "1234"; text that does not parse converts back to "0".
 */
using System;
using System.Globalization;

using Xamarin.Forms;

namespace BrineNo.Utility
{
	public class AlertConfigCurrencyConverter : IValueConverter
	{
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var decimalCurrency = decimal.Parse(value.ToString()) / 100;
            return decimalCurrency.ToString("N2");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Math.Round on a decimal rounds halves to even, so "12.345" becomes 1234.5 and then
            // 1234, while "12.355" becomes 1236.
            if (decimal.TryParse(value.ToString(), out decimal decimalStringValue))
            {
                // Account for rounding errors
                return System.Convert.ToInt32(Math.Round((decimalStringValue * 100))).ToString();
            }

            return "0";
        }
    }
}
