/*
 * Builds the data template for one site's row in the multiple-checkout list: a header with
 * separator lines and the site name, then a stack of that site's basket groups. Every colour,
 * style, converter and inner template comes from FindResource, which checks the page's resources
 * before the application's. Each row binds to SiteName and BasketGroups on its item and is wrapped
 * in a ViewCell.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.Views.Base;

namespace BrineNo.Views.Payments
{
    public partial class MultipleCheckoutPage : BaseContentPage
    {
        // Row for one site: a heading with the site name, then its basket groups.
        private DataTemplate CreateSiteBasketTemplate()
        {
            // The factory runs once per created cell, so each row gets its own views, and its
            // bindings resolve against that row's item.
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The star row takes whatever height the auto-sized header leaves.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var header = new StackLayout
                {
                    BackgroundColor = (Color)FindResource("ListViewGroupHeadingBackgroundColor")
                };
                Grid.SetRow(header, 0);

                header.Children.Add(new BoxView
                {
                    BackgroundColor = (Color)FindResource("BrinenoGrey"),
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.Fill,
                    Style = (Style)FindResource("ActionViewBackground")
                });

                var siteLabel = new Label
                {
                    Margin = new Thickness(20, 10),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1,
                    Style = (Style)FindResource("BaseHeaderLabelStyle")
                };
                siteLabel.SetBinding(Label.TextProperty, new Binding("SiteName",
                    converter: (IValueConverter)FindResource("StringCaseConverter"),
                    converterParameter: "U"));
                // Set after Style, so this local value overrides any text colour the style
                // supplies.
                siteLabel.TextColor = (Color)FindResource("ListViewGroupHeadingTextColor");
                header.Children.Add(siteLabel);

                header.Children.Add(new BoxView
                {
                    BackgroundColor = (Color)FindResource("BrinenoLightBlue"),
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.Fill,
                    Style = (Style)FindResource("ActionViewBackground")
                });

                grid.Children.Add(header);

                var basketGroups = new BindableStackLayout();
                Grid.SetRow(basketGroups, 1);
                // Each basket group gets the template stored under this key.
                basketGroups.ItemTemplate = (DataTemplate)FindResource("BasketGroupTemplateSelector");
                basketGroups.SetBinding(BindableStackLayout.ItemsSourceProperty, "BasketGroups");
                grid.Children.Add(basketGroups);

                return new ViewCell { View = grid };
            });
        }

        private object FindResource(string key)
        {
            // A page-level key shadows an application-level key of the same name.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
