/*
 * Code-behind that loads the page's compiled XAML layout, then binds it to a new
 * recurring-payments list view model.
 */
using BrineNo.ViewModels.Settings.PayAgreements;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace BrineNo.Views.Settings.PayAgreements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecurringPaymentsListPage : BaseContentPage
    {
        public RecurringPaymentsListPage()
        {
            InitializeComponent();
            // Each page instance creates its own view model instance.
            this.BindingContext = new RecurringPaymentsListViewModel();
        }
    }
}
