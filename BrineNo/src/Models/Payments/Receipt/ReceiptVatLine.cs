namespace BrineNo.Models.Payments.Receipt
{
    /// <summary>
    /// The VAT of one VAT code on a receipt: VatRate is a percentage, VatAmount is in pence.
    /// </summary>
    public class ReceiptVatLine
    {
        public string VatCode { get; set; }

        public decimal VatRate { get; set; }

        public int VatAmount { get; set; }
    }
}
