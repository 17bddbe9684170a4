/*
 * Binds the basket page to a view model given its BasketEdit view, and makes the back button close
 * that view while it is shown instead of leaving.
 */
using System;

using BrineNo.ViewModels.Base;
using BrineNo.ViewModels.Payments;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BasketPage
    {
        public BasketPage()
        {
            InitializeComponent();

            // InitializeComponent must run first, since it creates BasketEdit.
            BindingContext = new BasketViewModel(BasketEdit);
        }

        protected override bool OnBackButtonPressed()
        {
            if (BasketEdit.IsVisible)
            {
                // The hide is queued rather than awaited because the override must return at once;
                // returning true consumes the back press.
                Device.BeginInvokeOnMainThread(async() =>
                {
                    await BasketEdit.HideView();
                });
            }
            else
            {
                // False lets normal back navigation proceed.
                return false;
            }

            return true;
        }
    }
}
