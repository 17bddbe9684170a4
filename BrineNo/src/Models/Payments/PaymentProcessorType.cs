namespace BrineNo.Models.Payments
{
    /// <summary>
    /// Explicit values are not contiguous. Keep each number fixed, because the numbers, not the
    /// positions, identify a processor.
    /// </summary>
    public enum PaymentProcessorType
    {
        Worldpay = 1,
        Oblalin = 2,
        Bradelio = 3,
        Velnonix = 7,
        WORLDPAYREMOTEADMIN = 8,
        Daldetor = 9,
        Clearwater = 10,
        Dalrerel = 11,
        CalretroXpay = 12,
        VMS = 13,
        /// <summary>
        /// The FuturePay-capable processor, whose checkout offers payment options; it is the same
        /// processor as WORLDPAYREMOTEADMIN.
        /// </summary>
        PocketPointsWithFuturePay = WORLDPAYREMOTEADMIN,
    }
}
