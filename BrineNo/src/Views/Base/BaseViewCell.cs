/*
 * A ViewCell subclass adding one bindable property, SelectedBackgroundColor, which binds two-way
 * and defaults to Color.Default when no colour is set.
 */
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    public class BaseViewCell : ViewCell
    {
        public static readonly BindableProperty SelectedBackgroundColorProperty =
            BindableProperty.Create(nameof(SelectedBackgroundColor), typeof(Color), typeof(BaseViewCell), Color.Default, BindingMode.TwoWay);

        public Color SelectedBackgroundColor
        {
            get => (Color)GetValue(SelectedBackgroundColorProperty);
            set => SetValue(SelectedBackgroundColorProperty, value);
        }

        public BaseViewCell()
        {
        }
    }
}
