// Stands in for the gateway's account-settings area: changing the e-mail (username) and password, deleting the
// account, linking a pupil by link code (and looking the code up first), unlinking a pupil, and the privacy policy
// and terms pages the app's web views show. Customers, link codes and pupils are seed.json "user"'s; the name and
// address are CheckoutAddressEndpoints'.
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class SettingsEndpoints
    {
        private const string Mobile = "/GatewayWebapp/data/mobile";

        private const string PrivacyPolicyPage = @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1""><title>Privacy policy</title></head>
<body>
<h1>Privacy policy</h1>
<p>The school app keeps the details you give it (your name, e-mail address and postal address) and the details your
school shares with it (your children's names, classes, balances, trips and appointments) to let you pay for and book
school items.</p>
<p>Card payments are handled by the school's payment processor; the app does not keep full card numbers.</p>
<p>Your details are shared only with the schools your children are linked to. You can change them under Settings and
delete your account at any time under Settings, Delete account.</p>
</body></html>";

        private const string TermsAndConditionsPage = @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1""><title>Terms and conditions</title></head>
<body>
<h1>Terms and conditions</h1>
<p>The school app lets parents and carers pay for school items, book sessions and appointments and receive messages
from their children's schools.</p>
<p>Payments are made to the school. Refunds are given by the school under its own rules.</p>
<p>Keep your password to yourself. You are responsible for what is done with your account.</p>
</body></html>";

        public static void Map(WebApplication app)
        {
            // Basic with the current password: a wrong one is a 401 and counts toward the lock-out.
            app.MapPut(Mobile + "/username/{username}/credentials", async (HttpContext context, GatewayState state, string username) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                return GatewayServer.Authorized(context, state, username, customer => ChangeCredentials(state, customer, body));
            });

            app.MapDelete(Mobile + "/username/{username}", (HttpContext context, GatewayState state, string username) =>
                GatewayServer.Authorized(context, state, username, customer =>
                {
                    DeleteCustomer(state, customer);
                    return Results.NoContent();
                }));

            app.MapPost(Mobile + "/username/{username}/linkAccount", (HttpContext context, GatewayState state, string username, string linkCode) =>
                GatewayServer.Authorized(context, state, username, customer =>
                {
                    string error = UserEndpoints.LinkByCode(state, customer, linkCode);
                    return GatewayServer.Json(new JObject { ["data"] = error == null, ["errorMessage"] = error });
                }));

            app.MapGet(Mobile + "/siteAccounts", (HttpContext context, GatewayState state, string linkCode) =>
                GatewayServer.Authorized(context, state, null, customer => GatewayServer.Json(LookUpLinkCode(state, customer, linkCode))));

            app.MapDelete("/GatewayWebapp/data/sites/{siteID:int}/mobile/siteUser/{siteUserID:int}/accounts/{accountID:int}", (HttpContext context, GatewayState state, int siteID, int siteUserID, int accountID) =>
                GatewayServer.Authorized(context, state, null, customer =>
                {
                    JObject link = UserEndpoints.SiteLink(customer, siteID);
                    if (link == null || (int)link["siteUserID"] != siteUserID)
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }

                    JToken joined = customer["joinedAccounts"].FirstOrDefault(j => (int)j["siteID"] == siteID && (int)j["accountID"] == accountID);
                    if (joined == null)
                    {
                        return Results.NotFound();
                    }

                    joined.Remove();
                    return Results.NoContent();
                }));

            app.MapGet("/privacyPolicy.html", () => Results.Content(PrivacyPolicyPage, "text/html; charset=utf-8"));

            app.MapGet("/termsAndConditions.html", () => Results.Content(TermsAndConditionsPage, "text/html; charset=utf-8"));
        }

        /// <summary>
        /// The body is a LoginRequest with the new username and/or password ("" keeps that one). A new username must
        /// not belong to another customer; it leaves the account inactive and a verification e-mail goes to it. A new
        /// password signs the customer's other sessions out (their rememberMe keys stop working). Answers true when
        /// anything changed.
        /// </summary>
        private static IResult ChangeCredentials(GatewayState state, JObject customer, JObject body)
        {
            string newUsername = GatewayServer.Text(body, "username")?.Trim();
            string newPassword = GatewayServer.Text(body, "password");
            bool changed = false;

            if (!string.IsNullOrEmpty(newUsername) && newUsername != (string)customer["username"])
            {
                JObject other = state.FindCustomer(newUsername);
                if (other != null && other != customer)
                {
                    return GatewayServer.Error(UserEndpoints.EmailAlreadyRegistered);
                }

                customer["username"] = newUsername;
                customer["activated"] = false;
                UserEndpoints.RecordEmail(state, "verification", customer);
                changed = true;
            }

            if (!string.IsNullOrEmpty(newPassword) && newPassword != (string)customer["password"])
            {
                customer["password"] = newPassword;
                state.ForgetRememberMeKeys(customer);
                changed = true;
            }

            return GatewayServer.Json(changed);
        }

        /// <summary>
        /// Removes the customer, so the login no longer works, and what the gateway kept for them: sessions, alerts,
        /// alert settings and parents' evening bookings.
        /// </summary>
        private static void DeleteCustomer(GatewayState state, JObject customer)
        {
            int userID = (int)customer["userID"];
            state.ForgetRememberMeKeys(customer);

            RemoveAll(state.Data["alerts"]?["alerts"], a => (int)a["userID"] == userID);
            foreach (JObject link in customer["siteLinks"].Cast<JObject>())
            {
                RemoveAll(state.Data["alerts"]?["messageConfigs"], c => (int)c["siteID"] == (int)link["siteID"] && (int)c["siteUserID"] == (int)link["siteUserID"]);
            }

            RemoveAll(state.Data["parentsEvening"]?["bookings"], b => (int)b["userID"] == userID);
            customer.Remove();
        }

        private static void RemoveAll(JToken array, Func<JToken, bool> match)
        {
            foreach (JToken item in (array as JArray)?.Where(match).ToList() ?? Enumerable.Empty<JToken>())
            {
                item.Remove();
            }
        }

        /// <summary>
        /// The school and pupil of an unused link code, as WrappedResponse&lt;SiteAccountResponse&gt;; a code that is
        /// unknown, used, or whose pupil the customer already has answers the invalid-code error instead.
        /// </summary>
        private static JObject LookUpLinkCode(GatewayState state, JObject customer, string code)
        {
            JObject linkCode = state.Area("user")["linkCodes"].Cast<JObject>()
                .FirstOrDefault(c => string.Equals((string)c["code"], code?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (linkCode == null || linkCode["usedByUserID"]?.Type == JTokenType.Integer
                || customer["joinedAccounts"].Any(j => (int)j["siteID"] == (int)linkCode["siteID"] && (int)j["accountID"] == (int)linkCode["accountID"]))
            {
                return new JObject { ["data"] = null, ["errorMessage"] = UserEndpoints.InvalidLinkCode };
            }

            JObject pupil = UserEndpoints.Pupil(state, (int)linkCode["siteID"], (int)linkCode["accountID"]);
            JObject site = UserEndpoints.Site(state, (int)linkCode["siteID"]);
            return new JObject
            {
                ["data"] = new JObject
                {
                    ["site"] = new JObject { ["name"] = site["siteName"] },
                    ["account"] = new JObject { ["firstName"] = pupil["firstName"], ["lastName"] = pupil["lastName"] }
                },
                ["errorMessage"] = null
            };
        }
    }
}
