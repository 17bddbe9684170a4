/*
 * Builds, in code, the view cell for the new-card choice among one-off payment options. The cell
 * is a rounded frame holding a grid with a card icon, a label, a selection marker, a save-details
 * switch and a reference entry. LoadDataTemplate finds the enclosing page in parentValues and
 * creates new controls on every call. The selection marker and the reference text bind to the
 * cell's own binding context, while the switch reaches the page's view model through the page. A
 * trigger ties the reference entry to the switch, so the entry appears only while saving is turned
 * on.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.Utility;
using BrineNo.Models;
using BrineNo.Resources;
using Newtonsoft.Json;
using BrineNo.ViewModels;
using BrineNo.Views.Base;
using Xamarin.Essentials;

namespace BrineNo.Views.Payments
{
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : BaseContentPage
    {
        private sealed partial class NewCardTemplate
        {
            // Values from the enclosing scope; the page is looked up among them.
            internal object[] parentValues;

            /// <summary>
            /// Returns the frame wrapped in a ViewCell, typed as object. parentValues is the only
            /// field read, so it must be set before the call for the switch to bind to the page.
            /// </summary>
            internal object LoadDataTemplate()
            {
                // page is null when parentValues is null or holds no instance of this page type.
                // In that case the switch binding below has no explicit source.
                var page = parentValues?.OfType<FuturepayPaymentOptionsOneOffPaymentPage>().FirstOrDefault();

                var grid = new Grid
                {
                    Padding = new Thickness(0),
                    RowSpacing = 0
                };
                // The columns split the width 2:7:2. At the frame's requested width of 400, that
                // is about 73, 255 and 73 units, which gives the middle text column most of the
                // space.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                // The rows split the height 1:3:3:3, so at 200 they are 20, 60, 60 and 60. Nothing
                // is placed in row 0, which leaves it as a top gap.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });

                // The accent box spans all three columns of row 1 and is added first, so the image
                // and labels added after it draw on top of it.
                var accentBox = new BoxView();
                Grid.SetRow(accentBox, 1);
                Grid.SetColumnSpan(accentBox, 3);
                // A dynamic resource re-reads the key if the application's resource dictionary
                // entry changes later.
                accentBox.SetDynamicResource(VisualElement.BackgroundColorProperty, "LightBlueAccent");
                grid.Children.Add(accentBox);

                var cardImage = new Image
                {
                    Margin = new Thickness(5),
                    Source = "Card.png"
                };
                Grid.SetRow(cardImage, 1);
                Grid.SetColumn(cardImage, 0);
                grid.Children.Add(cardImage);

                var newCardLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Text = (string)new TranslateExtension { Text = "FuturePaySavedCardAgreementNewCard" }.ProvideValue(null),
                    VerticalTextAlignment = TextAlignment.Center
                };
                Grid.SetRow(newCardLabel, 1);
                Grid.SetColumn(newCardLabel, 1);
                newCardLabel.SetDynamicResource(VisualElement.StyleProperty, "BaseLabelStyle");
                newCardLabel.SetDynamicResource(Label.TextColorProperty, "WhiteTextColor");
                grid.Children.Add(newCardLabel);

                var selectionImage = new Image
                {
                    Margin = new Thickness(5),
                    Source = "Unselected.png"
                };
                Grid.SetRow(selectionImage, 1);
                Grid.SetColumn(selectionImage, 2);
                // IsSelected is read from the cell's binding context. While it is true, the
                // trigger swaps the marker to Selected.png. When it turns false, the setter is
                // undone and Unselected.png returns.
                var selectedTrigger = new DataTrigger(typeof(Image))
                {
                    Binding = new Binding("IsSelected"),
                    Value = true
                };
                selectedTrigger.Setters.Add(new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("Selected.png") });
                selectionImage.Triggers.Add(selectedTrigger);
                grid.Children.Add(selectionImage);

                var switchSaveCardDetails = new Switch
                {
                    StyleId = "SwitchSaveCardDetails",
                    Margin = new Thickness(5, 0, 0, 0)
                };
                Grid.SetRow(switchSaveCardDetails, 2);
                Grid.SetColumn(switchSaveCardDetails, 0);
                // The path starts at the page itself and walks into its BindingContext. The switch
                // therefore follows SaveNewCard on the page's view model, not on the item behind
                // this cell.
                switchSaveCardDetails.SetBinding(Switch.IsToggledProperty, new Binding("BindingContext.SaveNewCard", source: page));
                grid.Children.Add(switchSaveCardDetails);

                var saveDetailsLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    Text = (string)new TranslateExtension { Text = "FuturePaySavedCardAgreementSaveDetails" }.ProvideValue(null),
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                Grid.SetRow(saveDetailsLabel, 2);
                Grid.SetColumn(saveDetailsLabel, 1);
                Grid.SetColumnSpan(saveDetailsLabel, 2);
                saveDetailsLabel.SetDynamicResource(VisualElement.StyleProperty, "BaseLabelStyle");
                saveDetailsLabel.SetDynamicResource(Label.TextColorProperty, "WhiteTextColor");
                grid.Children.Add(saveDetailsLabel);

                // The entry starts hidden, and the trigger below is the only thing that shows it.
                var referenceEntry = new BaseEntry
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    IsVisible = false,
                    Placeholder = (string)new TranslateExtension { Text = "FuturePayPaymentOptionsReferencePlaceholder" }.ProvideValue(null),
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(referenceEntry, 3);
                Grid.SetColumnSpan(referenceEntry, 3);
                referenceEntry.SetDynamicResource(Entry.PlaceholderColorProperty, "LightBlueAccent");
                referenceEntry.SetDynamicResource(VisualElement.StyleProperty, "BaseEntryStyle");
                // CustomerRef is resolved on the cell's binding context, unlike SaveNewCard above.
                referenceEntry.SetBinding(Entry.TextProperty, new Binding("CustomerRef"));
                referenceEntry.SetDynamicResource(Entry.TextColorProperty, "WhiteTextColor");
                referenceEntry.SetValue(BaseEntry.TintColorProperty, Color.White);
                // The trigger watches the switch control directly rather than the view model, so
                // the entry follows the toggle's current state.
                var saveCardTrigger = new DataTrigger(typeof(BaseEntry))
                {
                    Binding = new Binding("IsToggled", source: switchSaveCardDetails),
                    Value = true
                };
                saveCardTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
                referenceEntry.Triggers.Add(saveCardTrigger);
                grid.Children.Add(referenceEntry);

                // The frame requests a size of 400 by 200 with a 15-unit margin. With zero
                // padding, its background shows through the grid's uncovered cells, such as row 0
                // and the parts of rows 2 and 3 not covered by controls.
                var frame = new Frame
                {
                    Margin = new Thickness(15),
                    Padding = new Thickness(0),
                    CornerRadius = 10f,
                    HasShadow = false,
                    HeightRequest = 200,
                    HorizontalOptions = LayoutOptions.Center,
                    WidthRequest = 400,
                    Content = grid
                };
                frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrinenoLightBlue");

                return new ViewCell { View = frame };
            }
        }
    }
}
