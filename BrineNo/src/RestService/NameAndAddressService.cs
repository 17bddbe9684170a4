/*
 * Wraps three gateway calls used by the name and address form: loading the country list, reading
 * the stored name and address for a username, and saving them. Each call creates a new
 * RequestHandler. Only the username is substituted into the path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrineNo.Models;
using BrineNo.Models.Payments;

namespace BrineNo.RestService
{
    /// <summary>
    /// The parent's own name and postal address, as shown and saved by the name and address form,
    /// and the countries that form offers.
    /// </summary>
    public static class NameAndAddressService
    {
        private static readonly string NAME_AND_ADDRESS = @"/GatewayWebapp/data/mobile/username/{username}/nameAndAddress";
        /// <summary>
        /// This path has no placeholders, so it is passed to the request handler without an
        /// OnlinePathBuilder.
        /// </summary>
        private static readonly string COUNTRIES = @"/GatewayWebapp/data/mobile/countries";

        public static async Task<List<Country>> GetCountriesAsync()
        {
            return await new RequestHandler().SendRequestAsync<List<Country>>(COUNTRIES);
        }

        public static async Task<CheckoutData> GetNameAndAddressAsync(string username)
        {
            // The response is deserialised as CheckoutData, which carries both UserInfo and
            // Address.
            return await new RequestHandler().SendRequestAsync<CheckoutData>(
                new OnlinePathBuilder(NAME_AND_ADDRESS).SetPathVariable("username", username).Build());
        }

        /// <summary>
        /// The whole CheckoutData is sent with PUT. The response is read as object and discarded,
        /// so callers learn of failure only through exceptions.
        /// </summary>
        public static async Task UpdateNameAndAddressAsync(string username, CheckoutData nameAndAddress)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(NAME_AND_ADDRESS).SetPathVariable("username", username).Build(),
                nameAndAddress, RequestHandler.RequestType.PUT);
        }
    }
}
