using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    /// <summary>
    /// Marks a link code Entry as valid when it holds some text other than white space and at
    /// most MaxCodeLength characters. IsValid stays false until the text first changes.
    /// </summary>
    public class LinkCodeValidator : BindableBehavior<Entry>
    {
        const int MaxCodeLength = 25;

        static readonly BindablePropertyKey IsValidPropertyKey =
            BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(LinkCodeValidator), false);

        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidPropertyKey, value);
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.TextChanged += HandleTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.TextChanged -= HandleTextChanged;
        }

        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            IsValid = !string.IsNullOrWhiteSpace(e.NewTextValue) && e.NewTextValue.Trim().Length <= MaxCodeLength;
        }
    }
}
