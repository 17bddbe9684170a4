/*
 * Builds a page showing one stock item, bound to a new details view model, with the basket toolbar
 * item added.
 */
using BrineNo.Models;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using BrineNo.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StockItemDetailsPage
    {
        public StockItemDetailsPage (ProductListItem stockItem)
        {
            InitializeComponent();

            // Set after InitializeComponent so the XAML bindings resolve against this view model.
            BindingContext = new StockItemDetailsViewModel(stockItem);

            ToolbarItems.Add(GlobalResources.Instance.BasketToolbarItem);
        }
    }
}
