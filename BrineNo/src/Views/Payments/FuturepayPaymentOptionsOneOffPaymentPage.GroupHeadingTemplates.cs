/*
 * Builds the list cells for grouped payment options: a one-unit transparent spacer cell and a
 * heading cell that shows each group's name, centered on a padded dark-blue strip. Colors and
 * styles are looked up in the page's resources first, then in the application's.
 */
using Xamarin.Forms;

namespace BrineNo.Views.Payments
{
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : Base.BaseContentPage
    {
        private object CreateSpacerCell()
        {
            var spacer = new BoxView();
            var cell = new ViewCell();
            spacer.BackgroundColor = Color.Transparent;
            spacer.HeightRequest = 1d;
            spacer.WidthRequest = 1d;
            cell.View = spacer;
            return cell;
        }

        private object CreateGroupHeaderCell()
        {
            var heading = new Label();
            var layout = new StackLayout();
            var cell = new ViewCell();
            layout.Padding = new Thickness(20d);
            layout.BackgroundColor = (Color)FindTemplateResource("BrinenoDarkBlue");
            heading.HorizontalOptions = LayoutOptions.Center;
            heading.HorizontalTextAlignment = TextAlignment.Center;
            heading.Style = (Style)FindTemplateResource("HeadingLabelStyle");
            // The binding resolves against the cell's BindingContext, so each group object must
            // expose GroupName.
            heading.SetBinding(Label.TextProperty, "GroupName");
            heading.TextColor = (Color)FindTemplateResource("WhiteTextColor");
            heading.VerticalTextAlignment = TextAlignment.Center;
            layout.Children.Add(heading);
            cell.View = layout;
            return cell;
        }

        private object FindTemplateResource(string key)
        {
            // A key defined on the page overrides an application-wide one of the same name.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }
            // The application dictionary's indexer throws when the key is absent there too.
            return Application.Current.Resources[key];
        }
    }
}
