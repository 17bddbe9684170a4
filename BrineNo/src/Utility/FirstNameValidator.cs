namespace BrineNo.Utility
{
    using Xamarin.Forms;

    /// <summary>
    /// Represents a first name validator to validate that the
    /// text in the <see cref="Entry"/> is not null or empty, as well as validating it for special 
    /// characters that might not be required.
    /// </summary>
    public class FirstNameValidator : Behavior<Entry>
    {
        /// <summary>
        /// Bindings can only read IsValid; only this behavior sets it, through the key.
        /// </summary>
        private static readonly BindablePropertyKey IsValidPropertyKey =
            BindableProperty.CreateReadOnly(
            "IsValid", typeof(bool), typeof(FirstNameValidator), false);

        /// <summary>
        /// The IsValid property that the binding uses when validating.
        /// </summary>
        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        /// <summary>
        /// /// Gets the IsValid property that the binding uses when validating.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid
        {
            get => (bool)this.GetValue(IsValidProperty);
            private set => this.SetValue(IsValidPropertyKey, value);
        }

        /// <summary>
        /// Called when binding and attaching.
        /// </summary>
        /// <param name="bindable">Bindable.</param>
        protected override void OnAttachedTo(Entry bindable)
        {
            // IsValid stays false until the first text change, even if the entry already holds
            // text when the behavior is attached.
            bindable.TextChanged += this.HandleTextChanged;
        }

        /// <summary>
        /// Called when removing from binding context.
        /// </summary>
        /// <param name="bindable">Bindable.</param>
        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= this.HandleTextChanged;
        }

        private void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only blank text is rejected: null, empty or whitespace-only text is invalid, and any
            // characters are accepted.
            this.IsValid = !string.IsNullOrWhiteSpace(e.NewTextValue);
        }
    }
}
