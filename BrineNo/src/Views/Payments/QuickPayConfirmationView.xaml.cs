using System.Threading.Tasks;
using BrineNo.Interfaces;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    /// <summary>
    /// Slide-up panel shown after quick pay adds an item to the basket: go to the basket or carry
    /// on here.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuickPayConfirmationView : ContentView, IActionView
    {
        /// <summary>
        /// With popStack, going to the basket also removes the page this view sits on.
        /// </summary>
        public QuickPayConfirmationView(bool popStack)
        {
            InitializeComponent();
            BindingContext = new QuickPayConfirmationViewModel(this, popStack);
            IsVisible = false;
        }

        public void Initialize()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Parks the panel one parent height down in 1 ms, so it starts off-screen.
                QuickPayConfirmationContent.TranslateTo(0, ((View)Parent).Height, 1);
            });
        }

        public async Task ShowView()
        {
            IsVisible = true;
            await QuickPayConfirmationContent.TranslateTo(0, Y + 1, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            await QuickPayConfirmationContent.TranslateTo(0, Y + QuickPayConfirmationContent.Height, 300, Easing.CubicOut);
            IsVisible = false;
        }
    }
}
