using BrineNo.Helpers;
using BrineNo.Models.ParentsEvening;
using BrineNo.Utility.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.ParentsEvening
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentsEveningMeetingGridPage : Base.BaseContentPage
    {
        public ParentsEveningMeetingGridPage()
        {
            __InitComponentRuntime();

            // The factory runs once per cell, so each row gets its own layout and label rather
            // than sharing one view instance.
            MeetingList.ItemTemplate = new DataTemplate(() =>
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
                // "ddd d MMMM" turns the date in GroupName into text like "Mon 5 March". The
                // resource cast throws if the converter key is missing or holds another type, and
                // the same applies to the style and colour lookups above.
                label.SetBinding(Label.TextProperty, new Binding(path: "GroupName", converter: (IValueConverter)App.Current.Resources["DateTimeToStringConverter"], converterParameter: "ddd d MMMM"));

                layout.Children.Add(label);
                cell.View = layout;

                return cell;
            });
        }
    }
}
