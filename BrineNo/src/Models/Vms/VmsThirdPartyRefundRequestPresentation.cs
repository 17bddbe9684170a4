namespace BrineNo.Models.Vms
{
    /// <summary>
    /// A refund request as the gateway recorded it. The app only checks that the request was
    /// accepted and reads none of these.
    /// </summary>
    public class VmsThirdPartyRefundRequestPresentation
    {
        public int AccountId { get; set; }

        public int ItemId { get; set; }

        public int RefundAmount { get; set; }

        public int SiteCustomerId { get; set; }
    }
}
