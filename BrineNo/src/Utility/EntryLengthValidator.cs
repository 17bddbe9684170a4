namespace BrineNo.Utility
{
    using Xamarin.Forms;

    /// <summary>
    /// Represents an entry length validator to validate the maximum
    /// length of the text in a <see cref="Entry"/>.
    /// </summary>
    public class EntryLengthValidator : Behavior<Entry>
    {
        /// <summary>
        /// The maximum length property.
        /// </summary>
        public static readonly BindableProperty MaxLengthProperty =
            BindableProperty.Create("MaxLength", typeof(int), typeof(EntryLengthValidator), null);
        
        /// <summary>
        /// Gets or sets the maximum length.
        /// </summary>
        /// <value>The maximum length.</value>
        public int MaxLength
        {
            get => (int)this.GetValue(MaxLengthProperty);
            set => this.SetValue(MaxLengthProperty, value);
        }

        /// <summary>
        /// Called when binding and attaching.
        /// </summary>
        /// <param name="bindable">Bindable.</param>
        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            // The same handler instance is removed in OnDetachingFrom.
            bindable.TextChanged += this.OnEntryTextChanged;
        }

        /// <summary>
        /// Called when removing from binding context.
        /// </summary>
        /// <param name="bindable">Bindable.</param>
        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= this.OnEntryTextChanged;
        }

        /// <summary>
        /// Raises the entry text changed event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">The text changed event arguments.</param>
        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            var entry = (Entry)sender;
            // Clearing the text is always allowed. A change longer than MaxLength is undone, so
            // with MaxLength 4, pasting "12345" over "123" restores "123". Restoring raises
            // TextChanged again, and that call stops because the text then fits.
            if (!string.IsNullOrEmpty(e.NewTextValue) && entry.Text.Length > this.MaxLength)
            {
                entry.Text = e.OldTextValue;
            }
        }
    }
}
