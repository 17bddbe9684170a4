namespace BrineNo.Models.User
{
    /// <summary>
    /// The pupil a link code belongs to.
    /// </summary>
    public class BasicAccountResponse
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// First and last name joined by a space; either part may be missing.
        /// </summary>
        public string FullName => string.Join(" ", new[] { FirstName, LastName }).Trim();
    }
}
