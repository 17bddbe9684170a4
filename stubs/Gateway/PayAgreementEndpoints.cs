// Stands in for the gateway's pay agreements and payment plans: saved cards (for all schools, per site user and
// processor, added before a payment and made active by it, deleted by cancelling the agreement), regular payment
// agreements (added before the processor's page sets them up, listed while active with the payments made so far,
// cancelled), the count of a site customer's active regular agreements, and the payment plan search that the app
// calls with the bearer token of /auth/token. Data: seed.json "basket".payAgreements and .paymentPlans.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    /// <summary>
    /// Serves these endpoints from the JSON lists in the state's "basket" area and changes those
    /// lists in place, so later requests see the changes. New agreements get an ID one above the
    /// highest in the list and are added inactive, and deleting one sets active to false and stamps
    /// the cancelled time. The payment count steps from the start date by the agreement's interval
    /// until it passes now, or the cancellation time if there is one, and stops at numPayments when
    /// that is above zero. The active regular count uses that figure to leave out agreements whose
    /// payments are all made.
    /// </summary>
    public static class PayAgreementEndpoints
    {
        public const int WorldpayRemoteAdmin = 8;
        public const int Vms = 13;

        private const string Data = "/GatewayWebapp/data";
        private const string SiteCustomer = Data + "/sites/{siteID:int}/mobile/sitecustomers/{siteCustomerID:int}";

        private static readonly string[] TimeUnits = { "day", "week", "month", "year" };

        public static void Map(WebApplication app)
        {
            app.MapGet(Data + "/mobile/username/{username}/savedCardDetails", (HttpContext context, GatewayState state, string username) =>
                GatewayServer.Authorized(context, state, username, customer =>
                    GatewayServer.Json(new JArray(ActiveOfCustomer(state, customer, "savedCard").Select(a => CardJson(state, a))))));

            app.MapGet(Data + "/sites/{siteID:int}/mobile/siteUser/{siteUserID:int}/savedCardDetails", (HttpContext context, GatewayState state, int siteID, int siteUserID, int? paymentProcessorTypeID) =>
                GatewayServer.Authorized(context, state, null, customer =>
                {
                    JObject link = UserEndpoints.SiteLink(customer, siteID);
                    if (link == null || (int)link["siteUserID"] != siteUserID)
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }

                    return GatewayServer.Json(new JArray(ActiveOfCustomer(state, customer, "savedCard")
                        .Where(a => (int)a["siteCustomerID"] == (int)link["siteCustomerID"] && (paymentProcessorTypeID == null || (int)a["paymentProcessorID"] == paymentProcessorTypeID))
                        .Select(a => CardJson(state, a))));
                }));

            app.MapGet(Data + "/mobile/username/{username}/recurringPaymentDetails", (HttpContext context, GatewayState state, string username) =>
                GatewayServer.Authorized(context, state, username, customer =>
                    GatewayServer.Json(new JArray(ActiveOfCustomer(state, customer, "recurring").Select(a => RecurringJson(state, a))))));

            app.MapDelete(Data + "/mobile/gateway/sites/{siteID:int}/sitecustomers/{siteCustomerID:int}/payagreement/{payAgreementID:int}", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int payAgreementID) =>
                BasketEndpoints.ForSiteCustomer(context, state, siteID, siteCustomerID, customer =>
                {
                    JObject agreement = Agreements(state).Cast<JObject>().FirstOrDefault(a => (int)a["payAgreementID"] == payAgreementID
                        && (int)a["siteID"] == siteID && (int)a["siteCustomerID"] == siteCustomerID);
                    if (agreement == null || !(bool)agreement["active"] || agreement["cancelled"]?.Type == JTokenType.String)
                    {
                        return GatewayServer.Json(false);
                    }

                    agreement["active"] = false;
                    agreement["cancelled"] = BasketRules.Now();
                    return GatewayServer.Json(true);
                }));

            app.MapPost(SiteCustomer + "/savedCardDetails", async (HttpContext context, GatewayState state, int siteID, int siteCustomerID) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                return BasketEndpoints.ForSiteCustomer(context, state, siteID, siteCustomerID, customer => AddSavedCard(state, customer, siteID, siteCustomerID, body));
            });

            app.MapPost(SiteCustomer + "/recurringPaymentDetails", async (HttpContext context, GatewayState state, int siteID, int siteCustomerID) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                return BasketEndpoints.ForSiteCustomer(context, state, siteID, siteCustomerID, customer => AddRecurring(state, customer, siteID, siteCustomerID, body));
            });

            app.MapGet(SiteCustomer + "/activeRegularPayAgreementCount", (HttpContext context, GatewayState state, int siteID, int siteCustomerID) =>
                BasketEndpoints.ForSiteCustomer(context, state, siteID, siteCustomerID, customer =>
                    GatewayServer.Json(ActiveOfCustomer(state, customer, "recurring").Count(a => (int)a["siteCustomerID"] == siteCustomerID && !CompletedAllPayments(a)))));

            // The payment plan service has its own base path and signs in with the bearer token only.
            app.MapGet("/payment-plans/search", (HttpContext context, GatewayState state) =>
            {
                string authorization = context.Request.Headers["Authorization"];
                JObject customer = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? state.CustomerFromAccessToken(authorization.Substring(7).Trim())
                    : null;
                if (customer == null)
                {
                    return Results.StatusCode(StatusCodes.Status401Unauthorized);
                }

                if (!int.TryParse(context.Request.Query["site-id"], out int siteID) || !int.TryParse(context.Request.Query["site-customer-id"], out int siteCustomerID))
                {
                    return Results.BadRequest();
                }

                JObject link = UserEndpoints.SiteLink(customer, siteID);
                if (link == null || (int)link["siteCustomerID"] != siteCustomerID)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                JObject plan = ((JArray)state.Area("basket")["paymentPlans"]).Cast<JObject>()
                    .Where(p => (int)p["siteID"] == siteID && (int)p["siteCustomerID"] == siteCustomerID)
                    .OrderBy(p => (string)p["status"] == "ACTIVE" ? 0 : 1).FirstOrDefault();
                return plan == null ? Results.NotFound() : GatewayServer.Json(PlanJson(state, plan));
            });
        }

        public static JArray Agreements(GatewayState state)
        {
            return (JArray)state.Area("basket")["payAgreements"];
        }

        public static int NextAgreementID(GatewayState state)
        {
            return Agreements(state).Select(a => (int)a["payAgreementID"]).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>
        /// The customer's active agreements of this type ("savedCard" or "recurring") at any of their schools.
        /// </summary>
        private static IEnumerable<JObject> ActiveOfCustomer(GatewayState state, JObject customer, string type)
        {
            return Agreements(state).Cast<JObject>().Where(a => (string)a["type"] == type && (bool)a["active"] && a["cancelled"]?.Type != JTokenType.String
                && customer["siteLinks"].Any(l => (int)l["siteID"] == (int)a["siteID"] && (int)l["siteCustomerID"] == (int)a["siteCustomerID"]))
                .OrderBy(a => (int)a["siteID"]).ThenBy(a => (int)a["payAgreementID"]);
        }

        private static JObject CardJson(GatewayState state, JObject card)
        {
            return new JObject
            {
                ["payAgreementID"] = card["payAgreementID"],
                ["siteID"] = card["siteID"],
                ["siteName"] = UserEndpoints.Site(state, (int)card["siteID"])?["siteName"],
                ["siteCustomerID"] = card["siteCustomerID"],
                ["transactionID"] = (int?)card["transactionID"] ?? 0,
                ["bankAccountID"] = card["bankAccountID"],
                ["customerRef"] = card["customerRef"],
                ["dateCreated"] = card["dateCreated"],
                ["lastUsed"] = card["lastUsed"],
                ["active"] = card["active"]
            };
        }

        private static JObject RecurringJson(GatewayState state, JObject agreement)
        {
            JObject transaction = state.FindTransaction((int?)agreement["transactionID"] ?? 0);
            return new JObject
            {
                ["payAgreementID"] = agreement["payAgreementID"],
                ["siteID"] = agreement["siteID"],
                ["siteName"] = UserEndpoints.Site(state, (int)agreement["siteID"])?["siteName"],
                ["siteCustomerID"] = agreement["siteCustomerID"],
                ["transactionID"] = (int?)agreement["transactionID"] ?? 0,
                ["bankAccountID"] = agreement["bankAccountID"],
                ["amount"] = agreement["amount"],
                ["intervalMultiplier"] = agreement["intervalMultiplier"],
                ["intervalUnitID"] = agreement["intervalUnitID"],
                ["startDate"] = agreement["startDate"],
                ["dateCreated"] = agreement["dateCreated"],
                ["numPayments"] = agreement["numPayments"],
                ["paymentsMade"] = PaymentsMade(agreement),
                ["customerRef"] = agreement["customerRef"],
                ["active"] = agreement["active"],
                ["itemText"] = transaction == null ? (string)agreement["customerRef"] : string.Join(", ", transaction["items"].Select(l => (string)l["name"]).Distinct()),
                ["headerText"] = Schedule(agreement)
            };
        }

        /// <summary>
        /// E.g. "£10.00 every month, 12 payments" or "£5.00 every 2 weeks until cancelled".
        /// </summary>
        public static string Schedule(JObject agreement)
        {
            int every = (int)agreement["intervalMultiplier"];
            string unit = TimeUnits[(int)agreement["intervalUnitID"] - 1];
            int numPayments = (int?)agreement["numPayments"] ?? 0;
            return BasketRules.Money((int)agreement["amount"]) + " every " + (every == 1 ? unit : every + " " + unit + "s")
                + (numPayments > 0 ? ", " + numPayments + (numPayments == 1 ? " payment" : " payments") : " until cancelled");
        }

        /// <summary>
        /// The payment dates of an agreement that were due by now (or by its cancellation).
        /// </summary>
        public static int PaymentsMade(JObject agreement)
        {
            if (!(bool)agreement["active"] && agreement["cancelled"]?.Type != JTokenType.String)
            {
                return 0;
            }

            DateTime end = agreement["cancelled"]?.Type == JTokenType.String ? BasketRules.ParseDate((string)agreement["cancelled"]) : DateTime.UtcNow;
            DateTime start = BasketRules.ParseDate((string)agreement["startDate"]);
            int every = (int)agreement["intervalMultiplier"];
            int unit = (int)agreement["intervalUnitID"];
            int numPayments = (int?)agreement["numPayments"] ?? 0;
            int made = 0;
            while (numPayments == 0 || made < numPayments)
            {
                DateTime due = unit == 1 ? start.AddDays(every * made) : unit == 2 ? start.AddDays(7 * every * made) : unit == 3 ? start.AddMonths(every * made) : start.AddYears(every * made);
                if (due > end)
                {
                    break;
                }

                made++;
            }

            return made;
        }

        private static bool CompletedAllPayments(JObject agreement)
        {
            int numPayments = (int?)agreement["numPayments"] ?? 0;
            return numPayments > 0 && PaymentsMade(agreement) >= numPayments;
        }

        /// <summary>
        /// A card to be saved by the payment that follows (inactive until that payment is made).
        /// </summary>
        private static IResult AddSavedCard(GatewayState state, JObject customer, int siteID, int siteCustomerID, JObject body)
        {
            string reference = GatewayServer.Text(body, "customerRef")?.Trim();
            if (string.IsNullOrEmpty(reference))
            {
                return GatewayServer.Error("FuturePayPaymentOptionsValidationBlankReference");
            }

            JObject transaction = OpenTransaction(state, customer, siteID, siteCustomerID, body);
            if (transaction == null)
            {
                return GatewayServer.Error("FuturePayPaymentOptionsGenericServerError");
            }

            int processor = (int)transaction["paymentProcessorID"];
            int bankAccountID = int.TryParse(GatewayServer.Text(body, "bankAccountID"), out int id) ? id : (int)transaction["bankAccountID"];
            bool bankAccountFits = bankAccountID == (int)transaction["bankAccountID"] || (bankAccountID == -1 && processor == Vms);
            if ((processor != WorldpayRemoteAdmin && processor != Vms) || !bankAccountFits)
            {
                return GatewayServer.Error("FuturePayPaymentOptionsGenericServerError");
            }

            JObject card = new JObject
            {
                ["payAgreementID"] = NextAgreementID(state),
                ["type"] = "savedCard",
                ["siteID"] = siteID,
                ["siteCustomerID"] = siteCustomerID,
                ["bankAccountID"] = bankAccountID,
                ["paymentProcessorID"] = processor,
                ["transactionID"] = transaction["transactionID"],
                ["customerRef"] = reference,
                ["cardEnding"] = null,
                ["dateCreated"] = BasketRules.Now(),
                ["lastUsed"] = null,
                ["active"] = false,
                ["cancelled"] = null
            };
            Agreements(state).Add(card);
            return GatewayServer.Json(CardJson(state, card));
        }

        /// <summary>
        /// A regular payment of the transaction's total, to be set up on the processor's page (inactive until then).
        /// </summary>
        private static IResult AddRecurring(GatewayState state, JObject customer, int siteID, int siteCustomerID, JObject body)
        {
            JObject transaction = OpenTransaction(state, customer, siteID, siteCustomerID, body);
            if (transaction == null || (int)transaction["paymentProcessorID"] != WorldpayRemoteAdmin
                || !int.TryParse(GatewayServer.Text(body, "amount"), out int amount) || amount != BasketRules.Total(transaction))
            {
                return GatewayServer.Error("FuturePayPaymentOptionsGenericServerError");
            }

            string startText = GatewayServer.Text(body, "startDate");
            if (startText == null || BasketRules.ParseDate(startText).Date < DateTime.UtcNow.Date.AddDays(1))
            {
                return GatewayServer.Error("FuturePayPaymentOptionsValidationEarlyStartDate");
            }

            if (!int.TryParse(GatewayServer.Text(body, "intervalMultiplier"), out int every) || every < 1
                || !int.TryParse(GatewayServer.Text(body, "intervalUnitID"), out int unit) || unit < 1 || unit > TimeUnits.Length)
            {
                return GatewayServer.Error("FuturePayPaymentOptionsValidationInvalidFrequency");
            }

            if (!int.TryParse(GatewayServer.Text(body, "numPayments"), out int numPayments) || numPayments < 0)
            {
                return GatewayServer.Error("FuturePayPaymentOptionsValidationBlankNumberOfPayments");
            }

            string reference = GatewayServer.Text(body, "customerRef")?.Trim();
            if (string.IsNullOrEmpty(reference))
            {
                return GatewayServer.Error("FuturePayPaymentOptionsValidationBlankReference");
            }

            JObject agreement = new JObject
            {
                ["payAgreementID"] = NextAgreementID(state),
                ["type"] = "recurring",
                ["siteID"] = siteID,
                ["siteCustomerID"] = siteCustomerID,
                ["bankAccountID"] = transaction["bankAccountID"],
                ["paymentProcessorID"] = transaction["paymentProcessorID"],
                ["transactionID"] = transaction["transactionID"],
                ["amount"] = amount,
                ["intervalMultiplier"] = every,
                ["intervalUnitID"] = unit,
                ["startDate"] = BasketRules.ParseDate(startText).Date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["numPayments"] = numPayments,
                ["customerRef"] = reference,
                ["cardEnding"] = null,
                ["dateCreated"] = BasketRules.Now(),
                ["active"] = false,
                ["cancelled"] = null
            };
            Agreements(state).Add(agreement);
            return GatewayServer.Json(RecurringJson(state, agreement));
        }

        /// <summary>
        /// The unpaid transaction the body names, of this customer at this site customer, or null.
        /// </summary>
        private static JObject OpenTransaction(GatewayState state, JObject customer, int siteID, int siteCustomerID, JObject body)
        {
            JObject transaction = int.TryParse(GatewayServer.Text(body, "transactionID"), out int transactionID)
                ? BasketRules.TransactionOf(state, customer, siteID, siteCustomerID, transactionID)
                : null;
            int status = (int?)transaction?["statusID"] ?? -1;
            return status == TransactionStatuses.Basket || status == TransactionStatuses.Pending ? transaction : null;
        }

        /// <summary>
        /// The plan with its parts' and its own totals (pence) worked out.
        /// </summary>
        private static JObject PlanJson(GatewayState state, JObject plan)
        {
            JArray components = new JArray();
            foreach (JObject component in plan["components"].Cast<JObject>())
            {
                JObject pupil = UserEndpoints.Pupil(state, (int)plan["siteID"], (int)component["accountID"]);
                components.Add(new JObject
                {
                    ["componentType"] = component["componentType"],
                    ["accountID"] = component["accountID"],
                    ["accountName"] = pupil == null ? null : pupil["firstName"] + " " + pupil["lastName"],
                    ["itemID"] = component["itemID"],
                    ["description"] = component["description"],
                    ["amount"] = component["amount"],
                    ["amountPaid"] = component["amountPaid"],
                    ["amountRemaining"] = (int)component["amount"] - (int)component["amountPaid"]
                });
            }

            return new JObject
            {
                ["paymentPlanID"] = plan["paymentPlanID"],
                ["siteID"] = plan["siteID"],
                ["siteCustomerID"] = plan["siteCustomerID"],
                ["status"] = plan["status"],
                ["startDate"] = plan["startDate"],
                ["instalmentAmount"] = plan["instalmentAmount"],
                ["intervalMultiplier"] = plan["intervalMultiplier"],
                ["intervalUnitID"] = plan["intervalUnitID"],
                ["components"] = components,
                ["totalAmount"] = components.Sum(c => (int)c["amount"]),
                ["amountPaid"] = components.Sum(c => (int)c["amountPaid"]),
                ["amountRemaining"] = components.Sum(c => (int)c["amountRemaining"])
            };
        }
    }
}
