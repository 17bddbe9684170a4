/*
 * Builds the row template for the page's basket list: each row stacks an expanding group view over
 * a checkout button, both bound to that row's item, while their commands come from the page's own
 * view model.
 */
using BrineNo.Utility;
using BrineNo.ViewModels;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class MultipleCheckoutPage : BaseContentPage
    {
        private DataTemplate CreateCheckoutGroupTemplate()
        {
            return new DataTemplate(() =>
            {
                // Binding "." gives the view the row's item; expand requests go to the page view
                // model, reached through the page as source.
                var expandingView = new BasketGroupExpandingView();
                expandingView.SetBinding(BindingContextProperty, new Binding("."));
                expandingView.SetBinding(BasketGroupExpandingView.ExpandCommandProperty,
                    new Binding("BindingContext.GroupExpandCommand", source: this));

                var checkoutButton = new Button
                {
                    Margin = new Thickness(20),
                    HorizontalOptions = LayoutOptions.Fill,
                    Style = (Style)FindStaticResource("PrimaryButtonStyle")
                };
                // The command is read from the page's context, and the row item travels as its
                // parameter.
                checkoutButton.SetBinding(Button.CommandProperty,
                    new Binding("BindingContext.CheckoutCommand", source: this));
                checkoutButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
                // With no source, IsBusy is read from the row item; the button is disabled while
                // it is true.
                checkoutButton.SetBinding(IsEnabledProperty,
                    new Binding("IsBusy", converter: (IValueConverter)FindStaticResource("NegateBooleanConverter")));

                var buttonFormat = (string)new TranslateExtension { Text = "MultipleCheckoutButtonText" }.ProvideValue(null);
                // The lambda reads BasketList when each cell is created, so every converter call
                // gets the list current at that time.
                checkoutButton.SetBinding(Button.TextProperty,
                    new Binding(".",
                        converter: (IValueConverter)FindStaticResource("ListIndexConverter"),
                        converterParameter: BasketList,
                        stringFormat: buttonFormat));

                var layout = new StackLayout();
                layout.Children.Add(expandingView);
                layout.Children.Add(checkoutButton);

                return new ViewCell { View = layout };
            });
        }

        /// <summary>
        /// Page resources are searched first, then application-wide resources.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
