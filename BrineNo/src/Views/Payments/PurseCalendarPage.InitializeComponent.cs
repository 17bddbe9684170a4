/*
 * Builds the purse calendar in code. A failed-request view and the scrollable calendar swap
 * visibility on TapToRefreshAvailable. The header carries month navigation, attachments and
 * copy/paste of a week bound to CopiedWeek. WeeksList renders Weeks through the week template, and
 * weekday headings appear once the bound Days holds seven entries.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using BrineNo.Utility;
using System.Xml.XPath;

namespace BrineNo.Views.Payments
{
    public partial class PurseCalendarPage : Base.BaseContentPage
    {
        #region Controls
        /// <summary>
        /// Holds this page so the copied-week view can be given it as its ParentPage while the
        /// layout is built.
        /// </summary>
        private PurseCalendarPage CalendarPage;
        private ScrollView CalendarScrollView;
        private Base.BindableStackLayout WeeksList;
        private PurseCalendarKeyView KeyView;
        #endregion

        #region Functions
        private void InitializeComponent()
        {
            CalendarPage = this;
            CalendarScrollView = new ScrollView();
            WeeksList = new Base.BindableStackLayout();
            KeyView = new PurseCalendarKeyView();

            Resources = new ResourceDictionary
            {
                { "DayDisabled", Color.FromRgb(241, 241, 243) }
            };

            var negateBoolean = GetResource<IValueConverter>("NegateBooleanConverter");

            SetBinding(Page.TitleProperty, new Binding("PurseName", converter: GetResource<IValueConverter>("StringCaseConverter"), converterParameter: "U"));
            AutomationId = (string)new TranslateExtension { Resource = "Automation", Text = "PurseCalendarView" }.ProvideValue(null);

            var rootLayout = new StackLayout { Spacing = 0 };

            var failedConnectionPopup = new Base.FailedConnectionPopupView();
            failedConnectionPopup.SetBinding(BindableObject.BindingContextProperty, ".");
            rootLayout.Children.Add(failedConnectionPopup);

            var contentGrid = new Grid { RowSpacing = 0, VerticalOptions = LayoutOptions.FillAndExpand };
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = 50 });

            var failedRequestView = new Base.FailedRequestView();
            Grid.SetRowSpan(failedRequestView, 2);
            failedRequestView.SetBinding(BindableObject.BindingContextProperty, ".");
            failedRequestView.SetBinding(VisualElement.IsVisibleProperty, "TapToRefreshAvailable");
            contentGrid.Children.Add(failedRequestView);

            Grid.SetRow(CalendarScrollView, 0);
            CalendarScrollView.SetBinding(VisualElement.IsVisibleProperty, new Binding("TapToRefreshAvailable", converter: negateBoolean));
            CalendarScrollView.VerticalOptions = LayoutOptions.FillAndExpand;

            var scrollContent = new StackLayout();

            var calendarGrid = new Grid { Padding = new Thickness(8) };
            calendarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            calendarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            for (int column = 0; column < 8; column++)
                calendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Header: account name, month navigation, attachments and week copy/paste
            var headerGrid = new Grid { HorizontalOptions = LayoutOptions.FillAndExpand };
            Grid.SetRow(headerGrid, 0);
            Grid.SetColumn(headerGrid, 0);
            Grid.SetColumnSpan(headerGrid, 8);
            headerGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("TapToRefreshAvailable", converter: negateBoolean));
            for (int row = 0; row < 4; row++)
                headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var accountLabel = new Label
            {
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = GetResource<Style>("BaseHeaderLabelStyle"),
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(accountLabel, 0);
            Grid.SetColumnSpan(accountLabel, 3);
            accountLabel.SetBinding(Label.TextProperty, "AccountName");
            headerGrid.Children.Add(accountLabel);

            var previousMonthImage = new Image { HorizontalOptions = LayoutOptions.Start, Source = "ArrowLeft.png" };
            Grid.SetRow(previousMonthImage, 1);
            Grid.SetColumn(previousMonthImage, 0);
            previousMonthImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", converter: negateBoolean));
            var previousMonthTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            previousMonthTap.SetBinding(TapGestureRecognizer.CommandProperty, "PrevMonthCommand");
            previousMonthImage.GestureRecognizers.Add(previousMonthTap);
            headerGrid.Children.Add(previousMonthImage);

            var monthLabel = new Label
            {
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = GetResource<Style>("BaseHeaderLabelStyle"),
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(monthLabel, 1);
            Grid.SetColumn(monthLabel, 1);
            monthLabel.SetBinding(Label.TextProperty, new Binding("SelectedDate", converter: GetResource<IValueConverter>("DateTimeToStringConverter"), converterParameter: "MMMM yyyy"));
            headerGrid.Children.Add(monthLabel);

            var nextMonthImage = new Image { HorizontalOptions = LayoutOptions.End, Source = "ArrowRight.png" };
            Grid.SetRow(nextMonthImage, 1);
            Grid.SetColumn(nextMonthImage, 2);
            nextMonthImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", converter: negateBoolean));
            var nextMonthTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            nextMonthTap.SetBinding(TapGestureRecognizer.CommandProperty, "NextMonthCommand");
            nextMonthImage.GestureRecognizers.Add(nextMonthTap);
            headerGrid.Children.Add(nextMonthImage);

            var attachmentsButton = new Button
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false,
                Style = GetResource<Style>("PrimaryButtonStyle"),
                Text = "ATTACHMENTS"
            };
            Grid.SetRow(attachmentsButton, 2);
            Grid.SetColumnSpan(attachmentsButton, 3);
            attachmentsButton.SetBinding(Button.CommandProperty, "OpenAttachmentsCommand");
            var attachmentsTrigger = new DataTrigger(typeof(Button)) { Binding = new Binding("HasAttachments"), Value = "True" };
            attachmentsTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
            attachmentsButton.Triggers.Add(attachmentsTrigger);
            headerGrid.Children.Add(attachmentsButton);

            var orderingLayout = new StackLayout { Padding = new Thickness(5) };
            Grid.SetRow(orderingLayout, 3);
            Grid.SetColumnSpan(orderingLayout, 3);
            orderingLayout.SetBinding(VisualElement.IsVisibleProperty, "OrderingEnabled");

            var copyLayout = new FlexLayout { AlignItems = FlexAlignItems.Center, JustifyContent = FlexJustify.SpaceEvenly };
            var copyTrigger = new DataTrigger(typeof(FlexLayout))
            {
                Binding = new Binding("CopiedWeek", converter: GetResource<IValueConverter>("NullConverter")),
                Value = "True"
            };
            copyTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            copyLayout.Triggers.Add(copyTrigger);
            copyLayout.Children.Add(new Label { Text = Translate("PurseCalendarCopyOne") });
            copyLayout.Children.Add(new Image { Margin = new Thickness(5), HeightRequest = 25, Source = "Copy.png", WidthRequest = 25 });
            copyLayout.Children.Add(new Label { Text = Translate("PurseCalendarCopyTwo") });
            orderingLayout.Children.Add(copyLayout);

            var pasteLayout = new FlexLayout
            {
                AlignItems = FlexAlignItems.Center,
                HorizontalOptions = LayoutOptions.Center,
                JustifyContent = FlexJustify.SpaceEvenly
            };
            var pasteTrigger = new DataTrigger(typeof(FlexLayout))
            {
                Binding = new Binding("CopiedWeek", converter: GetResource<IValueConverter>("NullConverter")),
                Value = "False"
            };
            pasteTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            pasteLayout.Triggers.Add(pasteTrigger);

            var clearImage = new Image { Margin = new Thickness(5), HeightRequest = 25, Source = "Delete.png", WidthRequest = 25 };
            var clearTap = new TapGestureRecognizer();
            clearTap.SetBinding(TapGestureRecognizer.CommandProperty, "ClearCopiedWeek");
            clearImage.GestureRecognizers.Add(clearTap);
            pasteLayout.Children.Add(clearImage);

            var pasteTextLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            pasteTextLayout.Children.Add(new Label { Text = Translate("PurseCalendarPasteOne"), VerticalOptions = LayoutOptions.Center });
            pasteTextLayout.Children.Add(new Image { Margin = new Thickness(5), HeightRequest = 25, Source = "Paste.png", WidthRequest = 25 });
            pasteTextLayout.Children.Add(new Label { Text = Translate("PurseCalendarPasteTwo"), VerticalOptions = LayoutOptions.Center });
            pasteLayout.Children.Add(pasteTextLayout);

            var expandImage = new Image { Margin = new Thickness(10), HeightRequest = 25, Source = "ArrowRight.png", WidthRequest = 25 };
            var expandTrigger = new DataTrigger(typeof(Image)) { Binding = new Binding("CopiedWeekExpanded"), Value = "True" };
            expandTrigger.Setters.Add(new Setter { Property = Image.SourceProperty, Value = (ImageSource)"ArrowDown.png" });
            expandImage.Triggers.Add(expandTrigger);
            var expandTap = new TapGestureRecognizer();
            expandTap.SetBinding(TapGestureRecognizer.CommandProperty, "ToggleCopiedWeekExpanded");
            expandImage.GestureRecognizers.Add(expandTap);
            pasteLayout.Children.Add(expandImage);
            orderingLayout.Children.Add(pasteLayout);

            var copiedWeekFrame = new Frame
            {
                Margin = new Thickness(0, 10, 0, 20),
                BorderColor = GetResource<Color>("BrinenoLightBlue"),
                CornerRadius = 5,
                HasShadow = false
            };
            copiedWeekFrame.SetBinding(VisualElement.IsVisibleProperty, "CopiedWeekExpanded");
            var copiedWeekView = new PurseCalendarWeekView();
            copiedWeekView.SetBinding(BindableObject.BindingContextProperty, "CopiedWeek");
            copiedWeekView.ParentPage = CalendarPage;
            copiedWeekView.ReadOnly = true;
            copiedWeekFrame.Content = copiedWeekView;
            orderingLayout.Children.Add(copiedWeekFrame);

            headerGrid.Children.Add(orderingLayout);
            calendarGrid.Children.Add(headerGrid);

            // Weekday names, shown once the weeks carry seven days
            for (int day = 0; day < 7; day++)
            {
                var dayLabel = new Label { HorizontalTextAlignment = TextAlignment.Center };
                Grid.SetRow(dayLabel, 1);
                Grid.SetColumn(dayLabel, day + 1);
                var dayTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("BindingContext.Days.Count", source: WeeksList),
                    Value = "7"
                };
                dayTrigger.Setters.Add(new Setter
                {
                    Property = Label.TextProperty,
                    Value = new Binding($"BindingContext.Days[{day}].Name", source: WeeksList)
                });
                dayLabel.Triggers.Add(dayTrigger);
                calendarGrid.Children.Add(dayLabel);
            }

            scrollContent.Children.Add(calendarGrid);

            var busyIndicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.Center };
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
            busyIndicator.Style = GetResource<Style>("BaseActivityIndicatorStyle");
            busyIndicator.VerticalOptions = LayoutOptions.Center;
            scrollContent.Children.Add(busyIndicator);

            WeeksList.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", converter: negateBoolean));
            WeeksList.SetBinding(Base.BindableStackLayout.ItemsSourceProperty, "Weeks");
            WeeksList.VerticalOptions = LayoutOptions.FillAndExpand;
            WeeksList.SetValue(Base.BindableStackLayout.ItemTemplateProperty, new DataTemplate(LoadWeekTemplate));
            scrollContent.Children.Add(WeeksList);

            CalendarScrollView.Content = scrollContent;
            contentGrid.Children.Add(CalendarScrollView);

            Grid.SetRowSpan(KeyView, 2);
            KeyView.SetBinding(VisualElement.IsVisibleProperty, new Binding("TapToRefreshAvailable", converter: negateBoolean));
            contentGrid.Children.Add(KeyView);

            rootLayout.Children.Add(contentGrid);
            Content = rootLayout;
        }

        private static T GetResource<T>(string key)
        {
            // Throws if the key is missing or the resource has another type; the resource must
            // exist in the application dictionary before the page is built.
            return (T)Application.Current.Resources[key];
        }

        private static string Translate(string text)
        {
            // Resolves the text through TranslateExtension with no service provider.
            return (string)new TranslateExtension { Text = text }.ProvideValue(null);
        }

        #endregion
    }

}
