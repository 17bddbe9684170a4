using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    /// <summary>
    /// Marks an Entry as valid when its whole text looks like one e-mail address: something, "@",
    /// a domain with at least one dot, and no spaces, e.g. "parent@example.com". IsValid stays
    /// false until the text first changes.
    /// </summary>
    public class EmailAddressValidator : BindableBehavior<Entry>
    {
        static readonly BindablePropertyKey IsValidPropertyKey =
            BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(EmailAddressValidator), false);

        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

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
            IsValid = e.NewTextValue != null && EmailRegex.IsMatch(e.NewTextValue.Trim());
        }
    }
}
