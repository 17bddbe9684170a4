// Stands in for the gateway's checkout address data: the countries the address picker offers and the parent's
// saved name and billing address (read for the checkout and settings address pages, saved from them; the name
// goes to the customer, so later log-in data carries it). Data: seed.json "basket".countries and .addresses.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class CheckoutAddressEndpoints
    {
        private const string Mobile = "/GatewayWebapp/data/mobile";

        private static readonly string[] AddressFields = { "addressLine1", "addressLine2", "city", "state", "postcode", "country" };

        public static void Map(WebApplication app)
        {
            app.MapGet(Mobile + "/countries", (HttpContext context, GatewayState state) =>
                GatewayServer.Authorized(context, state, null, customer =>
                    GatewayServer.Json(new JArray(Countries(state).Select(c => new JObject { ["code"] = c["code"], ["name"] = c["name"] })))));

            app.MapGet(Mobile + "/username/{username}/nameAndAddress", (HttpContext context, GatewayState state, string username) =>
                GatewayServer.Authorized(context, state, username, customer =>
                {
                    JObject saved = SavedAddress(state, customer);
                    return GatewayServer.Json(new JObject
                    {
                        ["userInfo"] = new JObject { ["title"] = customer["title"], ["firstName"] = customer["firstName"], ["lastName"] = customer["lastName"] },
                        ["address"] = saved == null ? null : saved["address"].DeepClone()
                    });
                }));

            app.MapPut(Mobile + "/username/{username}/nameAndAddress", async (HttpContext context, GatewayState state, string username) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                return GatewayServer.Authorized(context, state, username, customer => Save(state, customer, body));
            });
        }

        public static JArray Countries(GatewayState state)
        {
            return (JArray)state.Area("basket")["countries"];
        }

        private static JObject SavedAddress(GatewayState state, JObject customer)
        {
            return state.Area("basket")["addresses"].Cast<JObject>().FirstOrDefault(a => (int)a["userID"] == (int)customer["userID"]);
        }

        /// <summary>
        /// The name must be given; an address, when given, needs its first line, town, postcode and a known country.
        /// </summary>
        private static IResult Save(GatewayState state, JObject customer, JObject body)
        {
            JObject userInfo = body.GetValue("userInfo", StringComparison.OrdinalIgnoreCase) as JObject ?? new JObject();
            string firstName = GatewayServer.Text(userInfo, "firstName")?.Trim();
            string lastName = GatewayServer.Text(userInfo, "lastName")?.Trim();
            if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName))
            {
                return GatewayServer.Error("AddressPageRetry");
            }

            JObject address = null;
            if (body.GetValue("address", StringComparison.OrdinalIgnoreCase) is JObject given)
            {
                address = new JObject();
                foreach (string field in AddressFields)
                {
                    address[field] = GatewayServer.Text(given, field)?.Trim() ?? string.Empty;
                }

                address["country"] = ((string)address["country"]).ToUpperInvariant();
                if (((string)address["addressLine1"]).Length == 0 || ((string)address["city"]).Length == 0 || ((string)address["postcode"]).Length == 0
                    || !Countries(state).Any(c => (string)c["code"] == (string)address["country"]))
                {
                    return GatewayServer.Error("AddressPageRetry");
                }
            }

            customer["title"] = GatewayServer.Text(userInfo, "title")?.Trim() ?? string.Empty;
            customer["firstName"] = firstName;
            customer["lastName"] = lastName;
            if (address != null)
            {
                JObject saved = SavedAddress(state, customer);
                if (saved == null)
                {
                    ((JArray)state.Area("basket")["addresses"]).Add(new JObject { ["userID"] = customer["userID"], ["address"] = address });
                }
                else
                {
                    saved["address"] = address;
                }
            }

            return Results.NoContent();
        }
    }
}
