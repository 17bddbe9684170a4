/*
 * Builds the row template that the receipt page's list uses for each receipt item, by binding
 * labels to the item's properties and to one flag on the page. Each row stacks a header (gift-aid
 * marker, name, quantity), the account name, and a footer with an optional VAT code and a
 * currency-formatted total. Styles, colours and the converter are looked up in the page's
 * resources first, then in the application's. Format strings come from the translation extension.
 */
using BrineNo.Utility;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class ReceiptPage : BaseContentPage
    {
        /// <summary>
        /// The factory lambda runs for each cell the list creates, so every row gets its own label
        /// instances, and the resource lookups and translations repeat for each row.
        /// </summary>
        private DataTemplate CreateReceiptItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var giftAidLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Style = (Style)FindResource("ContentLabelStyle"),
                    Text = "*"
                };
                // The asterisk is visible only while the item's GiftAid property binds to true.
                giftAidLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("GiftAid"));

                var nameLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = (Style)FindResource("ContentLabelStyle")
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));

                var quantityLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = (Style)FindResource("ContentLabelStyle")
                };
                quantityLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowQuantity"));
                // The translated text is used as a String.Format pattern, so it needs a {0}
                // placeholder where Quantity is inserted.
                quantityLabel.SetBinding(Label.TextProperty,
                    new Binding("Quantity", stringFormat: Translate("ReceiptPageItemQuantity")));

                var headerLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };
                headerLayout.Children.Add(giftAidLabel);
                headerLayout.Children.Add(nameLabel);
                headerLayout.Children.Add(quantityLabel);

                var accountNameLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    LineBreakMode = LineBreakMode.WordWrap,
                    TextColor = (Color)FindResource("BrinenoGrey")
                };
                accountNameLabel.SetBinding(Label.TextProperty,
                    new Binding("AccountName", stringFormat: Translate("ReceiptPageItemAccountName")));

                // The label is hidden by default, and only the trigger below can make it visible.
                var vatCodeLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    IsVisible = false,
                    TextColor = (Color)FindResource("BrinenoGrey")
                };
                vatCodeLabel.SetBinding(Label.TextProperty,
                    new Binding("VatCode", stringFormat: Translate("ReceiptPageItemVatCode")));

                // A MultiTrigger applies its setter only while every condition matches. Here that
                // means the item's ShowVat and the receipt's HasMultipleVat must both hold before
                // the VAT code shows.
                var vatTrigger = new MultiTrigger(typeof(Label));
                vatTrigger.Conditions.Add(new BindingCondition
                {
                    Binding = new Binding("ShowVat"),
                    Value = "True"
                });
                // This binding reads from the element named receiptPageRef instead of from the
                // row's own item, so the page's receipt-wide flag can reach each row.
                vatTrigger.Conditions.Add(new BindingCondition
                {
                    Binding = new Binding("BindingContext.Receipt.HasMultipleVat",
                        source: this.FindByName<Element>("receiptPageRef")),
                    Value = "True"
                });
                vatTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
                vatCodeLabel.Triggers.Add(vatTrigger);

                var totalLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Style = (Style)FindResource("ContentLabelStyle")
                };
                // Total is formatted by the CurrencyConverter resource rather than by a format
                // string.
                totalLabel.SetBinding(Label.TextProperty,
                    new Binding("Total", converter: (IValueConverter)FindResource("CurrencyConverter")));

                var footerLayout = new StackLayout();
                footerLayout.Children.Add(vatCodeLabel);
                footerLayout.Children.Add(totalLabel);

                var itemLayout = new StackLayout { Spacing = 0 };
                itemLayout.Children.Add(headerLayout);
                itemLayout.Children.Add(accountNameLabel);
                itemLayout.Children.Add(footerLayout);

                // A single auto-height row lets the cell size itself to the stacked content.
                var grid = new Grid { HorizontalOptions = LayoutOptions.Fill };
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.Children.Add(itemLayout);

                return new ViewCell { View = grid };
            });
        }

        private object FindResource(string key)
        {
            // A page-level resource wins over an application-level resource with the same key. If
            // neither dictionary holds the key, the application dictionary's indexer throws.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        private static string Translate(string key)
        {
            // Calls the markup extension directly with no service provider to get the translated
            // text for the key.
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }
    }
}
