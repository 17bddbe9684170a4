namespace BrineNo.Models.User
{
    /// <summary>
    /// A link code with the school and pupil it belongs to. Scanned QR codes carry this as JSON,
    /// and linking an account posts it.
    /// </summary>
    public class LinkCodeRequest
    {
        public string LinkCode { get; set; }

        public string SchoolName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
