/*
 * Builds the list template for a failed checkout group: each cell stacks an expanding basket group
 * view bound to the item, a heading row with a red cross and translated "failed" text, and a
 * wrapped translated description. The group view's expand action comes from the page's binding
 * context, not from the item.
 */
using BrineNo.Utility;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class MultipleCheckoutPage : BrineNo.Views.Base.BaseContentPage
    {
        private DataTemplate CreateFailedGroupTemplate()
        {
            // The factory lambda runs once per cell that is created, so every cell gets its own
            // views and none are shared between rows.
            return new DataTemplate(() =>
            {
                var groupView = new BasketGroupExpandingView();
                // Binding "." hands the whole group item to the expanding view as its context.
                groupView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
                // source: this resolves the path against the page, so every group uses the page
                // view model's single GroupExpandCommand.
                groupView.SetBinding(BasketGroupExpandingView.ExpandCommandProperty,
                    new Binding("BindingContext.GroupExpandCommand", source: this));

                var crossImage = new Image
                {
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Start,
                    Source = ImageSource.FromFile("RedCross.png"),
                    VerticalOptions = LayoutOptions.Center
                };

                var headingLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Style = (Style)FindResource("HeadingLabelStyle"),
                    Text = Translate("MultipleCheckoutPageFailed"),
                    TextColor = (Color)FindResource("BrinenoMediumBlue"),
                    VerticalTextAlignment = TextAlignment.Center
                };
                // Heading and description are exposed to screen readers.
                AutomationProperties.SetIsInAccessibleTree(headingLabel, true);

                var headingLayout = new StackLayout
                {
                    Margin = new Thickness(20, 5),
                    Orientation = StackOrientation.Horizontal
                };
                headingLayout.Children.Add(crossImage);
                headingLayout.Children.Add(headingLabel);

                var descriptionLabel = new Label
                {
                    Margin = new Thickness(20, 5),
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = (Style)FindResource("BaseLabelStyle"),
                    Text = Translate("MultipleCheckoutPageFailedDescription"),
                    VerticalTextAlignment = TextAlignment.Center
                };
                AutomationProperties.SetIsInAccessibleTree(descriptionLabel, true);

                // Vertical order is the group view, then the heading row, then the description.
                var cellLayout = new StackLayout();
                cellLayout.Children.Add(groupView);
                cellLayout.Children.Add(headingLayout);
                cellLayout.Children.Add(descriptionLabel);

                return new ViewCell { View = cellLayout };
            });
        }
	}
}
