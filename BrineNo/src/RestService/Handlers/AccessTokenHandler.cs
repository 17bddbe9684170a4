/*
 * Attaches a bearer token to every request that passes through this handler, then hands the
 * request on to the next handler in the chain. The token is read from the account's stored
 * properties. When none is stored, or the stored JWT's expiry has passed, a new one is fetched
 * through RequestHandler and written back to secure storage. A token refreshed this way is reused
 * by later requests until it expires too.
 */
using BrineNo.Models.User;
using BrineNo.Resources;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;


namespace BrineNo.RestService.Handlers
{
    public class AccessTokenHandler : DelegatingHandler
    {
        /// <summary>
        /// Must be assigned before any request that needs a new token, since the refresh path calls
        /// it directly.
        /// </summary>
        public RequestHandler RequestHandler { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            //Get the log-in credentials from the account store
            Xamarin.Auth.Account account = await SecureAccountStorage.GetStoredCredentials();
            // A missing key and an empty stored value are both treated as having no token.
            string accessToken = account.Properties.ContainsKey("AccessToken") ? account.Properties["AccessToken"] : null;

            //Generate a new access token if none initially stored.
            if (string.IsNullOrEmpty(accessToken))
            {
                AccessRefreshTokenResponse tokens = await RequestHandler.CreateAccessTokenCredentialsAsync();
                // The new token is saved under the current username and stored password so
                // following requests read it instead of fetching again.
                await RestService.SecureAccountStorage.StoreAccessTokenAsync(account.Username, account.Properties[AppConstants.STORAGE_PASSWORD], tokens.AccessToken);
                accessToken = tokens.AccessToken;
            }
            //check if it has expired and create a new one if so
            else
            {
                JwtSecurityTokenHandler jwtReader = new JwtSecurityTokenHandler();
                JwtSecurityToken tokenJson = jwtReader.ReadJwtToken(accessToken);

                // ValidTo is compared in UTC, and a token whose expiry equals the current instant
                // already counts as expired.
                if (tokenJson.ValidTo <= System.DateTime.UtcNow)
                {
                    AccessRefreshTokenResponse tokens = await RequestHandler.CreateAccessTokenCredentialsAsync();
                    await RestService.SecureAccountStorage.StoreAccessTokenAsync(account.Username, account.Properties[AppConstants.STORAGE_PASSWORD], tokens.AccessToken);
                    accessToken = tokens.AccessToken;
                }
            }

            // Whatever token was chosen overwrites any Authorization header the caller set.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return await base.SendAsync(request, cancellationToken);
        }

    }
}
