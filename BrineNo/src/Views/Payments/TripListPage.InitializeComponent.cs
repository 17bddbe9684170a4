/*
 * Builds the trip list page in code. It first fills a page-level resource dictionary with styles
 * and two cell templates, then assembles the view tree and binds it to the page's binding context.
 * The content column stacks SelectedAccountView, three popup views and a grid in which a
 * failed-request view and the trip list take turns on the TapToRefreshAvailable flag. Four more
 * views sit above that column in a root grid. A template selector holding the eligible and secured
 * templates supplies the list's cells; the secured template drives text, visibility and images
 * through bindings and triggers on each row's item.
 */
using BrineNo.Utility;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class TripListPage : BaseContentPage
    {
        /// <summary>
        /// ThePage and the view fields below are assigned only in InitializeComponent, so they stay
        /// null until it has run.
        /// </summary>
        private TripListPage ThePage;
        private SelectedAccountView SelectedAccountView;
        private BaseListView TripListView;
        private QuickPayView QuickPayView;
        private ConsentActionView ConsentActionView;
        private TripActionView TripActionView;
        private SwitchAccountView SwitchAccountView;

        /// <summary>
        /// Builds resources before views because the secured cell template looks up
        /// ValidationImageStyle, TextLabelStyle, FreeLabelStyle and CurrencyLabelStyle by key.
        /// </summary>
        void InitializeComponent ()
        {
            var appResources = Application.Current.Resources;
            var resources = new ResourceDictionary ();
            // The same dictionary object is kept, so entries added after this assignment still
            // appear in the page's Resources.
            Resources = resources;

            var validationImageStyle = new Style (typeof(Image));
            // A fixed height of 20 keeps the pass and required images the same size wherever this
            // style is used.
            validationImageStyle.Setters.Add (new Setter { Property = VisualElement.HeightRequestProperty, Value = 20d });
            validationImageStyle.Setters.Add (new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            resources.Add ("ValidationImageStyle", validationImageStyle);

            // HeadingLabelStyle, BaseLabelStyle, GreyTextColor and NegateBooleanConverter are read
            // from the application resources, so they must exist there before this page is built.
            var freeLabelStyle = new Style (typeof(Label)) { BasedOn = (Style)appResources["HeadingLabelStyle"] };
            // The translated text is part of the style, so any label given FreeLabelStyle shows it
            // without setting Text itself.
            freeLabelStyle.Setters.Add (new Setter {
                Property = Label.TextProperty,
                Value = new TranslateExtension { Text = "TripListPageCostFree" }.ProvideValue (null)
            });
            // A label using this style spans three rows from its own row; in the secured cell it
            // starts at row 1 and covers rows 1 to 3.
            freeLabelStyle.Setters.Add (new Setter { Property = Grid.RowSpanProperty, Value = 3 });
            freeLabelStyle.Setters.Add (new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            // The named font size is computed once, when the style is built, not each time a label
            // applies it.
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

            // The factory method is called each time the template creates content, so each cell
            // gets its own views and triggers.
            var eligibleTripTemplate = new DataTemplate (LoadEligibleTripTemplate);
            resources.Add ("EligibleTripTemplate", eligibleTripTemplate);

            var securedTripTemplate = new DataTemplate (LoadSecuredTripTemplate);
            resources.Add ("SecuredTripTemplate", securedTripTemplate);

            // The selector is given both templates and is used as the list's ItemTemplate below.
            var tripListTemplateSelector = new TripListTemplateSelector {
                EligibleTripTemplate = eligibleTripTemplate,
                SecuredTripTemplate = securedTripTemplate
            };
            resources.Add ("TripListTemplateSelector", tripListTemplateSelector);

            ThePage = this;
            AutomationId = (string)new TranslateExtension { Resource = "Automation", Text = "TripListPage" }.ProvideValue (null);

            SelectedAccountView = new SelectedAccountView ();
            TripListView = new BaseListView ();
            QuickPayView = new QuickPayView ();
            ConsentActionView = new ConsentActionView ();
            TripActionView = new TripActionView ();
            SwitchAccountView = new SwitchAccountView ();

            // SelectedAccountView gets the same SwitchAccountView instance that is later added to
            // the root grid, so this assignment must follow its construction.
            SelectedAccountView.SwitchAccountView = this.SwitchAccountView;
            var selectedAccountTap = new TapGestureRecognizer ();
            // The command path resolves against the binding context that SelectedAccountView
            // inherits from the page.
            selectedAccountTap.SetBinding (TapGestureRecognizer.CommandProperty, new Binding ("ShowSwitchAccountViewCommand"));
            SelectedAccountView.GestureRecognizers.Add (selectedAccountTap);

            var failedConnectionPopupView = new FailedConnectionPopupView ();
            // Binding to "." sets the popup's BindingContext to the binding source itself, the
            // context inherited from the page.
            failedConnectionPopupView.SetBinding (BindableObject.BindingContextProperty, new Binding ("."));

            var retryRequestPopupView = new RetryRequestPopupView ();
            retryRequestPopupView.SetBinding (BindableObject.BindingContextProperty, new Binding ("."));

            var accountInactivePopupView = new AccountInactivePopupView ();

            var failedRequestView = new FailedRequestView ();
            failedRequestView.SetBinding (BindableObject.BindingContextProperty, new Binding ("."));
            // TapToRefreshAvailable shows this view, and the negated binding below hides the list
            // at the same moment, so only one of the two is visible.
            failedRequestView.SetBinding (VisualElement.IsVisibleProperty, new Binding ("TapToRefreshAvailable"));

            TripListView.AutomationId = (string)new TranslateExtension { Resource = "Automation", Text = "TripListPageList" }.ProvideValue (null);
            // Uneven rows let each cell size to its own content; the secured template's four-row
            // grid depends on this.
            TripListView.HasUnevenRows = true;
            TripListView.IsPullToRefreshEnabled = true;
            // OneWay keeps the list's own refreshing state from being written back to IsBusy; when
            // IsBusy turns false, the refresh spinner stops.
            TripListView.SetBinding (ListView.IsRefreshingProperty, new Binding ("IsBusy", BindingMode.OneWay));
            TripListView.SetBinding (VisualElement.IsVisibleProperty, new Binding ("TapToRefreshAvailable", converter: (IValueConverter)appResources["NegateBooleanConverter"]));
            TripListView.ItemTemplate = tripListTemplateSelector;
            TripListView.SetBinding (ListView.ItemsSourceProperty, new Binding ("Items"));
            // A pull-to-refresh gesture runs RefreshCommand from the binding context.
            TripListView.SetBinding (ListView.RefreshCommandProperty, new Binding ("RefreshCommand"));
            TripListView.VerticalOptions = LayoutOptions.FillAndExpand;

            // Both children take the grid's single default cell and overlap; the visibility
            // bindings above decide which one shows.
            var listGrid = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
            listGrid.Children.Add (failedRequestView);
            listGrid.Children.Add (TripListView);

            // Zero spacing stacks the views with no gaps; listGrid comes last and fills the
            // remaining height.
            var contentStack = new StackLayout { Spacing = 0 };
            contentStack.Children.Add (SelectedAccountView);
            contentStack.Children.Add (failedConnectionPopupView);
            contentStack.Children.Add (retryRequestPopupView);
            contentStack.Children.Add (accountInactivePopupView);
            contentStack.Children.Add (listGrid);

            // TripActionView gets references to the same ConsentActionView and QuickPayView
            // instances that the root grid holds.
            TripActionView.ConsentActionView = this.ConsentActionView;
            TripActionView.QuickPayView = this.QuickPayView;

            // The value is set through the bindable property, so it applies to this
            // SwitchAccountView before the view is shown.
            SwitchAccountView.SetValue (SwitchAccountView.ItemListTypeProperty, ItemListType.Trip);

            // All children share cell 0,0, and later children draw on top, so the four overlay
            // views cover contentStack and SwitchAccountView is topmost.
            var rootGrid = new Grid ();
            rootGrid.Children.Add (contentStack);
            rootGrid.Children.Add (QuickPayView);
            rootGrid.Children.Add (ConsentActionView);
            rootGrid.Children.Add (TripActionView);
            rootGrid.Children.Add (SwitchAccountView);

            Content = rootGrid;
        }
        /// <summary>
        /// Builds one cell for a trip the account holds a place on: the name spans both columns,
        /// dates, the secured place and the form or consent state go in the left column, and what
        /// is left to pay (or the free label) goes in the right column.
        /// </summary>
        private ViewCell LoadSecuredTripTemplate()
        {
            // The star heights total 5, so a grid given 100 units of height splits them into rows
            // of 20, 20, 30 and 30. The Auto column sizes to the left-column content, and the star
            // column takes the rest.
            var grid = new Grid
            {
                Margin = new Thickness(10, 10, 10, 0),
                AutomationId = Translate("TripListPageItem", "Automation"),
                RowSpacing = 1.5,
                Style = (Style)FindResource("PaddedBackgroundLayout"),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) }
                }
            };

            // Both converters are fetched once and shared by every binding in this cell.
            var dateConverter = (IValueConverter)FindResource("DateTimeToStringConverter");
            var nullConverter = (IValueConverter)FindResource("NullConverter");

            // Trip name
            var tripNameLabel = new Label
            {
                AutomationId = Translate("TripListPageItemName", "Automation"),
                LineBreakMode = LineBreakMode.WordWrap,
                Style = (Style)FindResource("BaseLabelStyle"),
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(tripNameLabel, 0);
            // Spanning two columns gives the name the full width, above both the details and the
            // amount.
            Grid.SetColumnSpan(tripNameLabel, 2);
            tripNameLabel.SetBinding(Label.TextProperty, "Name");
            grid.Children.Add(tripNameLabel);

            // Dates: one date for a one-day trip, otherwise the range
            var datesLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(datesLayout, 1);
            var startDateLabel = new Label { Style = (Style)FindResource("TextLabelStyle") };
            // The format string goes to the converter as its parameter.
            startDateLabel.SetBinding(Label.TextProperty, new Binding("StartDate", converter: dateConverter, converterParameter: "dd/MM/yyyy"));
            datesLayout.Children.Add(startDateLabel);
            var toLabel = new Label { Style = (Style)FindResource("TextLabelStyle"), Text = Translate("MiscTo") };
            // When DatesMatch is true, the "to" label and the end date are hidden, so only the
            // start date shows.
            toLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("DatesMatch", converter: (IValueConverter)FindResource("NegateBooleanConverter")));
            datesLayout.Children.Add(toLabel);
            var endDateLabel = new Label { Style = (Style)FindResource("TextLabelStyle") };
            endDateLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("DatesMatch", converter: (IValueConverter)FindResource("NegateBooleanConverter")));
            endDateLabel.SetBinding(Label.TextProperty, new Binding("EndDate", converter: dateConverter, converterParameter: "dd/MM/yyyy"));
            datesLayout.Children.Add(endDateLabel);
            grid.Children.Add(datesLayout);

            // Place secured
            var placeLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(placeLayout, 2);
            // No binding controls this row, so every cell from this template shows the
            // place-secured image and text.
            placeLayout.Children.Add(new Image
            {
                Source = ImageSource.FromFile("ValidationPass.png"),
                Style = (Style)FindResource("ValidationImageStyle")
            });
            placeLayout.Children.Add(new Label
            {
                AutomationId = Translate("TripListPagePlaceAllocated", "Automation"),
                Style = (Style)FindResource("TextLabelStyle"),
                Text = Translate("TripActionViewPlaceAllocated")
            });
            grid.Children.Add(placeLayout);

            // Form status, for trips with a form
            var formLabel = new Label { Style = (Style)FindResource("TextLabelStyle") };
            Grid.SetRow(formLabel, 3);
            // The visibility comes from the converter's output for FormId, the same output the
            // consent trigger below tests against False.
            formLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("FormId", converter: nullConverter));
            // The Text is never set directly, so the label stays empty while no trigger matches.
            formLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("FormSubmitted"),
                Value = "false",
                Setters = { new Setter { Property = Label.TextProperty, Value = Translate("TripListPageFormRequired") } }
            });
            // FormExpired is bound separately from FormSubmitted, so this trigger can be active
            // together with one of the FormSubmitted triggers.
            formLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("FormExpired"),
                Value = "true",
                Setters = { new Setter { Property = Label.TextProperty, Value = Translate("TripListPageFormExpired") } }
            });
            // The two FormSubmitted triggers test opposite values, so at most one of them is
            // active at a time.
            formLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("FormSubmitted"),
                Value = "true",
                Setters = { new Setter { Property = Label.TextProperty, Value = Translate("TripListPageFormSubmitted") } }
            });
            grid.Children.Add(formLabel);

            // Consent status, for trips without a form that need consent; shares row 3 with the
            // form status, which shows only when there is a form.
            var consentLayout = new StackLayout { IsVisible = false, Orientation = StackOrientation.Horizontal };
            // Both conditions must hold for the setter to apply. IsVisible starts false, so the
            // layout returns to hidden once either condition stops holding.
            Grid.SetRow(consentLayout, 3);
            consentLayout.Triggers.Add(new MultiTrigger(typeof(StackLayout))
            {
                Conditions =
                {
                    new BindingCondition { Binding = new Binding("FormId", converter: nullConverter), Value = "False" },
                    new BindingCondition { Binding = new Binding("ConsentRequired"), Value = "True" }
                },
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = true } }
            });
            var consentImage = new Image
            {
                Source = ImageSource.FromFile("RequiredGrey.png"),
                Style = (Style)FindResource("ValidationImageStyle")
            };
            // The image starts as RequiredGrey and changes to the pass image only while
            // ConsentGiven matches true.
            consentImage.Triggers.Add(new DataTrigger(typeof(Image))
            {
                Binding = new Binding("ConsentGiven"),
                Value = "true",
                Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("ValidationPass.png") } }
            });
            consentLayout.Children.Add(consentImage);
            var consentLabel = new Label
            {
                AutomationId = Translate("TripListPageConsentRequired", "Automation"),
                Style = (Style)FindResource("TextLabelStyle"),
                Text = Translate("TripListPageConsentRequired")
            };
            // The AutomationId changes along with the text, so the given and required states carry
            // different ids.
            consentLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("ConsentGiven"),
                Value = "true",
                Setters =
                {
                    new Setter { Property = Label.TextProperty, Value = Translate("TripDetailsPageConsentProvided") },
                    new Setter { Property = Element.AutomationIdProperty, Value = Translate("TripListPageConsentGiven", "Automation") }
                }
            });
            consentLayout.Children.Add(consentLabel);
            grid.Children.Add(consentLayout);

            // Free trips show the free label (its text comes from FreeLabelStyle) in place of the
            // amount.
            var freeLabel = new Label
            {
                AutomationId = Translate("TripListPageFree", "Automation"),
                HorizontalTextAlignment = TextAlignment.End,
                Style = (Style)FindResource("FreeLabelStyle")
            };
            // The row and column are set here, while the three-row span comes from FreeLabelStyle;
            // this puts the free label over the same area as the heading and amount below.
            Grid.SetRow(freeLabel, 1);
            Grid.SetColumn(freeLabel, 1);
            // ZeroPriced shows this label, and the heading and amount below are bound to its
            // negation, so only one of the two shows.
            freeLabel.SetBinding(VisualElement.IsVisibleProperty, "ZeroPriced");
            grid.Children.Add(freeLabel);

            // What is left to pay
            var owingHeadingLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.End,
                Style = (Style)FindResource("HeadingLabelStyle"),
                Text = Translate("TripListPageOwing"),
                VerticalTextAlignment = TextAlignment.End
            };
            // The Small font set directly on the label takes precedence over the style's setters.
            // Bottom alignment puts the heading just above the amount in the next row.
            Grid.SetRow(owingHeadingLabel, 1);
            Grid.SetColumn(owingHeadingLabel, 1);
            owingHeadingLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ZeroPriced", converter: (IValueConverter)FindResource("NegateBooleanConverter")));
            grid.Children.Add(owingHeadingLabel);

            var owingLabel = new Label
            {
                AutomationId = Translate("TripListPageItemOwing", "Automation"),
                Style = (Style)FindResource("CurrencyLabelStyle"),
                VerticalTextAlignment = TextAlignment.Start
            };
            // The amount spans rows 2 and 3 and aligns to the top, just below the heading.
            Grid.SetRow(owingLabel, 2);
            Grid.SetRowSpan(owingLabel, 2);
            Grid.SetColumn(owingLabel, 1);
            owingLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ZeroPriced", converter: (IValueConverter)FindResource("NegateBooleanConverter")));
            // The converter turns Owing into the text the label shows.
            owingLabel.SetBinding(Label.TextProperty, new Binding("Owing", converter: (IValueConverter)FindResource("CurrencyConverter")));
            grid.Children.Add(owingLabel);

            // Each call returns a new ViewCell around a new grid, so cells share no views.
            return new ViewCell { View = grid };
        }
    }
}
