/*
 * Builds in code the list cell shown for a pending basket group during multiple checkout. Each
 * cell stacks three parts: an expanding group view bound to the item, a "processing" header with a
 * question-mark icon, and a wrapped description. The expand command comes from the
 * MultipleCheckout element's binding context, so expansion is handled by the page's view model.
 * Texts go through a static translation helper, and styles and colours are read from application
 * resources.
 */
using BrineNo.Utility;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class MultipleCheckoutPage : BaseContentPage
    {
        private DataTemplate CreatePendingGroupTemplate()
        {
            // The factory runs for each cell the list creates, so every cell gets its own view
            // instances.
            return new DataTemplate(() =>
            {
                var groupView = new BasketGroupExpandingView();
                // The "." path binds the group view to the item itself.
                groupView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
                // The source is MultipleCheckout, so the path resolves against that element's
                // BindingContext rather than the item.
                groupView.SetBinding(BasketGroupExpandingView.ExpandCommandProperty,
                    new Binding("BindingContext.GroupExpandCommand", source: MultipleCheckout));

                var questionImage = new Image
                {
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Start,
                    Source = "BlueQuestionMark.png",
                    VerticalOptions = LayoutOptions.Center
                };

                var processingLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Style = (Style)Application.Current.Resources["HeadingLabelStyle"],
                    Text = Translate("MultipleCheckoutPageProcessing"),
                    TextColor = (Color)Application.Current.Resources["BrinenoMediumBlue"],
                    VerticalTextAlignment = TextAlignment.Center
                };
                AutomationProperties.SetIsInAccessibleTree(processingLabel, true);

                var processingHeader = new StackLayout
                {
                    Margin = new Thickness(20d, 5d),
                    Orientation = StackOrientation.Horizontal
                };
                processingHeader.Children.Add(questionImage);
                processingHeader.Children.Add(processingLabel);

                var descriptionLabel = new Label
                {
                    Margin = new Thickness(20d, 5d),
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = (Style)Application.Current.Resources["BaseLabelStyle"],
                    Text = Translate("MultipleCheckoutPageProcessingDescription"),
                    VerticalTextAlignment = TextAlignment.Center
                };
                AutomationProperties.SetIsInAccessibleTree(descriptionLabel, true);

                var content = new StackLayout();
                content.Children.Add(groupView);
                content.Children.Add(processingHeader);
                content.Children.Add(descriptionLabel);

                // Wrapping the content in a ViewCell makes this a ListView cell template.
                return new ViewCell { View = content };
            });
        }

        private static string Translate(string key)
        {
            // Calls the markup extension outside XAML, with no service provider, and casts its
            // result to string.
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }
    }
}
