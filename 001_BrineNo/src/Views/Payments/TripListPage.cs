using BrineNo.Utility;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TripListPage : BaseContentPage
    {
        /// <summary>
        /// Builds the page in code rather than XAML: local styles and templates go into the page's
        /// own resources before any view that uses them is created, and shared styles, colours and
        /// converters are read from the application's resources.
        /// </summary>
        void InitializeComponent ()
        {
            var appResources = Application.Current.Resources;
            var resources = new ResourceDictionary ();
            Resources = resources;

            var validationImageStyle = new Style (typeof(Image));
            validationImageStyle.Setters.Add (new Setter { Property = VisualElement.HeightRequestProperty, Value = 20d });
            validationImageStyle.Setters.Add (new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            resources.Add ("ValidationImageStyle", validationImageStyle);

            var freeLabelStyle = new Style (typeof(Label)) { BasedOn = (Style)appResources["HeadingLabelStyle"] };
            freeLabelStyle.Setters.Add (new Setter {
                Property = Label.TextProperty,
                Value = ((IMarkupExtension)new TranslateExtension { Text = "TripListPageCostFree" }).ProvideValue (null)
            });
            // Spanning three rows lets the free label stand in for a stacked group of rows in a
            // trip cell.
            freeLabelStyle.Setters.Add (new Setter { Property = Grid.RowSpanProperty, Value = 3 });
            freeLabelStyle.Setters.Add (new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            freeLabelStyle.Setters.Add (new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize (NamedSize.Medium, typeof(Label)) });
            resources.Add ("FreeLabelStyle", freeLabelStyle);

            var textLabelStyle = new Style (typeof(Label)) { BasedOn = (Style)appResources["BaseLabelStyle"] };
            textLabelStyle.Setters.Add (new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize (NamedSize.Small, typeof(Label)) });
            textLabelStyle.Setters.Add (new Setter { Property = Label.TextColorProperty, Value = appResources["GreyTextColor"] });
            textLabelStyle.Setters.Add (new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Start });
            textLabelStyle.Setters.Add (new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            textLabelStyle.Setters.Add (new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            textLabelStyle.Setters.Add (new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            resources.Add ("TextLabelStyle", textLabelStyle);

            var currencyLabelStyle = new Style (typeof(Label)) { BasedOn = (Style)appResources["BaseLabelStyle"] };
            currencyLabelStyle.Setters.Add (new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize (NamedSize.Large, typeof(Label)) });
            currencyLabelStyle.Setters.Add (new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.End });
            resources.Add ("CurrencyLabelStyle", currencyLabelStyle);

            var eligibleTripTemplate = new DataTemplate (LoadEligibleTripTemplate);
            resources.Add ("EligibleTripTemplate", eligibleTripTemplate);

            var securedTripTemplate = new DataTemplate (LoadSecuredTripTemplate);
            resources.Add ("SecuredTripTemplate", securedTripTemplate);

            // The selector picks between the open-for-payment and paid trip templates per item;
            // both are also registered by key so other lookups can reach them.
            var tripListTemplateSelector = new TripListTemplateSelector {
                EligibleTripTemplate = eligibleTripTemplate,
                SecuredTripTemplate = securedTripTemplate
            };
            resources.Add ("TripListTemplateSelector", tripListTemplateSelector);

            ThePage = this;
            AutomationId = (string)((IMarkupExtension)new TranslateExtension { Resource = "Automation", Text = "TripListPage" }).ProvideValue (null);

            SelectedAccountView = new SelectedAccountView ();
            TripListView = new BaseListView ();
            QuickPayView = new QuickPayView ();
            ConsentActionView = new ConsentActionView ();
            TripActionView = new TripActionView ();
            SwitchAccountView = new SwitchAccountView ();

            // The selected account header is handed the switch view it works with, while the tap
            // itself only runs ShowSwitchAccountViewCommand on the binding context.
            SelectedAccountView.SwitchAccountView = this.SwitchAccountView;
            var selectedAccountTap = new TapGestureRecognizer ();
            selectedAccountTap.SetBinding (TapGestureRecognizer.CommandProperty, new Binding ("ShowSwitchAccountViewCommand"));
            SelectedAccountView.GestureRecognizers.Add (selectedAccountTap);

            var failedConnectionPopupView = new FailedConnectionPopupView ();
            // Binding "." passes the page's binding context down unchanged;
            // accountInactivePopupView gets no such binding and relies on what it inherits.
            failedConnectionPopupView.SetBinding (BindableObject.BindingContextProperty, new Binding ("."));

            var retryRequestPopupView = new RetryRequestPopupView ();
            retryRequestPopupView.SetBinding (BindableObject.BindingContextProperty, new Binding ("."));

            var accountInactivePopupView = new AccountInactivePopupView ();

            var failedRequestView = new FailedRequestView ();
            failedRequestView.SetBinding (BindableObject.BindingContextProperty, new Binding ("."));
            failedRequestView.SetBinding (VisualElement.IsVisibleProperty, new Binding ("TapToRefreshAvailable"));

            TripListView.AutomationId = (string)((IMarkupExtension)new TranslateExtension { Resource = "Automation", Text = "TripListPageList" }).ProvideValue (null);
            // Uneven rows are required because the two templates can produce cells of different
            // heights.
            TripListView.HasUnevenRows = true;
            TripListView.IsPullToRefreshEnabled = true;
            // OneWay keeps the refresh spinner driven only by IsBusy; the pull gesture fires
            // RefreshCommand, and the spinner stops only once the view model clears IsBusy.
            TripListView.SetBinding (ListView.IsRefreshingProperty, new Binding ("IsBusy", BindingMode.OneWay));
            // The list and failedRequestView both bind to TapToRefreshAvailable, one through
            // NegateBooleanConverter, so exactly one of the two is visible in the shared grid
            // cell.
            TripListView.SetBinding (VisualElement.IsVisibleProperty, new Binding ("TapToRefreshAvailable", converter: (IValueConverter)appResources["NegateBooleanConverter"]));
            TripListView.ItemTemplate = tripListTemplateSelector;
            TripListView.SetBinding (ListView.ItemsSourceProperty, new Binding ("Items"));
            TripListView.SetBinding (ListView.RefreshCommandProperty, new Binding ("RefreshCommand"));
            TripListView.VerticalOptions = LayoutOptions.FillAndExpand;

            // The failed request view and the list share one cell, since only one is shown at a
            // time.
            var listGrid = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
            listGrid.Children.Add (failedRequestView);
            listGrid.Children.Add (TripListView);

            var contentStack = new StackLayout { Spacing = 0 };
            contentStack.Children.Add (SelectedAccountView);
            contentStack.Children.Add (failedConnectionPopupView);
            contentStack.Children.Add (retryRequestPopupView);
            contentStack.Children.Add (accountInactivePopupView);
            contentStack.Children.Add (listGrid);

            // TripActionView gets references to the consent and quick pay views, so it can reach
            // sibling overlays it does not contain.
            TripActionView.ConsentActionView = this.ConsentActionView;
            TripActionView.QuickPayView = this.QuickPayView;

            // Tells the shared switch view that this page lists trips.
            SwitchAccountView.SetValue (SwitchAccountView.ItemListTypeProperty, ItemListType.Trip);

            // Children added later are drawn above earlier ones, so the overlay views sit over the
            // content stack in this order, with SwitchAccountView on top.
            var rootGrid = new Grid ();
            rootGrid.Children.Add (contentStack);
            rootGrid.Children.Add (QuickPayView);
            rootGrid.Children.Add (ConsentActionView);
            rootGrid.Children.Add (TripActionView);
            rootGrid.Children.Add (SwitchAccountView);

            Content = rootGrid;
        }
    }
}
