namespace BrineNo.Models.User
{
    /// <summary>
    /// Body of the token request.
    /// </summary>
    public class LoginRequest
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
