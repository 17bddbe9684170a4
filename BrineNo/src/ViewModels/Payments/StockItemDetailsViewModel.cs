/*
 * Detail view model for a product item: it hands the item to ItemDetailsViewModel and keeps that
 * same object as StockItem.
 */
using BrineNo.Models;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class StockItemDetailsViewModel : ItemDetailsViewModel
    {

        public StockItemDetailsViewModel(ProductListItem stockItem) : base(stockItem)
        {
            StockItem = stockItem;
        }

        public ProductListItem StockItem
        {
            get;
            set;
        }
    }    
}
