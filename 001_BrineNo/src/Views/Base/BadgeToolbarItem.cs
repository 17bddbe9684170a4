using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    public class BadgeToolbarItem : ToolbarItem
    {
        /// <summary>
        /// The default of 0 matches the plain-icon case, so no badge is shown until a value above
        /// zero is assigned.
        /// </summary>
        private static BindableProperty BadgeValueProperty = BindableProperty.Create("BadgeValue", typeof(int), typeof(BadgeToolbarItem), 0, BindingMode.TwoWay);

        public string IconName { get; set; }

        public int MaxValue { get; set; }

        public int BadgeValue
        {
            get => (int)GetValue(BadgeValueProperty);
            set
            {
                // The icon is only recomputed when the value changes through this setter, so
                // assigning the current value again leaves the icon as it is.
                if (value != BadgeValue)
                {
                    SetValue(BadgeValueProperty, value);
                    string iconSource;
                    // For example, with IconName "cart" and MaxValue 9, a value of 3 gives
                    // "cart3.png" and 12 gives "cartPlus.png".
                    if (value <= 0)
                    {
                        iconSource = $"{IconName}.png";
                    }
                    else if (value > MaxValue)
                    {
                        iconSource = $"{IconName}Plus.png";
                    }
                    else
                    {
                        iconSource = $"{IconName}{value}.png";
                    }

                    // The icon change is queued to the main thread so the setter can be called
                    // from any thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        SetValue(MenuItem.IconImageSourceProperty, iconSource);
                    });
                    SetValue(MenuItem.TextProperty, IconName);
                }
            }
        }
    }
}
