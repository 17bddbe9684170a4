/*
 * Shows the selected account through its own view model, and opens the switch-account view stored
 * in its bindable property whenever the whole view is tapped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.ViewModels.Payments;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectedAccountView : ContentView
    {
        public SelectedAccountView()
        {
            InitializeComponent();

            // Setting the context here stops this view from inheriting its parent's binding
            // context.
            BindingContext = new SelectedAccountViewModel();

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            // The switch-account view must be assigned before the first tap, since the handler
            // calls it directly.
            tapGestureRecognizer.Tapped += async (s, e) =>
            {
                await SwitchAccountView.ShowView();
            };

            GestureRecognizers.Add(tapGestureRecognizer);
        }

        public static readonly BindableProperty SwitchAccountViewProperty = BindableProperty.Create(
            nameof(SwitchAccountView), 
            typeof(SwitchAccountView), 
            typeof(SwitchAccountView), 
            propertyChanged: null);
        public SwitchAccountView SwitchAccountView
        {
            get => (SwitchAccountView)GetValue(SwitchAccountViewProperty);
            set => SetValue(SwitchAccountViewProperty, value);
        }
    }
}
