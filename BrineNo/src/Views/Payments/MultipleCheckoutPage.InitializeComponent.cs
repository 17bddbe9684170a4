/*
 * Builds the multiple-checkout page in code. Its main parts are the connection and retry popups
 * bound to the page's own context, a scroll view whose BindableStackLayout renders
 * SiteBasketGroups through the site template, and a footer showing OrderTotal through
 * CurrencyConverter. The four status templates and BasketGroupTemplateSelector are stored in page
 * resources.
 */
using BrineNo.Utility;
using BrineNo.Views.Base;
using BrineNo.Views.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BrineNo.Views.Payments
{
    public partial class MultipleCheckoutPage : BaseContentPage
    {
        // Named elements that a XAML page would get as generated fields.
        private MultipleCheckoutPage MultipleCheckout;
        private BindableStackLayout BasketList;

        /// <summary>
        /// Builds the page in code; the four status templates must be added to Resources before the
        /// selector is built, since it reads them back by key.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("MultipleCheckout", this);
            if (StyleId == null)
            {
                StyleId = "MultipleCheckout";
            }

            var basketList = new BindableStackLayout();
            nameScope.RegisterName("BasketList", basketList);
            if (basketList.StyleId == null)
            {
                basketList.StyleId = "BasketList";
            }

            MultipleCheckout = this;
            BasketList = basketList;

            Resources.Add("CompletedTemplate", new DataTemplate(LoadCompletedTemplate));
            Resources.Add("PendingTemplate", new DataTemplate(LoadPendingTemplate));
            Resources.Add("FailedTemplate", new DataTemplate(LoadFailedTemplate));
            Resources.Add("IncompleteTemplate", new DataTemplate(LoadIncompleteTemplate));

            var basketGroupTemplateSelector = new BasketGroupTemplateSelector
            {
                CompletedTemplate = GetStaticResource<DataTemplate>("CompletedTemplate"),
                FailedTemplate = GetStaticResource<DataTemplate>("FailedTemplate"),
                IncompleteTemplate = GetStaticResource<DataTemplate>("IncompleteTemplate"),
                PendingTemplate = GetStaticResource<DataTemplate>("PendingTemplate")
            };
            Resources.Add("BasketGroupTemplateSelector", basketGroupTemplateSelector);

            var pageLayout = new StackLayout { Spacing = 0d };

            var failedConnectionPopup = new FailedConnectionPopupView { VerticalOptions = LayoutOptions.Start };
            failedConnectionPopup.SetBinding(BindingContextProperty, ".");
            pageLayout.Children.Add(failedConnectionPopup);

            var retryRequestPopup = new RetryRequestPopupView { VerticalOptions = LayoutOptions.Start };
            retryRequestPopup.SetBinding(BindingContextProperty, ".");
            pageLayout.Children.Add(retryRequestPopup);

            var basketScrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand };
            basketList.SetBinding(BindableStackLayout.ItemsSourceProperty, "SiteBasketGroups");
            basketList.SetValue(BindableStackLayout.ItemTemplateProperty, new DataTemplate(LoadSiteBasketTemplate));
            basketScrollView.Content = basketList;
            pageLayout.Children.Add(basketScrollView);

            var footer = new StackLayout
            {
                BackgroundColor = GetStaticResource<Color>("BrinenoDarkBlue"),
                VerticalOptions = LayoutOptions.End
            };

            var orderTotalLabel = new Label
            {
                Margin = new Thickness(5d),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = GetStaticResource<Style>("BaseLabelStyle"),
                TextColor = GetStaticResource<Color>("WhiteTextColor"),
                VerticalTextAlignment = TextAlignment.Center
            };
            AutomationProperties.SetIsInAccessibleTree(orderTotalLabel, true);

            var orderTotalText = new FormattedString();
            var orderTotalCaptionSpan = new Span
            {
                Style = GetStaticResource<Style>("BaseSpanStyle"),
                Text = (string)new TranslateExtension { Text = "MultipleCheckoutPageOrderTotal" }.ProvideValue(null),
                TextColor = GetStaticResource<Color>("WhiteTextColor")
            };
            orderTotalText.Spans.Add(orderTotalCaptionSpan);

            var orderTotalValueSpan = new Span
            {
                Style = GetStaticResource<Style>("BoldSpanStyle"),
                TextColor = GetStaticResource<Color>("WhiteTextColor")
            };
            orderTotalValueSpan.SetBinding(Span.TextProperty, new Binding("OrderTotal", converter: GetStaticResource<IValueConverter>("CurrencyConverter")));
            orderTotalText.Spans.Add(orderTotalValueSpan);

            orderTotalLabel.FormattedText = orderTotalText;
            footer.Children.Add(orderTotalLabel);

            var instructionsLabel = new Label
            {
                Margin = new Thickness(10d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                Style = GetStaticResource<Style>("BaseLabelStyle"),
                Text = (string)new TranslateExtension { Text = "MultipleCheckoutPageInstructions" }.ProvideValue(null),
                TextColor = GetStaticResource<Color>("WhiteTextColor")
            };
            AutomationProperties.SetIsInAccessibleTree(instructionsLabel, true);
            footer.Children.Add(instructionsLabel);

            pageLayout.Children.Add(footer);

            Content = pageLayout;
        }

        /// <summary>
        /// Looks in page resources first, then application resources; a missing key yields
        /// default(T), so a missing Color gives its default value and a missing Style gives null.
        /// </summary>
        private T GetStaticResource<T>(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                // Throws InvalidCastException if the stored value is of another type.
                return (T)value;
            }

            // For example, BrinenoDarkBlue is not in page resources, so it comes from here.
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return (T)value;
            }

            // A missing key returns default(T) instead of throwing.
            return default(T);
        }

        // Cell factories for the templates above, one per status template and one per site row.
        private object LoadCompletedTemplate() => CreateCompletedGroupTemplate().CreateContent();

        private object LoadPendingTemplate() => CreatePendingGroupTemplate().CreateContent();

        private object LoadFailedTemplate() => CreateFailedGroupTemplate().CreateContent();

        private object LoadIncompleteTemplate() => CreateCheckoutGroupTemplate().CreateContent();

        private object LoadSiteBasketTemplate() => CreateSiteBasketTemplate().CreateContent();
    }
}
