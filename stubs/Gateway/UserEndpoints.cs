// Stands in for the gateway's user area: log-in data, lock info, registration with a link code, verification
// and password-reset e-mails (recorded in user.sentEmails, not sent), joined accounts, site info, device tokens,
// ping, help links and access tokens. Data: seed.json "user" (customers, sites, pupils, linkCodes, helpLinks).
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class UserEndpoints
    {
        public const string InvalidLinkCode = "ErrorCustomerInvalidLinkCode";
        public const string MissingRegistrationDetails = "ErrorCustomerMissingRegistrationDetails";
        public const string EmailAlreadyRegistered = "ErrorCustomerEmailAlreadyRegistered";

        private const string Mobile = "/GatewayWebapp/data/mobile";

        public static void Map(WebApplication app)
        {
            app.MapGet(Mobile + "/username/{username}/customerLoginData", (HttpContext context, GatewayState state, string username) =>
                GatewayServer.Authorized(context, state, username, customer => GatewayServer.Json(CustomerLoginData(state, customer))));

            app.MapGet(Mobile + "/username/{username}/lockInfo", (GatewayState state, string username) =>
            {
                JObject customer = state.FindCustomer(username);
                bool locked = customer != null && GatewayState.IsLocked(customer);
                return GatewayServer.Json(new JObject
                {
                    ["locked"] = locked,
                    ["loginLockEnd"] = locked ? customer["loginLockEnd"] : null,
                    ["failedLoginAttempts"] = customer == null ? 0 : (int?)customer["failedLoginAttempts"] ?? 0
                });
            });

            app.MapPost(Mobile + "/register", async (HttpContext context, GatewayState state) => Register(state, await GatewayServer.ReadBodyAsync(context)));

            app.MapPost(Mobile + "/username/{username}/verificationEmail", (GatewayState state, string username) =>
            {
                JObject customer = state.FindCustomer(username);
                if (customer != null)
                {
                    RecordEmail(state, "verification", customer);
                }

                return Results.NoContent();
            });

            app.MapPost(Mobile + "/passwordReset", (GatewayState state, string username) =>
            {
                JObject customer = state.FindCustomer(username);
                if (customer != null)
                {
                    RecordEmail(state, "passwordReset", customer);
                }

                return Results.NoContent();
            });

            app.MapGet(Mobile + "/username/{username}/joinedAccounts", (HttpContext context, GatewayState state, string username) =>
                GatewayServer.Authorized(context, state, username, customer => GatewayServer.Json(JoinedAccounts(state, customer))));

            app.MapGet("/GatewayWebapp/data/sites/{siteID:int}/mobile/siteInfo", (HttpContext context, GatewayState state, int siteID) =>
                GatewayServer.Authorized(context, state, null, customer =>
                {
                    JObject site = Site(state, siteID);
                    return site == null ? Results.NotFound() : GatewayServer.Json(site);
                }));

            app.MapPost(Mobile + "/username/{username}/devices/firebase", (HttpContext context, GatewayState state, string username, string deviceName, string token) =>
                GatewayServer.Authorized(context, state, username, customer => StoreDevice(customer, "firebase", deviceName, token, null)));

            app.MapPost(Mobile + "/username/{username}/devices/aws", (HttpContext context, GatewayState state, string username, string deviceName, string token, int deviceType) =>
                GatewayServer.Authorized(context, state, username, customer => StoreDevice(customer, "aws", deviceName, token, deviceType)));

            app.MapDelete(Mobile + "/username/{username}/devices", (HttpContext context, GatewayState state, string username) =>
                GatewayServer.Authorized(context, state, username, customer =>
                {
                    customer["devices"] = new JArray();
                    return Results.NoContent();
                }));

            // Without any credentials the ping only tells that the server answers (the app's server choice).
            app.MapGet(Mobile + "/ping", (HttpContext context, GatewayState state) =>
                !context.Request.Headers.ContainsKey("Authorization") && !context.Request.Headers.ContainsKey("rememberMeKey")
                    ? Results.NoContent()
                    : GatewayServer.Authorized(context, state, null, customer => Results.NoContent()));

            app.MapGet(Mobile + "/helpLinks", (GatewayState state) =>
                GatewayServer.Json(new JArray(HelpLinks(state).Select(HelpLink))));

            app.MapGet(Mobile + "/helpLinks/{linkName}", (GatewayState state, string linkName) =>
            {
                JObject link = HelpLinks(state).FirstOrDefault(l => string.Equals((string)l["name"], linkName, StringComparison.OrdinalIgnoreCase));
                return link == null ? Results.NotFound() : GatewayServer.Json(HelpLink(link));
            });

            app.MapPost("/GatewayWebapp/data/auth/token", async (HttpContext context, GatewayState state) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                JObject customer = state.CheckPassword(GatewayServer.Text(body, "username"), GatewayServer.Text(body, "password"));
                if (customer == null)
                {
                    return Results.Unauthorized();
                }

                return GatewayServer.Json(new JObject
                {
                    ["accessToken"] = state.IssueAccessToken(customer, TimeSpan.FromHours(1)),
                    ["refreshToken"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                });
            });

            app.MapPost("/GatewayWebapp/data/auth/token/shortLived", (HttpContext context, GatewayState state) =>
                GatewayServer.Authorized(context, state, null, customer =>
                    GatewayServer.Json(new JObject { ["accessToken"] = state.IssueAccessToken(customer, TimeSpan.FromMinutes(5)) })));
        }

        public static JObject Site(GatewayState state, int siteID)
        {
            return state.Area("user")["sites"].Cast<JObject>().FirstOrDefault(s => (int)s["siteID"] == siteID);
        }

        public static JObject Pupil(GatewayState state, int siteID, int accountID)
        {
            return state.Area("user")["pupils"].Cast<JObject>().FirstOrDefault(p => (int)p["siteID"] == siteID && (int)p["accountID"] == accountID);
        }

        /// <summary>
        /// The customer's own user at a site: { siteID, siteUserID, siteCustomerID }, or null.
        /// </summary>
        public static JObject SiteLink(JObject customer, int siteID)
        {
            return customer["siteLinks"].Cast<JObject>().FirstOrDefault(l => (int)l["siteID"] == siteID);
        }

        public static JObject CustomerLoginData(GatewayState state, JObject customer)
        {
            return new JObject
            {
                ["userID"] = customer["userID"],
                ["title"] = customer["title"],
                ["firstName"] = customer["firstName"],
                ["lastName"] = customer["lastName"],
                ["activated"] = customer["activated"],
                ["joinedAccountData"] = JoinedAccounts(state, customer)
            };
        }

        /// <summary>
        /// The pupils joined to the customer, as the app's JoinedAccountData.
        /// </summary>
        public static JArray JoinedAccounts(GatewayState state, JObject customer)
        {
            JArray result = new JArray();
            foreach (JObject joined in customer["joinedAccounts"].Cast<JObject>())
            {
                int siteID = (int)joined["siteID"];
                JObject pupil = Pupil(state, siteID, (int)joined["accountID"]);
                JObject site = Site(state, siteID);
                JObject link = SiteLink(customer, siteID);
                bool disabled = (bool?)pupil["disabled"] ?? false;
                result.Add(new JObject
                {
                    ["accountID"] = pupil["accountID"],
                    ["siteID"] = siteID,
                    ["siteUserID"] = link["siteUserID"],
                    ["siteCustomerID"] = link["siteCustomerID"],
                    ["formattedName"] = pupil["firstName"] + " " + pupil["lastName"],
                    ["schoolName"] = site["siteName"],
                    ["formattedSchoolName"] = site["siteName"],
                    ["statusText"] = pupil["statusText"] ?? "",
                    ["availableForSelection"] = !disabled && (bool)site["active"],
                    ["disabled"] = disabled
                });
            }

            return result;
        }

        /// <summary>
        /// Joins the link code's pupil to the customer (giving the customer a user at that site if needed) and uses
        /// the code up. Returns null, or the error code when the code is unknown, used or its pupil already joined.
        /// </summary>
        public static string LinkByCode(GatewayState state, JObject customer, string code)
        {
            JObject linkCode = state.Area("user")["linkCodes"].Cast<JObject>()
                .FirstOrDefault(c => string.Equals((string)c["code"], code?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (linkCode == null || linkCode["usedByUserID"]?.Type == JTokenType.Integer)
            {
                return InvalidLinkCode;
            }

            int siteID = (int)linkCode["siteID"];
            int accountID = (int)linkCode["accountID"];
            JArray joined = (JArray)customer["joinedAccounts"];
            if (joined.Any(j => (int)j["siteID"] == siteID && (int)j["accountID"] == accountID))
            {
                return InvalidLinkCode;
            }

            if (SiteLink(customer, siteID) == null)
            {
                JObject[] allLinks = state.Customers.SelectMany(c => c["siteLinks"]).Cast<JObject>().ToArray();
                ((JArray)customer["siteLinks"]).Add(new JObject
                {
                    ["siteID"] = siteID,
                    ["siteUserID"] = allLinks.Select(l => (int)l["siteUserID"]).DefaultIfEmpty(0).Max() + 1,
                    ["siteCustomerID"] = allLinks.Select(l => (int)l["siteCustomerID"]).DefaultIfEmpty(0).Max() + 1
                });
            }

            joined.Add(new JObject { ["siteID"] = siteID, ["accountID"] = accountID });
            linkCode["usedByUserID"] = customer["userID"];
            return null;
        }

        /// <summary>
        /// Registration: a new e-mail makes a new, not yet activated customer (and records a verification e-mail);
        /// a known e-mail with its right password links the code's pupil to that customer.
        /// </summary>
        private static IResult Register(GatewayState state, JObject body)
        {
            string firstName = GatewayServer.Text(body, "firstName")?.Trim();
            string lastName = GatewayServer.Text(body, "lastName")?.Trim();
            string email = GatewayServer.Text(body, "emailAddress")?.Trim();
            string password = GatewayServer.Text(body, "password");
            string code = GatewayServer.Text(body, "linkCode");
            if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(code))
            {
                return GatewayServer.Error(MissingRegistrationDetails);
            }

            JObject customer = state.FindCustomer(email);
            bool isNewUser = customer == null;
            if (isNewUser)
            {
                customer = new JObject
                {
                    ["userID"] = state.Customers.Select(c => (int)c["userID"]).DefaultIfEmpty(0).Max() + 1,
                    ["username"] = email,
                    ["password"] = password,
                    ["title"] = "",
                    ["firstName"] = firstName,
                    ["lastName"] = lastName,
                    ["activated"] = false,
                    ["failedLoginAttempts"] = 0,
                    ["loginLockEnd"] = null,
                    ["siteLinks"] = new JArray(),
                    ["joinedAccounts"] = new JArray(),
                    ["devices"] = new JArray()
                };
            }
            else if (state.CheckPassword(email, password) == null)
            {
                return GatewayServer.Error(EmailAlreadyRegistered);
            }

            string error = LinkByCode(state, customer, code);
            if (error != null)
            {
                return GatewayServer.Error(error);
            }

            if (isNewUser)
            {
                state.Customers.Add(customer);
                RecordEmail(state, "verification", customer);
            }

            return GatewayServer.Json(new JObject
            {
                ["isRegistrationSuccessful"] = true,
                ["isNewUser"] = isNewUser,
                ["errorMessage"] = null,
                ["customerLoginData"] = CustomerLoginData(state, customer)
            });
        }

        public static void RecordEmail(GatewayState state, string kind, JObject customer)
        {
            ((JArray)state.Area("user")["sentEmails"]).Add(new JObject
            {
                ["kind"] = kind,
                ["to"] = customer["username"],
                ["userID"] = customer["userID"],
                ["sent"] = DateTime.UtcNow.ToString("o")
            });
        }

        private static IResult StoreDevice(JObject customer, string kind, string deviceName, string token, int? deviceType)
        {
            JArray devices = (JArray)customer["devices"];
            foreach (JToken old in devices.Where(d => (string)d["kind"] == kind && (string)d["deviceName"] == deviceName).ToList())
            {
                old.Remove();
            }

            devices.Add(new JObject { ["kind"] = kind, ["deviceName"] = deviceName, ["token"] = token, ["deviceType"] = deviceType });
            return Results.NoContent();
        }

        private static System.Collections.Generic.IEnumerable<JObject> HelpLinks(GatewayState state)
        {
            return state.Area("user")["helpLinks"].Cast<JObject>();
        }

        private static JObject HelpLink(JObject link)
        {
            return new JObject { ["title"] = link["title"], ["description"] = link["description"], ["url"] = link["url"] };
        }
    }
}
