using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrineNo.Models.Payments;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    /// <summary>
    /// true when the basket items can go to checkout: there is at least one item and no item
    /// carries an Error. Anything other than a list of items gives false.
    /// </summary>
    public class ValidBasketConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is IEnumerable<TransactionItem> items
                && items.Any()
                && items.All(item => string.IsNullOrEmpty(item.Error));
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
