using System.Threading.Tasks;
using BrineNo.Interfaces;
using BrineNo.Models.Payments;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;

namespace BrineNo.Views.Payments
{
    public partial class BasketEditView : ContentView, IActionView
    {
        /// <summary>
        /// Starts hidden so the panel never flashes on screen before Initialize and ShowView have
        /// positioned it.
        /// </summary>
        public BasketEditView()
        {
            InitializeComponent();

            IsVisible = false;

            // The view model receives this view as its IActionView, so its commands can call
            // ShowView and HideView back.
            BindingContext = new BasketEditViewModel(this);
        }

        public void SetTransactionItem(TransactionItem transactionItem)
        {
            ((BasketEditViewModel)BindingContext).TransactionItemDetails = transactionItem;
        }

        /// <summary>
        /// Needs Parent already set and laid out; a duration of 1 ms moves the content below the
        /// parent's bottom edge almost at once.
        /// </summary>
        public void Initialize()
        {
            // Hide the edit view on initialization
            EditBasketViewContent.TranslateTo(0, ((View)Parent).Height, 1);
        }

        /// <summary>
        /// Show this view
        /// </summary>
        /// <returns></returns>
        public async Task ShowView()
        {
            // Change the visibility
            IsVisible = true;
            // Perform the animation
            await EditBasketViewContent.TranslateTo(0, Y + 1, 300, Easing.CubicOut);
        }

        /// <summary>
        /// Hide this view
        /// </summary>
        /// <returns></returns>
        public async Task HideView()
        {
            // Perform the animation
            await EditBasketViewContent.TranslateTo(0, Y + EditBasketViewContent.Height, 300, Easing.CubicOut);
            // Change the visibility
            IsVisible = false;
        }
    }
}
