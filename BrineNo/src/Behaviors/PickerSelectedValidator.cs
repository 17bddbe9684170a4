/*
 * Publishes whether the attached Picker has a selection as a read-only bindable IsValid, updated
 * on every SelectedIndexChanged between attach and detach.
 */
using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    public class PickerSelectedValidator : BindableBehavior<Picker>
    {
        static readonly BindablePropertyKey IsValidPropertyKey =
            BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(PickerSelectedValidator), false);

        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        public bool IsValid
        {
            get => (bool) GetValue(IsValidProperty);
            private set => SetValue(IsValidPropertyKey, value);
        }

        protected override void OnAttachedTo(Picker bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.SelectedIndexChanged += HandleSelectedIndexChanged;
        }

        void HandleSelectedIndexChanged(object sender, System.EventArgs e)
        {
            // SelectedIndex is -1 when nothing is chosen, so any index from 0 up counts as valid;
            // until the first change arrives, IsValid keeps its default false.
            IsValid = (sender as Picker).SelectedIndex >= 0;
        }

        protected override void OnDetachingFrom(Picker bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.SelectedIndexChanged -= HandleSelectedIndexChanged;
        }
    }
}
