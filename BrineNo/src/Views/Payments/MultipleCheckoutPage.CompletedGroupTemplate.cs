/*
 * Builds the item template for a list of checkout groups. Each cell gets its own heading row and a
 * button that opens the receipt. The heading row holds the converted group name, the basket total
 * as currency and a check-mark image. All text is bound to the cell's group item, while the
 * button's command comes from the page-level checkout view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace BrineNo.Views.Payments
{
    public partial class MultipleCheckoutPage : Views.Base.BaseContentPage
    {
        public DataTemplate CreateCompletedGroupTemplate()
		{
			// The factory lambda runs for every cell the list creates, so no control is shared
			// between rows.
			return new DataTemplate(() =>
			{
				var headingLayout = new StackLayout()
				{
					Margin = new Thickness(20, 5),
					Orientation = StackOrientation.Horizontal,
				};

				// StartAndExpand lets the name take the spare width, pushing the total and check
				// mark to the right edge.
				var groupNameLabel = new Label
				{
					Margin = new Thickness(0, 15),
					LineBreakMode = LineBreakMode.WordWrap,
					Style = (Style)FindResource("HeadingLabelStyle"),
					HorizontalOptions = LayoutOptions.StartAndExpand,
					VerticalTextAlignment = TextAlignment.Center,
				};

				groupNameLabel.SetValue(AutomationProperties.IsInAccessibleTreeProperty, true);

				groupNameLabel.SetBinding(Label.TextProperty, new Binding
				{
					Converter = (IValueConverter)FindResource("StringCaseConverter"),
					ConverterParameter = "U",
					Path = "GroupName",
				});

				headingLayout.Children.Add(groupNameLabel);

				var basketTotalLabel = new Label()
				{
					Margin = new Thickness(5, 15),
					FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
					Style = (Style)FindResource("BaseLabelStyle"),
					HorizontalOptions = LayoutOptions.End,
				};

				basketTotalLabel.SetValue(AutomationProperties.IsInAccessibleTreeProperty, true);

				// This label shows the basket total; the check mark is the image below.
				basketTotalLabel.SetBinding(Label.TextProperty, new Binding
				{
					Converter = (IValueConverter)FindResource("CurrencyConverter"),
					Path = "BasketTotal",
				});

				basketTotalLabel.TextColor = (Color)FindResource("BrinenoMediumBlue");
				basketTotalLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
				basketTotalLabel.VerticalTextAlignment = TextAlignment.Center;
				headingLayout.Children.Add(basketTotalLabel);

				var checkmarkImage = new Image
				{
					Aspect = Aspect.AspectFit,
					HorizontalOptions = LayoutOptions.End,
					Source = "ValidationPass.png",
					VerticalOptions = LayoutOptions.Center,
				};

				headingLayout.Children.Add(checkmarkImage);

				var viewLayout = new StackLayout();
				viewLayout.Children.Add(headingLayout);

				var button = new Button()
				{
					Margin = new Thickness(20),
					HorizontalOptions = LayoutOptions.Fill,
					Style = (Style)FindResource("SecondaryButtonStyle"),
					Text = Translate("MultipleCheckoutPageViewReceipt"),
				};

				// The cell's BindingContext is the group item, so the command is read from the
				// MultipleCheckout element's own BindingContext instead.
				button.SetBinding(Button.CommandProperty,
					new Binding("BindingContext.ViewReceiptCommand", source: MultipleCheckout));
				// The "." path passes the whole group item, telling the command which group's
				// receipt to show.
				button.SetBinding(Button.CommandParameterProperty, new Binding("."));

				viewLayout.Children.Add(button);

				// List item templates must yield a Cell, so the stacked layout is wrapped in a
				// ViewCell.
				return new ViewCell { View = viewLayout };

			});
		}
    }
}
