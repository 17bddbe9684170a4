using System;
using System.Threading.Tasks;
using BrineNo.Interfaces;
using BrineNo.Models;
using BrineNo.Utility;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TripActionView : ContentView, IActionView
    {
        // A value set from markup or a binding skips the property setter, so the view model gets
        // it here.
        public static readonly BindableProperty QuickPayViewProperty = BindableProperty.Create("QuickPayView", typeof(QuickPayView), typeof(TripActionView), null, BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => ((TripActionViewModel)((TripActionView)bindable).BindingContext).QuickPayView = (QuickPayView)newValue);

        public TripActionView()
        {
            InitializeComponent();
            // QuickPayView and ConsentActionView are still unset here, so the view model gets
            // their defaults; the properties push the real views later when XAML or a caller
            // assigns them.
            BindingContext = new TripActionViewModel() { ActionView = this, QuickPayView = QuickPayView, ConsentActionView = ConsentActionView };
            IsVisible = false;
        }

        public QuickPayView QuickPayView
        {
            get { return (QuickPayView)GetValue(QuickPayViewProperty); }
            // The property's change callback forwards the value to the view model, which holds its
            // own reference.
            set
            {
                SetValue(QuickPayViewProperty, value);
            }
        }

        public void SetTripDetails(TripListItem tripListItem)
        {
            ((TripActionViewModel)BindingContext).Initialize(tripListItem);
        }

        public static readonly BindableProperty ConsentActionViewProperty = BindableProperty.Create("ConsentActionView", typeof(ConsentActionView), typeof(TripActionView), null, BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => ((TripActionViewModel)((TripActionView)bindable).BindingContext).ConsentActionView = (ConsentActionView)newValue);

        public ConsentActionView ConsentActionView
        {
            get { return (ConsentActionView)GetValue(ConsentActionViewProperty); }
            set
            {
                SetValue(ConsentActionViewProperty, value);
            }
        }

        public void Initialize()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Runs on the main thread so Parent has been laid out; moving the content down by
                // the parent's height starts it off-screen, and the 1 ms duration makes this
                // effectively instant.
                TripActionViewContent.TranslateTo(0, ((View)Parent).Height, 1);
            });
        }

        public async Task ShowView()
        {
            // Made visible before animating, since the slide-in cannot be seen while the view is
            // hidden.
            IsVisible = true;
            await TripActionViewContent.TranslateTo(0, Y + 1, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            await TripActionViewContent.TranslateTo(0, Y + TripActionViewContent.Height, 300, Easing.CubicOut);
            // Hidden only after the slide-out finishes, so the panel does not vanish
            // mid-animation.
            IsVisible = false;
        }
    }
}
