using System.Threading.Tasks;
using BrineNo.Interfaces;
using BrineNo.Models.Payments;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    /// <summary>
    /// Slide-up panel in which the parent asks for a refund from a purse.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuickRefundView : ContentView, IActionView
    {
        public QuickRefundView()
        {
            InitializeComponent();
            BindingContext = new QuickRefundViewModel(this);
            // Hidden until ShowView, which makes it visible and slides the panel up.
            IsVisible = false;
        }

        public void SetPurse(PurseListItem purse)
        {
            ((QuickRefundViewModel)BindingContext).Initialize(purse);
        }

        public void Initialize()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Parks the panel one parent height down in 1 ms, so it starts off-screen.
                QuickRefundContent.TranslateTo(0, ((View)Parent).Height, 1);
            });
        }

        public async Task ShowView()
        {
            IsVisible = true;
            await QuickRefundContent.TranslateTo(0, Y + 1, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            await QuickRefundContent.TranslateTo(0, Y + QuickRefundContent.Height, 300, Easing.CubicOut);
            IsVisible = false;
        }
    }
}
