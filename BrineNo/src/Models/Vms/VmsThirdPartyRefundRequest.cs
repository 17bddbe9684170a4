namespace BrineNo.Models.Vms
{
    /// <summary>
    /// A request to refund RefundAmount (pence) from a purse (ItemId) of an account.
    /// </summary>
    public class VmsThirdPartyRefundRequest
    {
        public int AccountId { get; set; }

        public int ItemId { get; set; }

        public int RefundAmount { get; set; }

        public int SiteCustomerId { get; set; }
    }
}
