/*
 * Builds each row of the trip's payment schedule as a ViewCell with a horizontal layout: a
 * payment-date label at the start and an amount label pushed to the end, both bound to the row's
 * item. Styles and converters come by key from FindResource, which checks the page's resources
 * before the application's.
 */
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.Resources;
using BrineNo.Utility;
using BrineNo.Views.Base;

namespace BrineNo.Views.Payments
{
    public partial class TripDetailsPage : BaseContentPage
    {
        /// <summary>
        /// Loader of the payment schedule row template, called by InitializeComponent's
        /// DataTemplate for each row.
        /// </summary>
        class PaymentScheduleDataTemplate
        {
            internal object[] parentValues;
            internal TripDetailsPage root;

            /// <summary>
            /// Needs root set first; each call builds a new DataTemplate and runs its factory, so
            /// every row gets its own cell and labels.
            /// </summary>
            internal object LoadDataTemplate() => root.CreatePaymentItemTemplate().CreateContent();
        }

        private DataTemplate CreatePaymentItemTemplate ()
        {
            return new DataTemplate (() =>
            {
                var layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 10
                };

                var dateLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Style = FindResource<Style> ("BaseLabelStyle")
                };
                AutomationProperties.SetIsInAccessibleTree (dateLabel, true);
                // The converter receives the format string as its parameter, so the date text
                // follows that day/month/year pattern.
                dateLabel.SetBinding (Label.TextProperty, new Binding ("PaymentDate",
                    converter: FindResource<IValueConverter> ("DateTimeToStringConverter"),
                    converterParameter: "dd/MM/yyyy"));
                layout.Children.Add (dateLabel);

                // EndAndExpand lets this label take the leftover width and sit at the right edge.
                var amountLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Style = FindResource<Style> ("BaseLabelStyle")
                };
                AutomationProperties.SetIsInAccessibleTree (amountLabel, true);
                amountLabel.SetBinding (Label.TextProperty, new Binding ("Amount",
                    converter: FindResource<IValueConverter> ("CurrencyConverter")));
                layout.Children.Add (amountLabel);

                return new ViewCell { View = layout };
            });
        }

        private T FindResource<T> (string key)
        {
            // A page key wins over the same application key; the cast fails at run time if the
            // stored value isn't a T.
            if (Resources != null && Resources.TryGetValue (key, out var value))
                return (T)value;
            return (T)Application.Current.Resources[key];
        }
    }
}
