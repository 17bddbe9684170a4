/*
 * Builds the item template for a list of saved payment cards, where each item becomes a ViewCell
 * holding a rounded blue frame. Inside, a grid puts a band in its second row with a card icon, the
 * bound customer reference and a selection indicator, and the last-used date spans the rows below.
 * Each item must expose CustomerRef, IsSelected and LastUsed, and the named colours, styles and
 * converters must exist in the application resources.
 */
using BrineNo.Utility;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : BaseContentPage
    {
        #nullable enable

        public static DataTemplate CreateSavedCardTemplate()
        {
                // The factory runs each time the list creates a cell, so Application.Current must
                // be set by then, and a missing resource key or a wrong cast fails at cell
                // creation, not when the template is built.
                return new DataTemplate(() =>
                {
                    var resources = Application.Current.Resources;

                    var itemContainer = new Frame
                    {
                        Margin = new Thickness(15),
                        Padding = new Thickness(0),
                        BackgroundColor = (Color)resources["BrinenoMediumBlue"],
                        CornerRadius = 10,
                        HasShadow = false,
                        HeightRequest = 200,
                        HorizontalOptions = LayoutOptions.Center,
                        WidthRequest = 400
                    };

                    var grid = new Grid
                    {
                        Padding = new Thickness(0),
                        RowSpacing = 0
                    };
                    // The 2:7:2 star columns split the 400 requested width into about 73, 255 and
                    // 73 units, giving the middle column to the reference text.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    // The 1:3:3:3 star rows split the 200 requested height into 20, 60, 60 and 60,
                    // so the top row is a strip left empty.
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });

                    // The band is added before the other row-1 children, and later children draw
                    // over earlier ones, so it stays behind the icon, text and indicator.
                    var accent = new BoxView
                    {
                        BackgroundColor = (Color)resources["MediumBlueAccent"]
                    };
                    Grid.SetRow(accent, 1);
                    Grid.SetColumnSpan(accent, 3);
                    grid.Children.Add(accent);

                    var cardImage = new Image
                    {
                        Margin = new Thickness(5),
                        Source = "Card.png"
                    };
                    Grid.SetRow(cardImage, 1);
                    Grid.SetColumn(cardImage, 0);
                    grid.Children.Add(cardImage);

                    var customerRefLabel = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                        HorizontalOptions = LayoutOptions.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Style = (Style)resources["BaseLabelStyle"],
                        TextColor = (Color)resources["WhiteTextColor"],
                        VerticalTextAlignment = TextAlignment.Center
                    };
                    // Binds to CustomerRef on the item's binding context and passes "U" to the
                    // shared case converter.
                    customerRefLabel.SetBinding(Label.TextProperty, new Binding("CustomerRef", converter: (IValueConverter)resources["StringCaseConverter"], converterParameter: "U"));
                    Grid.SetRow(customerRefLabel, 1);
                    Grid.SetColumn(customerRefLabel, 1);
                    grid.Children.Add(customerRefLabel);

                    // Unselected.png is the base source. The trigger below swaps in Selected.png
                    // only while IsSelected equals true, and the base source returns when the
                    // value changes back.
                    var selectionImage = new Image
                    {
                        Margin = new Thickness(5),
                        Source = "Unselected.png"
                    };
                    var selectedTrigger = new DataTrigger(typeof(Image))
                    {
                        Binding = new Binding("IsSelected"),
                        Value = true
                    };
                    selectedTrigger.Setters.Add(new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("Selected.png") });
                    selectionImage.Triggers.Add(selectedTrigger);
                    Grid.SetRow(selectionImage, 1);
                    Grid.SetColumn(selectionImage, 2);
                    grid.Children.Add(selectionImage);

                    var lastUsedLabel = new Label
                    {
                        HorizontalOptions = LayoutOptions.Center,
                        Style = (Style)resources["BaseLabelStyle"],
                        TextColor = (Color)resources["WhiteTextColor"],
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center
                    };
                    // The localised format is resolved once per cell with no service provider and
                    // becomes the binding's string format, applied to the converter's date text.
                    var lastUsedFormat = (string)new TranslateExtension { Text = "FuturePayPaymentOptionsLastUsed" }.ProvideValue(null);
                    lastUsedLabel.SetBinding(Label.TextProperty, new Binding("LastUsed", converter: (IValueConverter)resources["DateTimeToStringConverter"], converterParameter: "dd/MM/yyyy HH:mm", stringFormat: lastUsedFormat));
                    Grid.SetRow(lastUsedLabel, 2);
                    // Spans the two lower rows and all three columns, so the date uses the bottom
                    // 120 of the 200 height, centred across the full width.
                    Grid.SetRowSpan(lastUsedLabel, 2);
                    Grid.SetColumnSpan(lastUsedLabel, 3);
                    grid.Children.Add(lastUsedLabel);

                    itemContainer.Content = grid;

                    // Wrapping the frame in a ViewCell gives the list a cell type it can show for
                    // each item.
                    return new ViewCell { View = itemContainer };
                });
        }
        #nullable disable
    }
}
