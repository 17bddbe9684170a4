/*
 * Holds one ItemDetails for a details page, with the item's name in upper case as title, so Name
 * must not be null.
 */
using Xamarin.Forms;
using BrineNo.ViewModels.Base;
using BrineNo.Models.Payments;

namespace BrineNo.ViewModels.Payments
{
    public class ItemDetailsViewModel : BaseViewModel
    {
        public ItemDetailsViewModel(ItemDetails item)
        {
            Item = item;
            PageTitle = Item.Name.ToUpper();
        }

        #region MEMBERS
        public ItemDetails Item { get; set; }
        #endregion
    }
}
