/*
 * Exposes a purse to a payment history page, passing it to the item details base and using its
 * upper-cased name as the page title.
 */
using BrineNo.Models.Payments;
using BrineNo.Resources.Messages;
using System;

namespace BrineNo.ViewModels.Payments
{
    public class PursePaymentHistoryViewModel : ItemDetailsViewModel
    {
        public PursePaymentHistoryViewModel (PurseListItem purse) : base(purse)
        {
            Purse = purse;
            PageTitle = purse.Name.ToUpper();            
        }

        public PurseListItem Purse { get; set; }
    }
}
