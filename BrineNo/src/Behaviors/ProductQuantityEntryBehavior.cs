/*
 * Keeps an Entry's text a whole number between MinimumAmount and MaximumAmount, which default to 1
 * and 10. Each change is clamped or rejected as it arrives, and empty text is allowed while
 * editing. On Completed or Unfocused, empty text is replaced by MinimumAmount.
 */
using System;
using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    public class ProductQuantityEntryBehavior : Behavior<Entry>
    {
        public int MinimumAmount { get; set; } = 1;
        public int MaximumAmount { get; set; } = 10;

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.Completed += HandleCompleted;
            bindable.Unfocused += HandleCompleted;
            bindable.TextChanged += HandleTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.Completed -= HandleCompleted;
            bindable.Unfocused -= HandleCompleted;
            bindable.TextChanged -= HandleTextChanged;

        }

        void HandleCompleted(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty((sender as Entry).Text))
            {
                (sender as Entry).Text = MinimumAmount.ToString();
            }
        }

        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text passes through unchanged, letting the field be cleared; it is filled in
            // when editing completes.
            if (!string.IsNullOrEmpty(e.NewTextValue))
            {
                // Text that doesn't parse as an int, such as "abc" or "1.5", is replaced by the
                // previous text.
                if (int.TryParse(e.NewTextValue, out int result))
                {
                    // With the defaults, "25" becomes "10", "0" or "-3" becomes "1", and "07"
                    // becomes "7".
                    if (result < MinimumAmount)
                    {
                        result = MinimumAmount;
                    }
                    else if (result > MaximumAmount)
                    {
                        result = MaximumAmount;
                    }

                    (sender as Entry).Text = result.ToString();
                }
                else
                {
                    (sender as Entry).Text = e.OldTextValue;
                }

            }
        }
    }

}
