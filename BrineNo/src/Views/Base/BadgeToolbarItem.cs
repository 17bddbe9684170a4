using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    public class BadgeToolbarItem : ToolbarItem
    {
        /// <summary>
        /// The default of 0 matches the plain-icon case, so no badge is shown until a value above
        /// zero is assigned.
        /// </summary>
        public static readonly BindableProperty BadgeValueProperty = BindableProperty.Create("BadgeValue", typeof(int), typeof(BadgeToolbarItem), 0, BindingMode.TwoWay, propertyChanged: OnBadgeValueChanged);

        public string IconName { get; set; }

        public int MaxValue { get; set; }

        public int BadgeValue
        {
            get => (int)GetValue(BadgeValueProperty);
            set => SetValue(BadgeValueProperty, value);
        }

        /// <summary>
        /// Runs for a value set here or through a binding. The icon is only recomputed when the value
        /// changes, so assigning the current value again leaves the icon as it is.
        /// </summary>
        private static void OnBadgeValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var item = (BadgeToolbarItem)bindable;
            var value = (int)newValue;
            string iconSource;
            // For example, with IconName "cart" and MaxValue 9, a value of 3 gives
            // "cart3.png" and 12 gives "cartPlus.png".
            if (value <= 0)
            {
                iconSource = $"{item.IconName}.png";
            }
            else if (value > item.MaxValue)
            {
                iconSource = $"{item.IconName}Plus.png";
            }
            else
            {
                iconSource = $"{item.IconName}{value}.png";
            }

            // The icon change is queued to the main thread so the value can be set from any
            // thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                item.SetValue(MenuItem.IconImageSourceProperty, iconSource);
            });
            item.SetValue(MenuItem.TextProperty, item.IconName);
        }
    }
}
