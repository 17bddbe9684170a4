namespace BrineNo.Models.User
{
    /// <summary>
    /// The payer's name, sent with a transaction when it is prepared for payment.
    /// </summary>
    public class UserInfo
    {
        public string Title { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
