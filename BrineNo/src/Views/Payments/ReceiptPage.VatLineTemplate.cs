/*
 * Builds the row template for the receipt's VAT lines. Each row lays out three labels side by
 * side, bound to the item's VatCode, VatRate and VatAmount. Label styles and the currency
 * converter are looked up through FindStaticResource rather than by XAML markup.
 */
using BrineNo.Resources;
using BrineNo.Utility;
using BrineNo.ViewModels;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using View = Xamarin.Forms.View;

namespace BrineNo.Views.Payments
{
    public partial class ReceiptPage : Base.BaseContentPage
    {
        private DataTemplate CreateVatLineTemplate()
        {
            // The factory runs for each cell created, so every row gets its own label instances.
            return new DataTemplate(() =>
            {
                var layout = new StackLayout { Orientation = StackOrientation.Horizontal };

                var vatCodeLabel = new Label
                {
                    Style = (Style)FindStaticResource("ContentLabelStyle")
                };
                vatCodeLabel.SetBinding(Label.TextProperty, "VatCode");
                layout.Children.Add(vatCodeLabel);

                var vatRateLabel = new Label
                {
                    Style = (Style)FindStaticResource("ContentLabelStyle")
                };
                // The translated text is resolved when each cell is built and used as the format
                // string for the rate value.
                var vatRateFormat = (string)new TranslateExtension { Text = "ReceiptPageVatRate" }.ProvideValue(null);
                vatRateLabel.SetBinding(Label.TextProperty, "VatRate", stringFormat: vatRateFormat);
                layout.Children.Add(vatRateLabel);

                var vatAmountLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Style = (Style)FindStaticResource("ContentLabelStyle")
                };
                vatAmountLabel.SetBinding(Label.TextProperty, "VatAmount",
                    converter: (IValueConverter)FindStaticResource("CurrencyConverter"));
                layout.Children.Add(vatAmountLabel);

                return new ViewCell { View = layout };
            });
        }

        /// <summary>
        /// Page resources win over application resources for the same key; a missing key yields
        /// null, so the casts at the call sites succeed and leave the style or converter unset.
        /// </summary>
        private object FindStaticResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
