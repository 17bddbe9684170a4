using System;
using System.Threading.Tasks;
using BrineNo.Models;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;

namespace BrineNo.Views.Payments
{
    /// <summary>
    /// Slide-up panel for one shop item: modifiers, quantity or price, and add to basket. The
    /// layout is built in StockItemActionView.InitializeComponent.cs.
    /// </summary>
    public partial class StockItemActionView
    {
        private Xamarin.Forms.BoxView StockItemActionViewBackground;
        private Xamarin.Forms.Grid StockItemActionViewContent;

        public StockItemActionView()
        {
            InitializeComponent();
            BindingContext = new StockItemActionViewModel(this);
            // Hidden until ShowView, which makes it visible and slides the panel up.
            IsVisible = false;
        }

        public void SetProductDetails(ProductListItem productDetails)
        {
            ((StockItemActionViewModel)BindingContext).Initialize(productDetails);
        }

        public void SetReloadProducts(Func<Task> reloadProducts)
        {
            ((StockItemActionViewModel)BindingContext).ReloadProductsAsync = reloadProducts;
        }

        public void Initialize()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Parks the panel one parent height down in 1 ms, so it starts off-screen.
                StockItemActionViewContent.TranslateTo(0, ((View)Parent).Height, 1);
            });
        }

        public async Task ShowView()
        {
            IsVisible = true;
            await StockItemActionViewContent.TranslateTo(0, Y + 1, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            await StockItemActionViewContent.TranslateTo(0, Y + StockItemActionViewContent.Height, 300, Easing.CubicOut);
            IsVisible = false;
        }

        /// <summary>
        /// Loader of the modifier row template, called by InitializeComponent's DataTemplate for
        /// each row.
        /// </summary>
        class ModifierTemplate
        {
            internal object[] parentValues;
            internal StockItemActionView root;

            internal object LoadDataTemplate() => root.CreateModifierCell();
        }
    }
}
