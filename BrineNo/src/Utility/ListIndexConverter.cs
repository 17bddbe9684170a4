namespace BrineNo.Utility
{
    using BrineNo.Models.Payments;
    using BrineNo.Resources.Messages;
    using BrineNo.Views.Base;
    using System;
    using System.Globalization;
    using System.Linq;
    using Xamarin.Forms;

    /// <summary>
    /// ListView index converter.
    /// </summary>
    public class ListIndexConverter : IValueConverter
    {
        /// <summary>
        /// Converts the given <c>value</c> to an index.
        /// </summary>
        /// <returns>The index.</returns>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter to use. Not required for this converter.</param>
        /// <param name="culture">The culture.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value shows no number.
            if (value == null)
            {
                return null;
            }

            // Dereference the indices as we nest.  
            // We want 1,2,3,4 - and not 1.1,1.2,1.1.1,1.1.2 etc
            try
            {
                // The parameter must be the BindableStackLayout whose ItemsSource holds
                // SiteSubBasketGroup items. Anything else ends in the catch and shows nothing.
                var dataSource = ((BindableStackLayout)parameter).ItemsSource.Cast<SiteSubBasketGroup>().ToList();

                var index = 0;

                // We use a different number for each site
                var basketGroup = value as SubBasketGroup;
                // Numbers run on across sites. With sites of 3 and 2 groups, the second group of
                // the second site gets 3 + 2 = 5.
                foreach (var site in dataSource)
                {
                    if (site.BasketGroups.Contains(value))
                    {
                        // So we find how many have come in this group and add that to the currently iterated group
                        index += site.BasketGroups.IndexOf(basketGroup) + 1;
                        break;
                    }

                    // Otherwise we add the sitegroups count - so we clump together in the index
                    index += site.BasketGroups.Count;
                }

                // The total counts the groups across all sites, giving "(5", the join text, then
                // "5)".
                return
                    index > -1
                    ? "(" + index.ToString() + Messages.ListIndexConverterJoinText + dataSource.Select(s => s.BasketGroups).SelectMany(s => s).Count().ToString() + ")"
                    : string.Empty;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Not required for this converter.
        /// </summary>
        /// <returns>The back.</returns>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter to use. Not required for this converter.</param>
        /// <param name="culture">The culture.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
