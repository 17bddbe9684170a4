namespace BrineNo.Models.User
{
    /// <summary>
    /// Answer of the token endpoints. AccessToken is a JWT.
    /// </summary>
    public class AccessRefreshTokenResponse
    {
        public string AccessToken { get; set; }
    }
}
