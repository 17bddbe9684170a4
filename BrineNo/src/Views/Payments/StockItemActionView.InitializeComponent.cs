/*
 * Builds the stock item panel in code: a connection popup, a tappable backdrop that runs
 * CloseViewCommand, and a content grid bound to product details, modifiers, quantity, total, price
 * entry and the add-to-basket button.
 */
namespace BrineNo.Views.Payments {
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using BrineNo; 
    using BrineNo.Utility; 
    
    
    /// <summary>
    ///   <para>StockItemActionView. This View contains all StockItemActionView information</para>
    ///   <para>The <see cref="T:BrineNo.Views.Payments.StockItemActionView" /> uses <see cref="T:BrineNo.Utility.TranslateExtension" /> to localise languages.</para>
    /// </summary>
    /// <remarks>
    ///   <para>This View contains product information from the <c>ProductDetails</c> and allows the shopper to alter the quantity by using the <see cref="QuantitySelector" /> and select product price and modifiers.</para>
    ///   <example>
    ///   Example usage in XAML:
    ///     <code lang="xaml"><![CDATA[
    /// <payments:StockItemActionView />
    /// ]]></code>
    ///   </example>
    /// </remarks>
    public partial class StockItemActionView : Xamarin.Forms.ContentView, BrineNo.Interfaces.IActionView {
        /// <summary>
        /// Row 3 holds both the total labels and the price layout; their visibility bindings on
        /// PriceRequired are opposite, so only one group shows.
        /// </summary>
        private void InitializeComponent() {
            Xamarin.Forms.Grid rootGrid = new Xamarin.Forms.Grid();
            Xamarin.Forms.BoxView background = new Xamarin.Forms.BoxView();
            Xamarin.Forms.Grid content = new Xamarin.Forms.Grid();

            Xamarin.Forms.Internals.INameScope nameScope = Xamarin.Forms.Internals.NameScope.GetNameScope(this) ?? new Xamarin.Forms.Internals.NameScope();
            Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("StockItemActionViewBackground", background);
            if (background.StyleId == null)
                background.StyleId = "StockItemActionViewBackground";
            nameScope.RegisterName("StockItemActionViewContent", content);
            if (content.StyleId == null)
                content.StyleId = "StockItemActionViewContent";
            this.StockItemActionViewBackground = background;
            this.StockItemActionViewContent = content;

            this.AutomationId = Translate("StockItemActionView", "Automation");

            rootGrid.RowSpacing = 0d;
            rootGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto });
            rootGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Star });
            rootGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto });

            BrineNo.Views.Base.FailedConnectionPopupView failedConnectionPopupView = new BrineNo.Views.Base.FailedConnectionPopupView();
            Xamarin.Forms.Grid.SetRow(failedConnectionPopupView, 0);
            failedConnectionPopupView.SetBinding(Xamarin.Forms.BindableObject.BindingContextProperty, new Xamarin.Forms.Binding("."));
            rootGrid.Children.Add(failedConnectionPopupView);

            Xamarin.Forms.Grid.SetRow(background, 1);
            Xamarin.Forms.Grid.SetRowSpan(background, 2);
            background.AutomationId = "StockItemActionViewBackground";
            background.Style = (Xamarin.Forms.Style)GetResource("ActionViewBackground");
            Xamarin.Forms.TapGestureRecognizer backgroundTap = new Xamarin.Forms.TapGestureRecognizer();
            backgroundTap.SetBinding(Xamarin.Forms.TapGestureRecognizer.CommandProperty, new Xamarin.Forms.Binding("CloseViewCommand"));
            backgroundTap.NumberOfTapsRequired = 1;
            background.GestureRecognizers.Add(backgroundTap);
            rootGrid.Children.Add(background);

            Xamarin.Forms.Grid.SetRow(content, 2);
            content.Padding = new Xamarin.Forms.Thickness(15d);
            content.AutomationId = "StockItemActionViewContent";
            content.BackgroundColor = (Xamarin.Forms.Color)GetResource("BrinenoBackgroundColor");
            content.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto });
            content.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Star });
            content.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto });
            content.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto });
            content.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto });
            content.ColumnDefinitions.Add(new Xamarin.Forms.ColumnDefinition { Width = Xamarin.Forms.GridLength.Star });
            content.ColumnDefinitions.Add(new Xamarin.Forms.ColumnDefinition { Width = Xamarin.Forms.GridLength.Star });

            Xamarin.Forms.StackLayout headerLayout = new Xamarin.Forms.StackLayout();
            Xamarin.Forms.Grid.SetRow(headerLayout, 0);
            Xamarin.Forms.Grid.SetColumn(headerLayout, 0);
            Xamarin.Forms.Grid.SetColumnSpan(headerLayout, 2);
            headerLayout.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;

            Xamarin.Forms.Label closeArrowLabel = new Xamarin.Forms.Label();
            closeArrowLabel.AutomationId = Translate("QuickActionViewCloseArrow", "Automation");
            closeArrowLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            closeArrowLabel.Style = (Xamarin.Forms.Style)GetResource("ArrowLabelStyle");
            closeArrowLabel.Text = Translate("SliderArrow");
            closeArrowLabel.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Start;
            Xamarin.Forms.TapGestureRecognizer closeArrowTap = new Xamarin.Forms.TapGestureRecognizer();
            closeArrowTap.SetBinding(Xamarin.Forms.TapGestureRecognizer.CommandProperty, new Xamarin.Forms.Binding("CloseViewCommand"));
            closeArrowTap.NumberOfTapsRequired = 1;
            closeArrowLabel.GestureRecognizers.Add(closeArrowTap);
            headerLayout.Children.Add(closeArrowLabel);

            Xamarin.Forms.Label nameLabel = new Xamarin.Forms.Label();
            nameLabel.Margin = new Xamarin.Forms.Thickness(0d, 2d);
            nameLabel.AutomationId = Translate("StockItemActionViewName", "Automation");
            nameLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
            nameLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            nameLabel.LineBreakMode = Xamarin.Forms.LineBreakMode.TailTruncation;
            nameLabel.MaxLines = 2;
            nameLabel.Style = (Xamarin.Forms.Style)GetResource("HeadingLabelStyle");
            nameLabel.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding("ProductDetails.Name", converter: (Xamarin.Forms.IValueConverter)GetResource("StringCaseConverter"), converterParameter: "U"));
            headerLayout.Children.Add(nameLabel);
            content.Children.Add(headerLayout);

            Xamarin.Forms.StackLayout descriptionLayout = new Xamarin.Forms.StackLayout();
            Xamarin.Forms.Grid.SetRow(descriptionLayout, 1);
            Xamarin.Forms.Grid.SetColumn(descriptionLayout, 0);
            Xamarin.Forms.Grid.SetColumnSpan(descriptionLayout, 2);
            descriptionLayout.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;

            Xamarin.Forms.ScrollView descriptionScrollView = new Xamarin.Forms.ScrollView();
            descriptionScrollView.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
            Xamarin.Forms.Label descriptionLabel = new Xamarin.Forms.Label();
            Xamarin.Forms.AutomationProperties.SetIsInAccessibleTree(descriptionLabel, true);
            descriptionLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand;
            descriptionLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            descriptionLabel.LineBreakMode = Xamarin.Forms.LineBreakMode.WordWrap;
            descriptionLabel.Style = (Xamarin.Forms.Style)GetResource("BaseLabelStyle");
            descriptionLabel.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding("ProductDetails.Description"));
            descriptionLabel.VerticalOptions = Xamarin.Forms.LayoutOptions.StartAndExpand;
            descriptionScrollView.Content = descriptionLabel;
            descriptionLayout.Children.Add(descriptionScrollView);

            Xamarin.Forms.ListView modifierListView = new Xamarin.Forms.ListView();
            modifierListView.Margin = new Xamarin.Forms.Thickness(0d, 5d);
            modifierListView.AutomationId = Translate("StockItemActionViewModifierList", "Automation");
            modifierListView.HasUnevenRows = true;
            modifierListView.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
            modifierListView.IsPullToRefreshEnabled = false;
            modifierListView.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("ProductDetails.HasModifiers"));
            modifierListView.SetBinding(Xamarin.Forms.ItemsView<Xamarin.Forms.Cell>.ItemsSourceProperty, new Xamarin.Forms.Binding("ProductDetails.Modifiers"));
            modifierListView.SetBinding(Xamarin.Forms.ListView.SelectedItemProperty, new Xamarin.Forms.Binding("SelectedProductModifier", Xamarin.Forms.BindingMode.TwoWay));
            modifierListView.SelectionMode = Xamarin.Forms.ListViewSelectionMode.Single;
            modifierListView.SeparatorVisibility = Xamarin.Forms.SeparatorVisibility.None;
            ModifierTemplate modifierTemplate = new ModifierTemplate();
            modifierTemplate.root = this;
            Xamarin.Forms.DataTemplate modifierItemTemplate = new Xamarin.Forms.DataTemplate(modifierTemplate.LoadDataTemplate);
            modifierTemplate.parentValues = new object[] { modifierItemTemplate, modifierListView, descriptionLayout, content, rootGrid, this };
            modifierListView.ItemTemplate = modifierItemTemplate;
            descriptionLayout.Children.Add(modifierListView);
            content.Children.Add(descriptionLayout);

            Xamarin.Forms.StackLayout quantityLayout = new Xamarin.Forms.StackLayout();
            Xamarin.Forms.Grid.SetRow(quantityLayout, 2);
            Xamarin.Forms.Grid.SetColumn(quantityLayout, 0);
            Xamarin.Forms.Grid.SetColumnSpan(quantityLayout, 2);
            quantityLayout.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
            quantityLayout.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("ProductDetails.PriceRequired", converter: (Xamarin.Forms.IValueConverter)GetResource("NegateBooleanConverter")));
            quantityLayout.Orientation = Xamarin.Forms.StackOrientation.Horizontal;
            quantityLayout.VerticalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand;
            Xamarin.Forms.MultiTrigger quantityLayoutTrigger = new Xamarin.Forms.MultiTrigger(typeof(Xamarin.Forms.StackLayout));
            quantityLayoutTrigger.Conditions.Add(new Xamarin.Forms.BindingCondition { Binding = new Xamarin.Forms.Binding("ProductDetails.HasModifiers"), Value = "False" });
            quantityLayoutTrigger.Conditions.Add(new Xamarin.Forms.BindingCondition { Binding = new Xamarin.Forms.Binding("ProductDetails.Description.Length"), Value = "0" });
            quantityLayoutTrigger.Setters.Add(new Xamarin.Forms.Setter { Property = Xamarin.Forms.Grid.RowProperty, Value = 1 });
            quantityLayoutTrigger.Setters.Add(new Xamarin.Forms.Setter { Property = Xamarin.Forms.Grid.RowSpanProperty, Value = 2 });
            quantityLayout.Triggers.Add(quantityLayoutTrigger);
            QuantitySelector quantitySelector = new QuantitySelector();
            quantitySelector.SetBinding(Xamarin.Forms.BindableObject.BindingContextProperty, new Xamarin.Forms.Binding("."));
            quantityLayout.Children.Add(quantitySelector);
            content.Children.Add(quantityLayout);

            Xamarin.Forms.Label totalLabel = new Xamarin.Forms.Label();
            Xamarin.Forms.Grid.SetRow(totalLabel, 3);
            Xamarin.Forms.Grid.SetColumn(totalLabel, 0);
            totalLabel.Margin = new Xamarin.Forms.Thickness(0d, 10d);
            totalLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
            totalLabel.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("ProductDetails.PriceRequired", converter: (Xamarin.Forms.IValueConverter)GetResource("NegateBooleanConverter")));
            totalLabel.Style = (Xamarin.Forms.Style)GetResource("HeadingLabelStyle");
            totalLabel.Text = Translate("StockItemActionViewTotal");
            totalLabel.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            content.Children.Add(totalLabel);

            Xamarin.Forms.Label totalValueLabel = new Xamarin.Forms.Label();
            Xamarin.Forms.Grid.SetRow(totalValueLabel, 3);
            Xamarin.Forms.Grid.SetColumn(totalValueLabel, 1);
            totalValueLabel.Margin = new Xamarin.Forms.Thickness(0d, 10d);
            totalValueLabel.SetBinding(BrineNo.Utility.AutomationIdBinding.AutomationIdProperty, new Xamarin.Forms.Binding("Total", converter: (Xamarin.Forms.IValueConverter)GetResource("CurrencyConverter"), stringFormat: Translate("StockItemActionViewPriceTotal", "Automation")));
            totalValueLabel.FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Large, totalValueLabel);
            totalValueLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
            totalValueLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            totalValueLabel.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("ProductDetails.PriceRequired", converter: (Xamarin.Forms.IValueConverter)GetResource("NegateBooleanConverter")));
            totalValueLabel.Style = (Xamarin.Forms.Style)GetResource("BaseLabelStyle");
            totalValueLabel.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding("Total", converter: (Xamarin.Forms.IValueConverter)GetResource("CurrencyConverter")));
            totalValueLabel.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            content.Children.Add(totalValueLabel);

            Xamarin.Forms.StackLayout priceLayout = new Xamarin.Forms.StackLayout();
            Xamarin.Forms.Grid.SetRow(priceLayout, 3);
            Xamarin.Forms.Grid.SetColumn(priceLayout, 0);
            Xamarin.Forms.Grid.SetColumnSpan(priceLayout, 2);
            priceLayout.Margin = new Xamarin.Forms.Thickness(10d);
            priceLayout.HorizontalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand;
            priceLayout.Orientation = Xamarin.Forms.StackOrientation.Vertical;

            Xamarin.Forms.Label enterPriceLabel = new Xamarin.Forms.Label();
            enterPriceLabel.Margin = new Xamarin.Forms.Thickness(0d, 0d, 0d, 30d);
            enterPriceLabel.FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Large, enterPriceLabel);
            enterPriceLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
            enterPriceLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            enterPriceLabel.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("ProductDetails.PriceRequired"));
            enterPriceLabel.Style = (Xamarin.Forms.Style)GetResource("HeadingLabelStyle");
            enterPriceLabel.Text = Translate("StockItemActionViewEnterPrice");
            enterPriceLabel.VerticalOptions = Xamarin.Forms.LayoutOptions.Center;
            priceLayout.Children.Add(enterPriceLabel);

            BrineNo.Views.Base.BaseEntry priceEntry = new BrineNo.Views.Base.BaseEntry();
            priceEntry.Margin = new Xamarin.Forms.Thickness(0d, 0d, 0d, 30d);
            priceEntry.AutomationId = Translate("StockItemActionViewPriceEntry", "Automation");
            priceEntry.FontSize = 40d;
            priceEntry.HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill;
            priceEntry.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            priceEntry.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("ProductDetails.PriceRequired"));
            priceEntry.Keyboard = Xamarin.Forms.Keyboard.Numeric;
            priceEntry.Style = (Xamarin.Forms.Style)GetResource("BaseEntryStyle");
            priceEntry.SetBinding(Xamarin.Forms.Entry.TextProperty, new Xamarin.Forms.Binding("Price"));
            priceEntry.TextColor = (Xamarin.Forms.Color)GetResource("BrinenoLightBlue");
            priceEntry.VerticalOptions = Xamarin.Forms.LayoutOptions.Center;
            priceEntry.WidthRequest = 100d;
            priceLayout.Children.Add(priceEntry);
            content.Children.Add(priceLayout);

            Xamarin.Forms.Button addToBasketButton = new Xamarin.Forms.Button();
            Xamarin.Forms.Grid.SetRow(addToBasketButton, 4);
            Xamarin.Forms.Grid.SetColumn(addToBasketButton, 0);
            Xamarin.Forms.Grid.SetColumnSpan(addToBasketButton, 2);
            addToBasketButton.AutomationId = Translate("StockItemActionViewAddToBasket", "Automation");
            addToBasketButton.SetBinding(Xamarin.Forms.Button.CommandProperty, new Xamarin.Forms.Binding("AddToBasketCommand"));
            addToBasketButton.HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill;
            addToBasketButton.SetDynamicResource(Xamarin.Forms.VisualElement.StyleProperty, "PrimaryButtonStyle");
            addToBasketButton.Text = Translate("StockItemActionViewAddToBasket");
            addToBasketButton.VerticalOptions = Xamarin.Forms.LayoutOptions.End;
            Xamarin.Forms.DataTrigger busyTrigger = new Xamarin.Forms.DataTrigger(typeof(Xamarin.Forms.Button));
            busyTrigger.Binding = new Xamarin.Forms.Binding("IsBusy");
            busyTrigger.Value = "True";
            busyTrigger.Setters.Add(new Xamarin.Forms.Setter { Property = Xamarin.Forms.VisualElement.IsVisibleProperty, Value = false });
            addToBasketButton.Triggers.Add(busyTrigger);
            Xamarin.Forms.DataTrigger outOfStockTrigger = new Xamarin.Forms.DataTrigger(typeof(Xamarin.Forms.Button));
            outOfStockTrigger.Binding = new Xamarin.Forms.Binding("IsOutOfStock");
            outOfStockTrigger.Value = "True";
            outOfStockTrigger.Setters.Add(new Xamarin.Forms.Setter { Property = Xamarin.Forms.VisualElement.IsVisibleProperty, Value = false });
            addToBasketButton.Triggers.Add(outOfStockTrigger);
            content.Children.Add(addToBasketButton);

            Xamarin.Forms.ActivityIndicator activityIndicator = new Xamarin.Forms.ActivityIndicator();
            Xamarin.Forms.Grid.SetRow(activityIndicator, 4);
            Xamarin.Forms.Grid.SetColumn(activityIndicator, 0);
            Xamarin.Forms.Grid.SetColumnSpan(activityIndicator, 2);
            activityIndicator.AutomationId = "StockItemActionViewActivityIndicator";
            activityIndicator.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
            activityIndicator.SetBinding(Xamarin.Forms.ActivityIndicator.IsRunningProperty, new Xamarin.Forms.Binding("IsBusy"));
            activityIndicator.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("IsBusy"));
            activityIndicator.SetDynamicResource(Xamarin.Forms.VisualElement.StyleProperty, "BaseActivityIndicatorStyle");
            content.Children.Add(activityIndicator);

            rootGrid.Children.Add(content);
            this.Content = rootGrid;
        }

        private static string Translate(string text, string resource = null) {
            BrineNo.Utility.TranslateExtension extension = new BrineNo.Utility.TranslateExtension();
            // Resource is set only when given; otherwise the extension keeps its default.
            if (resource != null)
                extension.Resource = resource;
            extension.Text = text;
            return (string)extension.ProvideValue(null);
        }

        private static object GetResource(string key) {
            // Reads from the running application's resources, so Application.Current must exist
            // before InitializeComponent runs.
            return Xamarin.Forms.Application.Current.Resources[key];
        }
    }
}
