/*
 * Builds in code the group header and item templates for a grouped list of meeting slots, then
 * binds the page to a view model made from the site and meeting ids. Each row is a two-column grid
 * holding a Left and a Right slot frame. Data triggers on each slot's Status switch the frame
 * style and label colour. Tapping a frame runs the page view model's BookCommand, with a parameter
 * computed by a multi-binding converter. Resources are looked up on the page first, then on the
 * application.
 */
using System;
using BrineNo.Models.ParentsEvening;
using BrineNo.ViewModels.ParentsEvening;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MultiBinding = BrineNo.Utility.MultiBinding;
using IMultiValueConverter = BrineNo.Interfaces.IMultiValueConverter;

namespace BrineNo.Views.ParentsEvening
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentsEveningMeetingGridPage : BaseContentPage
    {
        public ParentsEveningMeetingGridPage(int siteId, int meetingId)
        {
            // InitializeComponent creates the named MeetingList element, so it must run before the
            // templates below are assigned to it.
            InitializeComponent();

            MeetingList.GroupHeaderTemplate = new DataTemplate(() =>
            {
                var cell = new ViewCell();

                var layout = new StackLayout
                {
                    Padding = new Thickness(0, 10),
                    BackgroundColor = (Color)App.Current.Resources["ListViewGroupHeadingBackgroundColor"]
                };

                var label = new Label
                {
                    Margin = new Thickness(20, 0),
                    Style = (Style)App.Current.Resources["BaseHeaderLabelStyle"],
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = (Color)App.Current.Resources["ListViewGroupHeadingTextColor"],
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // The group's GroupName is passed through the converter with a .NET date format
                // parameter; if the converter applies it under an English culture, a Tuesday 5
                // March reads "Tue 5 March".
                label.SetBinding(Label.TextProperty, new Binding(path: "GroupName", converter: (IValueConverter)App.Current.Resources["DateTimeToStringConverter"], converterParameter: "ddd d MMMM"));

                layout.Children.Add(label);
                cell.View = layout;

                return cell;
            });
            MeetingList.ItemTemplate = new DataTemplate(LoadMeetingSlotTemplate);

            // Bindings built with source: this read "BindingContext." paths, so they resolve
            // against this view model rather than the row item.
            BindingContext = new ParentsEveningMeetingGridViewModel(siteId, meetingId);
        }

        /// <summary>
        /// Called by the item DataTemplate for every row, so each row gets its own grid, frames,
        /// gestures and triggers.
        /// </summary>
        internal object LoadMeetingSlotTemplate()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.GestureRecognizers.Add(new TapGestureRecognizer());

            var leftFrame = CreateSlotFrame("Left", 0, "BindingContext.FirstParentsEveningMeeting");
            leftFrame.CornerRadius = 10f;
            leftFrame.HasShadow = false;
            grid.Children.Add(leftFrame);

            // Column 1 shows the row's Right slot next to the Left slot in column 0.
            grid.Children.Add(CreateSlotFrame("Right", 1, "BindingContext.SecondParentsEveningMeeting"));

            return new ViewCell { View = grid };
        }

        /// <summary>
        /// Shared builder for both columns: side is the row item's property name ("Left" or
        /// "Right"), and meetingPath is the page view model's meeting for that column.
        /// </summary>
        private Frame CreateSlotFrame(string side, int column, string meetingPath)
        {
            var frame = new Frame
            {
                Margin = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Style = (Style)FindStaticResource("BookedFrameStyle")
            };
            Grid.SetColumn(frame, column);
            frame.SetBinding(VisualElement.IsVisibleProperty,
                new Binding(side, converter: (IValueConverter)FindStaticResource("NullConverter")));

            var tap = new TapGestureRecognizer();
            // The row's binding context is the slot item, so the command is taken from the page's
            // view model through source: this.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.BookCommand", source: this));

            var slotBinding = new MultiBinding
            {
                Converter = (IMultiValueConverter)FindStaticResource("ParentsEveningSlotConverter")
            };
            // The converter receives the four values in the order they are added: summary, column
            // meeting, slot, date.
            slotBinding.Bindings.Add(new Binding("BindingContext.ParentsEveningSummary", source: this));
            slotBinding.Bindings.Add(new Binding(meetingPath, source: this));
            // With no source, these two bindings resolve against the row item.
            slotBinding.Bindings.Add(new Binding(side));
            slotBinding.Bindings.Add(new Binding("TimeSlotDate"));
            // ProvideValue is called by hand with a target naming the tap gesture and its
            // CommandParameterProperty. This supplies the context the multi-binding would
            // otherwise get from XAML. The returned binding is then applied on the next line.
            var parameterBinding = slotBinding.ProvideValue(
                new SlotTargetProvider(tap, TapGestureRecognizer.CommandParameterProperty));
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, parameterBinding);
            frame.GestureRecognizers.Add(tap);

            frame.Triggers.Add(CreateStatusTrigger(typeof(Frame), side, BookingAvailability.Available, VisualElement.StyleProperty, "AvailableFrameStyle"));
            frame.Triggers.Add(CreateStatusTrigger(typeof(Frame), side, BookingAvailability.Unavailable, VisualElement.StyleProperty, "UnavailableFrameStyle"));
            frame.Triggers.Add(CreateStatusTrigger(typeof(Frame), side, BookingAvailability.Conflicted, VisualElement.StyleProperty, "ConflictedFrameSyle"));

            var label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                Style = (Style)FindStaticResource("BaseHeaderLabelStyle"),
                TextColor = (Color)FindStaticResource("WhiteTextColor"),
                VerticalTextAlignment = TextAlignment.Center
            };
            // Binds to the slot's FormattedDisplay, e.g. "Left.FormattedDisplay" for column 0.
            label.SetBinding(Label.TextProperty, side + ".FormattedDisplay");

            label.Triggers.Add(CreateStatusTrigger(typeof(Label), side, BookingAvailability.Available, Label.TextColorProperty, "BrinenoMediumBlue"));
            label.Triggers.Add(CreateStatusTrigger(typeof(Label), side, BookingAvailability.Unavailable, Label.TextColorProperty, "BrinenoRed"));
            label.Triggers.Add(CreateStatusTrigger(typeof(Label), side, BookingAvailability.Conflicted, Label.TextColorProperty, "BrinenoOrange"));

            frame.Content = label;
            return frame;
        }

        private DataTrigger CreateStatusTrigger(Type targetType, string side, BookingAvailability status, BindableProperty property, string resourceKey)
        {
            // The setter applies while side.Status equals the given status and is undone when it
            // differs. The resource value is looked up once, when the trigger is created.
            var trigger = new DataTrigger(targetType)
            {
                Binding = new Binding(side + ".Status"),
                Value = status
            };
            trigger.Setters.Add(new Setter { Property = property, Value = FindStaticResource(resourceKey) });
            return trigger;
        }

        private object FindStaticResource(string key)
        {
            // Page-level Resources may be null; in that case, or when the key is absent, the
            // lookup falls through to the application dictionary.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Minimal service provider for ProvideValue. It answers only IProvideValueTarget, with
        /// itself, and returns null for every other service type.
        /// </summary>
        private sealed class SlotTargetProvider : IServiceProvider, IProvideValueTarget
        {
            public SlotTargetProvider(object targetObject, object targetProperty)
            {
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}
