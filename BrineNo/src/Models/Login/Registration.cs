namespace BrineNo.Models.Login
{
    /// <summary>
    /// The registration form, posted as the body of a registration request.
    /// </summary>
    public class Registration
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string EmailAddress { get; set; }

        public string Password { get; set; }

        public string LinkCode { get; set; }
    }
}
