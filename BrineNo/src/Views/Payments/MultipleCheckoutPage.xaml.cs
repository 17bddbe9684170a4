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

			// BasketList is a XAML-named element, so it only exists after InitializeComponent;
			// this must follow it.
			this.BindingContext = new MultipleCheckoutViewModel(this.BasketList);
		}
    }
}
