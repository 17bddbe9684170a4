using System.Threading.Tasks;

namespace BrineNo.RestService
{
    public static class UtilityService
    {
        private static readonly string PING = @"/GatewayWebapp/data/mobile/ping";

        /// <summary>
        /// An authenticated request that does nothing, so the rememberMeKey is fresh (and a
        /// revoked one is replaced through RequestHandler's 401 handling) before the key is used
        /// elsewhere, e.g. by a download.
        /// </summary>
        public static async Task CheckAuthenticatedPing()
        {
            await new RequestHandler().SendRequestAsync<object>(PING);
        }
    }
}
