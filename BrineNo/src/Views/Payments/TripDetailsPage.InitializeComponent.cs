/*
 * Builds the trip details page in code: it creates the controls, registers four named ones and
 * keeps them in fields, binds the rest to the binding context, and adds the pay, trip-action and
 * consent views last to the grid's single cell, so they sit above the details.
 */
using System.Reflection;
using Xamarin.Forms;

namespace BrineNo.Views.Payments {
    
    
    /// <summary>
    /// TripDetailsPage
    /// </summary>
    public partial class TripDetailsPage : BrineNo.Views.Base.BaseContentPage {
        
        private TripDetailsPage DetailsPage;
        private QuickPayView QuickPayView;
        private TripActionView TripActionView;
        private ConsentActionView ConsentActionView;

        private void InitializeComponent() {
            const string dateFormat = "dd/MM/yyyy";

            var failedConnectionPopupView = new BrineNo.Views.Base.FailedConnectionPopupView();
            var retryRequestPopupView = new BrineNo.Views.Base.RetryRequestPopupView();
            var failedRequestView = new BrineNo.Views.Base.FailedRequestView();
            var indicator = new ActivityIndicator();
            var tripAvailabilityLabel = new Label();
            var descriptionLabel = new Label();
            var dateHeadingRow = new StackLayout();
            var dateHeadingLabel = new Label();
            var addToCalendarLayout = new StackLayout();
            var tapGestureRecognizer = new TapGestureRecognizer();
            var calendarImage = new Image();
            var addToCalendarLabel = new Label();
            var singleDateLabel = new Label();
            var dateRangeLayout = new StackLayout();
            var startDateLabel = new Label();
            var toLabel = new Label();
            var endDateLabel = new Label();
            var paymentScheduleHeadingLabel = new Label();
            var paymentScheduleLayout = new BrineNo.Views.Base.BindableStackLayout();
            var requirementsHeadingLabel = new Label();
            var checkBoxLayout = new BrineNo.Views.Base.BindableStackLayout();
            var consentLayout = new StackLayout();
            var consentHeadingLabel = new Label();
            var consentStatusLayout = new StackLayout();
            var consentImage = new Image();
            var consentLabel = new Label();
            var consentDateLabel = new Label();
            var contentLayout = new StackLayout();
            var scrollView = new ScrollView();
            var tripQuickActions = new TripQuickActions();
            var detailsLayout = new StackLayout();
            var quickPayView = new QuickPayView();
            var tripActionView = new TripActionView();
            var consentActionView = new ConsentActionView();
            var grid = new Grid();
            var rootLayout = new StackLayout();

            var nameScope = global::Xamarin.Forms.Internals.NameScope.GetNameScope(this) ?? new global::Xamarin.Forms.Internals.NameScope();
            global::Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("DetailsPage", this);
            if (StyleId == null) StyleId = "DetailsPage";
            nameScope.RegisterName("QuickPayView", quickPayView);
            if (quickPayView.StyleId == null) quickPayView.StyleId = "QuickPayView";
            nameScope.RegisterName("TripActionView", tripActionView);
            if (tripActionView.StyleId == null) tripActionView.StyleId = "TripActionView";
            nameScope.RegisterName("ConsentActionView", consentActionView);
            if (consentActionView.StyleId == null) consentActionView.StyleId = "ConsentActionView";
            DetailsPage = this;
            this.QuickPayView = quickPayView;
            this.TripActionView = tripActionView;
            this.ConsentActionView = consentActionView;

            var negateBooleanConverter = (IValueConverter)GetStaticResource("NegateBooleanConverter");
            var dateTimeToStringConverter = (IValueConverter)GetStaticResource("DateTimeToStringConverter");

            rootLayout.Spacing = 0;
            rootLayout.VerticalOptions = LayoutOptions.FillAndExpand;

            failedConnectionPopupView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
            failedConnectionPopupView.VerticalOptions = LayoutOptions.Start;
            rootLayout.Children.Add(failedConnectionPopupView);

            retryRequestPopupView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
            retryRequestPopupView.VerticalOptions = LayoutOptions.Start;
            rootLayout.Children.Add(retryRequestPopupView);

            grid.VerticalOptions = LayoutOptions.FillAndExpand;

            failedRequestView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
            failedRequestView.SetBinding(VisualElement.IsVisibleProperty, new Binding("TapToRefreshAvailable"));
            failedRequestView.VerticalOptions = LayoutOptions.FillAndExpand;
            grid.Children.Add(failedRequestView);

            indicator.HorizontalOptions = LayoutOptions.Center;
            indicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("DoneInitialLoad", converter: negateBooleanConverter));
            indicator.Style = (Style)GetStaticResource("BaseActivityIndicatorStyle");
            indicator.VerticalOptions = LayoutOptions.Center;
            grid.Children.Add(indicator);

            detailsLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("DoneInitialLoad"));
            detailsLayout.Spacing = 0;
            detailsLayout.VerticalOptions = LayoutOptions.FillAndExpand;

            scrollView.Padding = new Thickness(20);
            scrollView.VerticalOptions = LayoutOptions.FillAndExpand;

            contentLayout.Spacing = 15;

            tripAvailabilityLabel.AutomationId = "TripAvailability";
            tripAvailabilityLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            tripAvailabilityLabel.IsVisible = false;
            tripAvailabilityLabel.LineBreakMode = LineBreakMode.WordWrap;
            tripAvailabilityLabel.Style = (Style)GetStaticResource("BaseLabelStyle");
            tripAvailabilityLabel.TextColor = (Color)GetStaticResource("BrinenoRed");
            tripAvailabilityLabel.VerticalTextAlignment = TextAlignment.Center;
            var limitedAvailabilityTrigger = new MultiTrigger(typeof(Label));
            limitedAvailabilityTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("Trip.OnTrip"), Value = "False" });
            limitedAvailabilityTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("Trip.LimitedAvailability"), Value = "True" });
            limitedAvailabilityTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("Trip.Unavailable"), Value = "False" });
            limitedAvailabilityTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
            limitedAvailabilityTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = Translate("TripListPageLimitedAvailability") });
            tripAvailabilityLabel.Triggers.Add(limitedAvailabilityTrigger);
            var unavailableTrigger = new MultiTrigger(typeof(Label));
            unavailableTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("Trip.OnTrip"), Value = "False" });
            unavailableTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("Trip.LimitedAvailability"), Value = "False" });
            unavailableTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("Trip.Unavailable"), Value = "True" });
            unavailableTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
            unavailableTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = Translate("TripListPageUnavailable") });
            tripAvailabilityLabel.Triggers.Add(unavailableTrigger);
            contentLayout.Children.Add(tripAvailabilityLabel);

            AutomationProperties.SetIsInAccessibleTree(descriptionLabel, true);
            descriptionLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            descriptionLabel.HorizontalOptions = LayoutOptions.Fill;
            descriptionLabel.SetBinding(Label.TextProperty, new Binding("TripDetails.Description"));
            descriptionLabel.TextColor = (Color)GetStaticResource("BrinenoDarkBlue");
            descriptionLabel.VerticalOptions = LayoutOptions.Fill;
            contentLayout.Children.Add(descriptionLabel);

            dateHeadingRow.Orientation = StackOrientation.Horizontal;

            AutomationProperties.SetIsInAccessibleTree(dateHeadingLabel, true);
            dateHeadingLabel.Style = (Style)GetStaticResource("HeadingLabelStyle");
            dateHeadingLabel.Text = (string)Translate("TripDetailsPageDateHeading");
            var datesHeadingTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("Trip.DatesMatch"), Value = "False" };
            datesHeadingTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = Translate("TripDetailsPageDatesHeading") });
            dateHeadingLabel.Triggers.Add(datesHeadingTrigger);
            dateHeadingRow.Children.Add(dateHeadingLabel);

            addToCalendarLayout.HorizontalOptions = LayoutOptions.EndAndExpand;
            addToCalendarLayout.Orientation = StackOrientation.Horizontal;
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("AddToCalendarCommand"));
            addToCalendarLayout.GestureRecognizers.Add(tapGestureRecognizer);

            calendarImage.Aspect = Aspect.AspectFit;
            calendarImage.HorizontalOptions = LayoutOptions.End;
            calendarImage.Source = ImageSource.FromFile("Calendar.png");
            calendarImage.WidthRequest = 20;
            addToCalendarLayout.Children.Add(calendarImage);

            AutomationProperties.SetIsInAccessibleTree(addToCalendarLabel, true);
            addToCalendarLabel.HorizontalOptions = LayoutOptions.End;
            addToCalendarLabel.Text = (string)Translate("TripDetailsPageAddToCalendar");
            addToCalendarLabel.TextColor = (Color)GetStaticResource("BrinenoGrey");
            addToCalendarLayout.Children.Add(addToCalendarLabel);

            dateHeadingRow.Children.Add(addToCalendarLayout);
            contentLayout.Children.Add(dateHeadingRow);

            singleDateLabel.SetBinding(BrineNo.Utility.AutomationIdBinding.AutomationIdProperty, new Binding("Trip.StartDate", converter: dateTimeToStringConverter, converterParameter: dateFormat, stringFormat: (string)Translate("TripDetailsPageDate", "Automation")));
            singleDateLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Trip.DatesMatch"));
            singleDateLabel.Style = (Style)GetStaticResource("BaseLabelStyle");
            singleDateLabel.SetBinding(Label.TextProperty, new Binding("Trip.StartDate", converter: dateTimeToStringConverter, converterParameter: dateFormat));
            contentLayout.Children.Add(singleDateLabel);

            dateRangeLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Trip.DatesMatch", converter: negateBooleanConverter));
            dateRangeLayout.Orientation = StackOrientation.Horizontal;

            startDateLabel.SetBinding(BrineNo.Utility.AutomationIdBinding.AutomationIdProperty, new Binding("Trip.StartDate", converter: dateTimeToStringConverter, converterParameter: dateFormat, stringFormat: (string)Translate("TripDetailsPageStartDate", "Automation")));
            startDateLabel.Style = (Style)GetStaticResource("BaseLabelStyle");
            startDateLabel.SetBinding(Label.TextProperty, new Binding("Trip.StartDate", converter: dateTimeToStringConverter, converterParameter: dateFormat));
            dateRangeLayout.Children.Add(startDateLabel);

            toLabel.Style = (Style)GetStaticResource("BaseLabelStyle");
            toLabel.Text = (string)Translate("MiscTo");
            dateRangeLayout.Children.Add(toLabel);

            endDateLabel.SetBinding(BrineNo.Utility.AutomationIdBinding.AutomationIdProperty, new Binding("Trip.EndDate", converter: dateTimeToStringConverter, converterParameter: dateFormat, stringFormat: (string)Translate("TripDetailsPageEndDate", "Automation")));
            endDateLabel.Style = (Style)GetStaticResource("BaseLabelStyle");
            endDateLabel.SetBinding(Label.TextProperty, new Binding("Trip.EndDate", converter: dateTimeToStringConverter, converterParameter: dateFormat));
            dateRangeLayout.Children.Add(endDateLabel);

            contentLayout.Children.Add(dateRangeLayout);

            AutomationProperties.SetIsInAccessibleTree(paymentScheduleHeadingLabel, true);
            paymentScheduleHeadingLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("TripDetails.HasPaymentSchedule"));
            paymentScheduleHeadingLabel.Style = (Style)GetStaticResource("HeadingLabelStyle");
            paymentScheduleHeadingLabel.Text = (string)Translate("TripDetailsPagePaymentScheduleHeading");
            contentLayout.Children.Add(paymentScheduleHeadingLabel);

            paymentScheduleLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("TripDetails.HasPaymentSchedule"));
            paymentScheduleLayout.SetBinding(BrineNo.Views.Base.BindableStackLayout.ItemsSourceProperty, new Binding("TripDetails.PaymentSchedules"));
            var paymentScheduleLoader = new PaymentScheduleDataTemplate();
            var paymentScheduleTemplate = new DataTemplate(paymentScheduleLoader.LoadDataTemplate);
            paymentScheduleLoader.parentValues = new object[] { paymentScheduleTemplate, paymentScheduleLayout, contentLayout, scrollView, detailsLayout, grid, rootLayout, this };
            paymentScheduleLoader.root = this;
            paymentScheduleLayout.SetValue(BrineNo.Views.Base.BindableStackLayout.ItemTemplateProperty, paymentScheduleTemplate);
            contentLayout.Children.Add(paymentScheduleLayout);

            AutomationProperties.SetIsInAccessibleTree(requirementsHeadingLabel, true);
            requirementsHeadingLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowCheckboxes"));
            requirementsHeadingLabel.Style = (Style)GetStaticResource("HeadingLabelStyle");
            requirementsHeadingLabel.Text = (string)Translate("TripDetailsPageTripRequirementsHeading");
            contentLayout.Children.Add(requirementsHeadingLabel);

            checkBoxLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowCheckboxes"));
            checkBoxLayout.SetBinding(BrineNo.Views.Base.BindableStackLayout.ItemsSourceProperty, new Binding("TripDetails.CheckBoxes"));
            var checkBoxLoader = new CheckBoxDataTemplate();
            var checkBoxTemplate = new DataTemplate(checkBoxLoader.LoadDataTemplate);
            checkBoxLoader.parentValues = new object[] { checkBoxTemplate, checkBoxLayout, contentLayout, scrollView, detailsLayout, grid, rootLayout, this };
            checkBoxLoader.root = this;
            checkBoxLayout.SetValue(BrineNo.Views.Base.BindableStackLayout.ItemTemplateProperty, checkBoxTemplate);
            contentLayout.Children.Add(checkBoxLayout);

            consentLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowConsent"));

            AutomationProperties.SetIsInAccessibleTree(consentHeadingLabel, true);
            consentHeadingLabel.Style = (Style)GetStaticResource("HeadingLabelStyle");
            consentHeadingLabel.Text = (string)Translate("TripDetailsPageConsentHeading");
            consentLayout.Children.Add(consentHeadingLabel);

            consentStatusLayout.Orientation = StackOrientation.Horizontal;

            consentImage.HeightRequest = 20;
            consentImage.Source = ImageSource.FromFile("RequiredRed.png");
            consentImage.VerticalOptions = LayoutOptions.Center;
            var consentImageTrigger = new DataTrigger(typeof(Image)) { Binding = new Binding("Trip.ConsentGiven"), Value = "true" };
            consentImageTrigger.Setters.Add(new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("ValidationPass.png") });
            consentImage.Triggers.Add(consentImageTrigger);
            consentStatusLayout.Children.Add(consentImage);

            AutomationProperties.SetIsInAccessibleTree(consentLabel, true);
            consentLabel.Text = (string)Translate("TripDetailsPageConsentRequired");
            consentLabel.TextColor = (Color)GetStaticResource("BrinenoDarkBlue");
            var consentLabelTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("Trip.ConsentGiven"), Value = "true" };
            consentLabelTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = Translate("TripDetailsPageConsentProvided") });
            consentLabel.Triggers.Add(consentLabelTrigger);
            consentStatusLayout.Children.Add(consentLabel);

            AutomationProperties.SetIsInAccessibleTree(consentDateLabel, true);
            consentDateLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Trip.ConsentGiven"));
            consentDateLabel.Style = (Style)GetStaticResource("BaseLabelStyle");
            consentDateLabel.SetBinding(Label.TextProperty, new Binding("Trip.ConsentGivenDate", converter: dateTimeToStringConverter, converterParameter: dateFormat));
            consentStatusLayout.Children.Add(consentDateLabel);

            consentLayout.Children.Add(consentStatusLayout);
            contentLayout.Children.Add(consentLayout);

            scrollView.Content = contentLayout;
            detailsLayout.Children.Add(scrollView);

            tripQuickActions.Margin = new Thickness(10);
            tripQuickActions.SetBinding(BindableObject.BindingContextProperty, new Binding("TripActions"));
            tripQuickActions.VerticalOptions = LayoutOptions.End;
            detailsLayout.Children.Add(tripQuickActions);

            grid.Children.Add(detailsLayout);
            grid.Children.Add(quickPayView);
            grid.Children.Add(tripActionView);
            grid.Children.Add(consentActionView);
            rootLayout.Children.Add(grid);

            Content = rootLayout;
        }

        /// <summary>
        /// A key in the page's own Resources wins over the application's resource with the same
        /// key.
        /// </summary>
        private object GetStaticResource(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        private static object Translate(string text, string resource = null) {
            var extension = new BrineNo.Utility.TranslateExtension();
            if (resource != null)
                extension.Resource = resource;
            extension.Text = text;
            return extension.ProvideValue(null);
        }
    }
}
