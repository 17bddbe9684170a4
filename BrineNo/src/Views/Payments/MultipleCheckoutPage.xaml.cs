using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Resources;
using BrineNo.Views.Base;
using BrineNo.ViewModels.Payments;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultipleCheckoutPage : BaseContentPage
    {
        public MultipleCheckoutPage()
		{
			InitializeComponent();

			// BasketList is made by InitializeComponent, so it only exists after that call;
			// this must follow it.
			this.BindingContext = new MultipleCheckoutViewModel(this.BasketList);
		}
    }
}
