/*
 * Builds the list cell for one modifier row of StockItemActionView, with the modifier's name, a
 * stock warning, its price difference and a divider line. Every label gets its content from
 * bindings on the row's binding context, which is expected to expose Name, PriceDifference,
 * IsSelected, OutOfStock and LowStock. Triggers rather than procedural code switch the colours and
 * the stock text, so the cell's look follows those bound values. All the shared styles, colours
 * and converters come from the application resources.
 */
using Xamarin.Forms.Xaml;
using BrineNo.Interfaces;
using BrineNo.Utility;
using Xamarin.Forms;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StockItemActionView : ContentView, IActionView
    {
        /// <summary>
        /// Builds the cell for one modifier row and returns it as a ViewCell. Every style, colour
        /// and converter is looked up by key in the application's Resources, so each key must be
        /// defined there; the direct casts throw if a key holds the wrong type.
        /// </summary>
        object CreateModifierCell()
        {
            // The name sits in the star-width column and may use up to two lines before the tail
            // is cut, so a long name truncates rather than pushing the price out of its auto-width
            // column.
            var nameLabel = new Label
                            {
                                HorizontalOptions = LayoutOptions.Start,
                                LineBreakMode = LineBreakMode.TailTruncation,
                                MaxLines = 2,
                                Style = (Style)Application.Current.Resources["HeadingLabelStyle"],
                                Triggers =
                                {
                                    new DataTrigger (typeof(Label))
                                    {
                                        // The trigger compares IsSelected against the string
                                        // "true", and while it matches, the name is drawn in the
                                        // light blue resource colour; otherwise the colour from
                                        // HeadingLabelStyle applies.
                                        Binding = new Binding ("IsSelected"),
                                        Value = "true",
                                        Setters =
                                        {
                                            new Setter
                                            {
                                                // The price label has an identical setter, so a
                                                // selected row shows both name and price in the same
                                                // highlight colour.
                                                Property = Label.TextColorProperty,
                                                Value = (Color)Application.Current.Resources["BrinenoLightBlue"]
                                            }
                                        }
                                    }
                                },
                                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                VerticalOptions = LayoutOptions.Center
                            };
            // Marks the label as an accessibility element so screen readers can reach the modifier
            // name.
            AutomationProperties.SetIsInAccessibleTree(nameLabel, true);
            // Name passes through the StringCaseConverter resource with "U" as its parameter.
            // Because of the "as" cast, a resource of another type gives a null converter instead
            // of an exception.
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name", converter: Application.Current.Resources["StringCaseConverter"] as IValueConverter, converterParameter: "U"));

            // Hidden by default and shown only by one of the two triggers below, so when
            // OutOfStock and LowStock are both false the row has no stock text.
            var stockLabel = new Label
                             {
                                 FontSize = Xamarin.Forms.Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                                 Margin = new Thickness(10,0,0,0),
                                 HorizontalOptions = LayoutOptions.Start,
                                 IsVisible = false,
                                 LineBreakMode = LineBreakMode.TailTruncation,
                                 Style = (Style)Application.Current.Resources["BaseLabelStyle"],
                                 TextColor = (Color)Application.Current.Resources["BrinenoRed"],
                                 VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                 VerticalOptions = LayoutOptions.Center,
                                 Triggers =
                                 {
                                     new MultiTrigger(typeof(Label))
                                     {
                                         // The first trigger covers the out-of-stock case and
                                         // needs nothing else. Its translated text is resolved
                                         // once, when the cell is built, through
                                         // ProvideValue(null).
                                         Conditions =
                                         {
                                             new BindingCondition
                                             {
                                                 // Condition values are strings ("True"/"False"),
                                                 // matched against the bound OutOfStock value.
                                                 Binding = new Binding("OutOfStock"),
                                                 Value = "True"
                                             }
                                         },
                                         Setters =
                                         {
                                             new Setter
                                             {
                                                 // Visibility and text are set together, so the label
                                                 // never shows while empty.
                                                 Property = Label.IsVisibleProperty,
                                                 Value = true
                                             },
                                             new Setter
                                             {
                                                 Property = Label.TextProperty,
                                                 Value = new TranslateExtension { Text = "StockItemListPageOutOfStock" }.ProvideValue(null)
                                             }
                                         }
                                     },
                                     new MultiTrigger(typeof(Label))
                                     {
                                         Conditions =
                                         {
                                             new BindingCondition
                                             {
                                                 // Requiring OutOfStock to be False makes
                                                 // out-of-stock win over low stock. With
                                                 // OutOfStock=True and LowStock=True, only the first
                                                 // trigger matches and "out of stock" is shown. With
                                                 // OutOfStock=False and LowStock=True, only this one
                                                 // matches and the low-stock text appears.
                                                 Binding = new Binding("OutOfStock"),
                                                 Value = "False"
                                             },
                                             new BindingCondition
                                             {
                                                 Binding = new Binding("LowStock"),
                                                 Value = "True"
                                             }
                                         },
                                         Setters =
                                         {
                                             new Setter
                                             {
                                                 // Same pair of setters as the out-of-stock trigger,
                                                 // with the low-stock translation key.
                                                 Property = Label.IsVisibleProperty,
                                                 Value = true
                                             },
                                             new Setter
                                             {
                                                 Property = Label.TextProperty,
                                                 Value = new TranslateExtension { Text = "StockItemListPageLowStock" }.ProvideValue(null)
                                             }
                                         }
                                     }
                                 }
                             };

            // Large font and end alignment keep the price at the right edge of the auto-width
            // column, in the top row beside the name.
            var priceLabel = new Label
                             {
                                 FontSize = Xamarin.Forms.Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                                 HorizontalOptions = LayoutOptions.End,
                                 Style = (Style)Application.Current.Resources["BaseLabelStyle"],
                                 VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                 VerticalOptions = LayoutOptions.Center,
                                 Triggers =
                                 {
                                     new DataTrigger (typeof(Label))
                                     {
                                         // Mirrors the name label's trigger, so selection colours
                                         // the price too.
                                         Binding = new Binding ("IsSelected"),
                                         Value = "true",
                                         Setters =
                                         {
                                             new Setter
                                             {
                                                 // Same resource key as the name's highlight, so the
                                                 // two labels always change colour together.
                                                 Property = Label.TextColorProperty,
                                                 Value = (Color)Application.Current.Resources["BrinenoLightBlue"]
                                             }
                                         }
                                     }
                                 }
                             };
            // Exposes the price to screen readers as well; the stock label is not given this
            // setting.
            AutomationProperties.SetIsInAccessibleTree(priceLabel, true);
            // PriceDifference is formatted by the CurrencyConverter resource. As with the name, a
            // missing or wrongly typed resource leaves the binding without a converter rather than
            // throwing.
            priceLabel.SetBinding(Label.TextProperty, new Binding("PriceDifference", converter: Application.Current.Resources["CurrencyConverter"] as IValueConverter));

            // The grid has two star rows for name and stock text and an auto row for the divider.
            // Its columns are a star column for text and an auto column for the price. Margin
            // insets the row 10 units horizontally and Padding adds 10 units above and below the
            // content.
            return new ViewCell
                   {
                       View = new Grid
                              {
                                  Margin = new Thickness(10, 0),
                                  Padding = new Thickness(0, 10),
                                  BackgroundColor = Color.Transparent,
                                  HorizontalOptions = LayoutOptions.Fill,
                                  RowDefinitions =
                                  {
                                      new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                      new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                      new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                                  },
                                  ColumnDefinitions =
                                  {
                                      new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                      new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                                  },
                                  Children =
                                  {
                                      { nameLabel, 0, 0 },
                                      { stockLabel, 0, 1 },
                                      { priceLabel, 1, 0 },
                                      {
                                          new BoxView
                                          {
                                              // The divider uses the left/right/top/bottom
                                              // overload with 0, 2, 2, 3, spanning columns 0 to 1
                                              // in row 2. The line is 2 units high and black at
                                              // 60% opacity, and it separates this row from the
                                              // next.
                                              HeightRequest = 2,
                                              HorizontalOptions = LayoutOptions.Fill,
                                              Opacity = .6,
                                              Color = Color.Black
                                          },
                                          0, 2, 2, 3
                                      }
                                  }
                              }
                   };
        }
    }
}
