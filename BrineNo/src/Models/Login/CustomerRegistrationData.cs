namespace BrineNo.Models.Login
{
    /// <summary>
    /// The outcome of a registration. On success CustomerLoginData holds the new (or existing)
    /// parent; otherwise ErrorMessage says why it failed.
    /// </summary>
    public class CustomerRegistrationData
    {
        public bool IsRegistrationSuccessful { get; set; }

        /// <summary>
        /// True when a new login was created, false when the link code was added to an existing
        /// one.
        /// </summary>
        public bool IsNewUser { get; set; }

        public string ErrorMessage { get; set; }

        public CustomerLoginData CustomerLoginData { get; set; }
    }
}
