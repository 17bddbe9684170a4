using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    /// <summary>
    /// Entry with a caret tint colour and a border switch, both bindable so styles and triggers
    /// can set them.
    /// </summary>
    public class BaseEntry : Entry
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(BaseEntry), Color.Default);

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }

        public static readonly BindableProperty HasBorderProperty =
            BindableProperty.Create(nameof(HasBorder), typeof(bool), typeof(BaseEntry), true);

        public bool HasBorder
        {
            get => (bool)GetValue(HasBorderProperty);
            set => SetValue(HasBorderProperty, value);
        }
    }
}
