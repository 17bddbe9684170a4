// Stands in for the gateway's basket and checkout: every parent's basket (the open transactions of
// BasketState.cs, one per site customer and payment route, which the app shows as SubBasketGroups), totals in
// pence, quantity and amount changes, removal, basket and transaction validation, the prepare step (billing name
// and address), the payment request that sends the app to the card processor's page, and the transaction status.
// The processor's page is in PaymentPageEndpoints.cs. Data: seed.json "basket" (paymentSettings, transactions,
// payAgreements, paymentPlans, addresses, countries).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public partial class GatewayState
    {
        /// <summary>
        /// Whether the card processor stand-in takes payments. It is false, so every payment is declined, unless
        /// a test running in the same process sets it; no request, setting or input changes it.
        /// </summary>
        public bool ProcessorPays { get; set; }
    }

    /// <summary>
    /// The app's TransactionStatus numbers (a transaction's statusID).
    /// </summary>
    public static class TransactionStatuses
    {
        public const int Basket = 0;
        public const int Pending = 1;
        public const int Complete = 2;
        public const int FuturePayTemplate = 3;
        public const int Failed = 4;
        public const int Refund = 5;
    }

    /// <summary>
    /// The basket area's rules over the shared transactions of BasketState.cs (seed "basket".transactions, lines in
    /// "items", amounts in pence). Lines may also carry vatCode, vatRate, giftAid (receipts), minAmount, maxAmount
    /// (amount changes) and maxQuantity (quantity changes).
    /// </summary>
    public static class BasketRules
    {
        public const int MaximumQuantity = 10;

        public static JObject BasketOf(GatewayState state, JObject customer)
        {
            return GatewayState.BasketJson(state.OpenTransactions(customer));
        }

        /// <summary>
        /// The customer's transaction with this id at this site customer, or null.
        /// </summary>
        public static JObject TransactionOf(GatewayState state, JObject customer, int siteID, int siteCustomerID, int transactionID)
        {
            JObject transaction = state.FindTransaction(transactionID);
            return transaction != null && (int)transaction["userID"] == (int)customer["userID"]
                && (int)transaction["siteID"] == siteID && (int)transaction["siteCustomerID"] == siteCustomerID ? transaction : null;
        }

        public static bool IsUnpaid(JObject transaction)
        {
            int status = (int)transaction["statusID"];
            return status == TransactionStatuses.Basket || status == TransactionStatuses.Pending;
        }

        public static int MaxQuantity(JObject line)
        {
            return Math.Min(MaximumQuantity, (int?)line["maxQuantity"] ?? MaximumQuantity);
        }

        public static int Total(JObject transaction)
        {
            return transaction["items"].Sum(l => (int)l["paymentAmount"]);
        }

        /// <summary>
        /// The app's BasketValidationData; error and warning texts are shown to the user as they are.
        /// </summary>
        public static JObject Validation(JObject basket, string error = null, string warning = null)
        {
            return new JObject
            {
                ["isError"] = error != null,
                ["isWarning"] = warning != null,
                ["errorMessage"] = error,
                ["warningMessage"] = warning,
                ["mobileBasket"] = basket
            };
        }

        /// <summary>
        /// Why a line can no longer be paid for (its school or account changed), or null.
        /// </summary>
        public static string LineProblem(GatewayState state, JObject customer, JObject transaction, JObject line)
        {
            int siteID = (int)transaction["siteID"];
            JObject link = UserEndpoints.SiteLink(customer, siteID);
            if (link == null || (int)link["siteCustomerID"] != (int)transaction["siteCustomerID"])
            {
                return "This school is no longer linked to your account.";
            }

            if (!((bool?)UserEndpoints.Site(state, siteID)?["active"] ?? false))
            {
                return "This school is not taking payments at the moment.";
            }

            int accountID = (int)line["accountID"];
            JObject pupil = UserEndpoints.Pupil(state, siteID, accountID);
            if (pupil == null || !customer["joinedAccounts"].Any(j => (int)j["siteID"] == siteID && (int)j["accountID"] == accountID))
            {
                return "This account is no longer linked to you.";
            }

            if ((bool?)pupil["disabled"] ?? false)
            {
                return "This account cannot take payments at the moment.";
            }

            return null;
        }

        /// <summary>
        /// Checks every line of an unpaid transaction again. Basket lines that can no longer be paid are taken
        /// out (and an emptied transaction with them); a quick top-up's line keeps its place with the reason as
        /// its error. True when anything changed.
        /// </summary>
        public static bool Revalidate(GatewayState state, JObject customer, JObject transaction)
        {
            bool quickTopup = (bool?)transaction["quickTopup"] ?? false;
            bool changed = false;
            foreach (JObject line in transaction["items"].Cast<JObject>().ToList())
            {
                string problem = LineProblem(state, customer, transaction, line);
                if (problem != null && !quickTopup)
                {
                    line.Remove();
                    changed = true;
                }
                else if ((string)line["error"] != problem)
                {
                    line["error"] = problem;
                    changed = true;
                }
            }

            if (!transaction["items"].Any() && !quickTopup)
            {
                transaction.Remove();
            }

            return changed;
        }

        public static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseDate(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public static string Money(int pence)
        {
            return (pence < 0 ? "-£" : "£") + (Math.Abs(pence) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    public static class BasketEndpoints
    {
        private const string Data = "/GatewayWebapp/data";
        private const string SiteCustomer = Data + "/sites/{siteID:int}/mobile/sitecustomers/{siteCustomerID:int}";

        private static readonly Regex Postcode = new Regex(@"^[A-Z]{1,2}[0-9][A-Z0-9]? ?[0-9][A-Z]{2}$", RegexOptions.IgnoreCase);

        public static void Map(WebApplication app)
        {
            app.MapGet(Data + "/mobile/baskets", (HttpContext context, GatewayState state) =>
                GatewayServer.Authorized(context, state, null, customer => GatewayServer.Json(BasketRules.BasketOf(state, customer))));

            app.MapGet(SiteCustomer + "/basket", (HttpContext context, GatewayState state, int siteID, int siteCustomerID) =>
                ForSiteCustomer(context, state, siteID, siteCustomerID, customer =>
                    GatewayServer.Json(GatewayState.BasketJson(state.OpenTransactions(customer, siteCustomerID)))));

            app.MapDelete(SiteCustomer + "/transactionItems/{transactionItemID:int}", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionItemID) =>
                ForSiteCustomer(context, state, siteID, siteCustomerID, customer =>
                {
                    JObject line = OpenLine(state, customer, siteCustomerID, transactionItemID);
                    if (line == null)
                    {
                        return GatewayServer.Json(BasketRules.Validation(BasketRules.BasketOf(state, customer), "This item is no longer in your basket."));
                    }

                    JObject transaction = line.Ancestors().OfType<JObject>().First();
                    line.Remove();
                    if (!transaction["items"].Any())
                    {
                        transaction.Remove();
                    }

                    return GatewayServer.Json(BasketRules.Validation(BasketRules.BasketOf(state, customer)));
                }));

            app.MapPost(SiteCustomer + "/transactionItem/{transactionItemID:int}", async (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionItemID) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                return ForSiteCustomer(context, state, siteID, siteCustomerID, customer => UpdateLine(state, customer, siteCustomerID, transactionItemID, body));
            });

            app.MapPost(Data + "/mobile/basketValid", (HttpContext context, GatewayState state) =>
                GatewayServer.Authorized(context, state, null, customer =>
                {
                    bool changed = false;
                    foreach (JObject transaction in state.OpenTransactions(customer).ToList())
                    {
                        changed |= BasketRules.Revalidate(state, customer, transaction);
                    }

                    return GatewayServer.Json(CheckoutValidation(BasketRules.BasketOf(state, customer), changed, null));
                }));

            app.MapPost(SiteCustomer + "/transactions/{transactionID:int}/transactionValid", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID) =>
                ForTransaction(context, state, siteID, siteCustomerID, transactionID, (customer, transaction) =>
                {
                    bool basketError = RevalidateUnpaid(state, customer, transaction);
                    return GatewayServer.Json(CheckoutValidation(BasketAfterCheck(state, customer, transaction), basketError, null));
                }));

            app.MapPost(SiteCustomer + "/transactions/{transactionID:int}/prepare", async (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                return ForTransaction(context, state, siteID, siteCustomerID, transactionID, (customer, transaction) => Prepare(state, customer, transaction, body));
            });

            app.MapGet(Data + "/mobile/sites/{siteID:int}/sitecustomers/{siteCustomerID:int}/carts/{transactionID:int}/paymentrequest", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID, int? payagreementid) =>
                ForTransaction(context, state, siteID, siteCustomerID, transactionID, (customer, transaction) => PaymentRequest(context, state, transaction, payagreementid ?? -1)));

            app.MapGet(SiteCustomer + "/transactions/{transactionID:int}/status", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID) =>
                ForTransaction(context, state, siteID, siteCustomerID, transactionID, (customer, transaction) => GatewayServer.Json((int)transaction["statusID"])));

            // Locks the transaction for the hand-off to the processor; asking again while it is locked is fine.
            app.MapPost(SiteCustomer + "/transactions/{transactionID:int}/status", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID) =>
                ForTransaction(context, state, siteID, siteCustomerID, transactionID, (customer, transaction) =>
                {
                    int status = (int)transaction["statusID"];
                    if (status == TransactionStatuses.Basket || status == TransactionStatuses.Pending)
                    {
                        transaction["statusID"] = TransactionStatuses.Pending;
                        return GatewayServer.Json(new JObject { ["data"] = true, ["errorMessage"] = null });
                    }

                    string reason = status == TransactionStatuses.Failed
                        ? "This payment was declined. Please add the items to your basket again."
                        : "This payment has already been made.";
                    return GatewayServer.Json(new JObject { ["data"] = false, ["errorMessage"] = reason });
                }));

            app.MapPost(SiteCustomer + "/transactions/{transactionID:int}/complete", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID, bool? saveCardDetails) =>
                ForTransaction(context, state, siteID, siteCustomerID, transactionID, (customer, transaction) =>
                {
                    if ((saveCardDetails ?? false) && (int)transaction["statusID"] == TransactionStatuses.Complete && ((bool?)transaction["saveCardRequested"] ?? false))
                    {
                        CardProcessor.SaveCard(state, transaction, (string)transaction["cardReference"]);
                        transaction["saveCardRequested"] = false;
                    }

                    return GatewayServer.Json((int)transaction["statusID"]);
                }));
        }

        /// <summary>
        /// Runs the endpoint for the signed-in customer when the site customer in the path is theirs (else 403).
        /// </summary>
        public static IResult ForSiteCustomer(HttpContext context, GatewayState state, int siteID, int siteCustomerID, Func<JObject, IResult> endpoint)
        {
            return GatewayServer.Authorized(context, state, null, customer =>
            {
                JObject link = UserEndpoints.SiteLink(customer, siteID);
                if (link == null || (int)link["siteCustomerID"] != siteCustomerID)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                return endpoint(customer);
            });
        }

        /// <summary>
        /// Runs the endpoint with the customer's transaction named by the path (404 when there is none).
        /// </summary>
        public static IResult ForTransaction(HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID, Func<JObject, JObject, IResult> endpoint)
        {
            return ForSiteCustomer(context, state, siteID, siteCustomerID, customer =>
            {
                JObject transaction = BasketRules.TransactionOf(state, customer, siteID, siteCustomerID, transactionID);
                return transaction == null ? Results.NotFound() : endpoint(customer, transaction);
            });
        }

        private static JObject OpenLine(GatewayState state, JObject customer, int siteCustomerID, int transactionItemID)
        {
            return state.OpenTransactions(customer, siteCustomerID)
                .SelectMany(t => t["items"]).Cast<JObject>().FirstOrDefault(l => (int)l["transactionItemId"] == transactionItemID);
        }

        /// <summary>
        /// A line bought by quantity takes the new quantity (its amount is the unit price times it); any other
        /// line takes the new amount, within its limits.
        /// </summary>
        private static IResult UpdateLine(GatewayState state, JObject customer, int siteCustomerID, int transactionItemID, JObject body)
        {
            JObject line = OpenLine(state, customer, siteCustomerID, transactionItemID);
            if (line == null)
            {
                return GatewayServer.Json(BasketRules.Validation(BasketRules.BasketOf(state, customer), "This item is no longer in your basket."));
            }

            if ((bool)line["purchasableByQuantity"])
            {
                int maximum = BasketRules.MaxQuantity(line);
                if (!int.TryParse(GatewayServer.Text(body, "quantity"), out int quantity) || quantity < 1 || quantity > maximum)
                {
                    return GatewayServer.Json(BasketRules.Validation(BasketRules.BasketOf(state, customer), string.Format("Please choose a quantity from 1 to {0}.", maximum)));
                }

                line["quantity"] = quantity;
                line["paymentAmount"] = (int)line["unitPrice"] * quantity;
            }
            else
            {
                int minimum = Math.Max(1, (int?)line["minAmount"] ?? 1);
                int? maximum = (int?)line["maxAmount"] ?? PurseMaximum(state, line);
                if (!int.TryParse(GatewayServer.Text(body, "paymentAmount"), out int amount) || amount < minimum || amount > maximum)
                {
                    return GatewayServer.Json(BasketRules.Validation(BasketRules.BasketOf(state, customer), maximum == null
                        ? string.Format("Please enter an amount of at least {0}.", BasketRules.Money(minimum))
                        : string.Format("Please enter an amount from {0} to {1}.", BasketRules.Money(minimum), BasketRules.Money(maximum.Value))));
                }

                line["paymentAmount"] = amount;
            }

            return GatewayServer.Json(BasketRules.Validation(BasketRules.BasketOf(state, customer)));
        }

        /// <summary>
        /// A purse top-up line may go up to the purse's maximum top-up, as when it was added; null for other lines.
        /// </summary>
        private static int? PurseMaximum(GatewayState state, JObject line)
        {
            return (string)line["itemType"] != "purse" ? null : (int?)state.Area("payments")["purses"].Cast<JObject>()
                .FirstOrDefault(p => (int)p["siteID"] == (int)line["siteId"] && (int)p["itemID"] == (int)line["itemID"])?["maximumTopup"];
        }

        /// <summary>
        /// A paid or otherwise finished transaction, or one whose lines changed, is a basket error.
        /// </summary>
        private static bool RevalidateUnpaid(GatewayState state, JObject customer, JObject transaction)
        {
            int status = (int)transaction["statusID"];
            if (status != TransactionStatuses.Basket && status != TransactionStatuses.Pending)
            {
                return true;
            }

            bool changed = BasketRules.Revalidate(state, customer, transaction);
            return changed || !transaction["items"].Any();
        }

        /// <summary>
        /// The basket the app should show after a check: a quick top-up's own transaction, else the whole basket.
        /// </summary>
        private static JObject BasketAfterCheck(GatewayState state, JObject customer, JObject transaction)
        {
            return (bool?)transaction["quickTopup"] ?? false
                ? GatewayState.BasketJson(new[] { transaction })
                : BasketRules.BasketOf(state, customer);
        }

        private static JObject CheckoutValidation(JObject basket, bool basketError, List<string> addressErrors)
        {
            return new JObject
            {
                ["basketError"] = basketError,
                ["addressError"] = addressErrors != null && addressErrors.Count > 0,
                ["errors"] = new JArray(addressErrors ?? new List<string>()),
                ["mobileBasket"] = basket
            };
        }

        /// <summary>
        /// Checks the lines again and the billing name and address (one error per missing or wrong field);
        /// when both are right the billing details are kept with the transaction for the processor.
        /// </summary>
        private static IResult Prepare(GatewayState state, JObject customer, JObject transaction, JObject body)
        {
            bool basketError = RevalidateUnpaid(state, customer, transaction);

            JObject userInfo = body.GetValue("userInfo", StringComparison.OrdinalIgnoreCase) as JObject ?? new JObject();
            JObject address = body.GetValue("address", StringComparison.OrdinalIgnoreCase) as JObject ?? new JObject();
            string Field(JObject from, string name) => GatewayServer.Text(from, name)?.Trim() ?? string.Empty;

            List<string> errors = new List<string>();
            if (Field(userInfo, "firstName").Length == 0)
            {
                errors.Add("Please enter your first name.");
            }

            if (Field(userInfo, "lastName").Length == 0)
            {
                errors.Add("Please enter your last name.");
            }

            if (Field(address, "addressLine1").Length == 0)
            {
                errors.Add("Please enter the first line of your address.");
            }

            if (Field(address, "city").Length == 0)
            {
                errors.Add("Please enter your town or city.");
            }

            string country = Field(address, "country").ToUpperInvariant();
            if (!CheckoutAddressEndpoints.Countries(state).Any(c => (string)c["code"] == country))
            {
                errors.Add("Please choose your country.");
            }

            string postcode = Field(address, "postcode");
            if (postcode.Length == 0)
            {
                errors.Add("Please enter your postcode.");
            }
            else if (country == "GB" && !Postcode.IsMatch(postcode))
            {
                errors.Add("Please enter a valid UK postcode.");
            }

            if (!basketError && errors.Count == 0)
            {
                transaction["billing"] = new JObject
                {
                    ["title"] = Field(userInfo, "title"),
                    ["firstName"] = Field(userInfo, "firstName"),
                    ["lastName"] = Field(userInfo, "lastName"),
                    ["addressLine1"] = Field(address, "addressLine1"),
                    ["addressLine2"] = Field(address, "addressLine2"),
                    ["city"] = Field(address, "city"),
                    ["state"] = Field(address, "state"),
                    ["postcode"] = postcode.ToUpperInvariant(),
                    ["country"] = country
                };
            }

            return GatewayServer.Json(CheckoutValidation(BasketAfterCheck(state, customer, transaction), basketError, errors));
        }

        /// <summary>
        /// What the app needs to pay: which options the bank account's processor offers, and the processor's
        /// page (Url with Params, GET or POST). An active saved card is charged at once instead (empty Url).
        /// </summary>
        private static IResult PaymentRequest(HttpContext context, GatewayState state, JObject transaction, int payAgreementID)
        {
            int status = (int)transaction["statusID"];
            if ((status != TransactionStatuses.Basket && status != TransactionStatuses.Pending) || !transaction["items"].Any())
            {
                return GatewayServer.Error("FuturepayPaymentRequestError");
            }

            int processor = (int)transaction["paymentProcessorID"];
            JObject agreement = null;
            if (payAgreementID > 0)
            {
                agreement = PayAgreementEndpoints.Agreements(state).Cast<JObject>().FirstOrDefault(a => (int)a["payAgreementID"] == payAgreementID
                    && (int)a["siteCustomerID"] == (int)transaction["siteCustomerID"] && a["cancelled"]?.Type != JTokenType.String);
                bool recurring = agreement != null && (string)agreement["type"] == "recurring";
                bool fits = agreement != null && (int)agreement["paymentProcessorID"] == processor
                    && ((int)agreement["bankAccountID"] == (int)transaction["bankAccountID"] || ((int)agreement["bankAccountID"] == -1 && processor == PayAgreementEndpoints.Vms));
                if (!fits || (recurring && ((bool)agreement["active"] || (int?)agreement["transactionID"] != (int)transaction["transactionID"])))
                {
                    return GatewayServer.Error("FuturepayPaymentRequestError");
                }
            }

            JObject request = new JObject
            {
                ["allowPaymentOptions"] = processor == PayAgreementEndpoints.WorldpayRemoteAdmin || processor == PayAgreementEndpoints.Vms,
                ["oneOffPayments"] = processor == PayAgreementEndpoints.WorldpayRemoteAdmin || processor == PayAgreementEndpoints.Vms,
                ["recurringPayments"] = processor == PayAgreementEndpoints.WorldpayRemoteAdmin,
                ["url"] = string.Empty,
                ["get"] = true,
                ["params"] = new JObject()
            };

            if (agreement != null && (string)agreement["type"] == "savedCard" && (bool)agreement["active"])
            {
                CardProcessor.Charge(state, transaction, agreement, null, false, null);
                return GatewayServer.Json(request);
            }

            string token = CardProcessor.StartPayment(transaction, agreement);
            request["url"] = context.Request.Scheme + "://" + context.Request.Host + PaymentPageEndpoints.PagePath;
            request["get"] = processor != PayAgreementEndpoints.Vms;
            request["params"] = new JObject
            {
                ["token"] = token,
                ["transactionID"] = transaction["transactionID"].ToString(),
                ["amount"] = BasketRules.Total(transaction).ToString(CultureInfo.InvariantCulture),
                ["currency"] = "GBP",
                ["description"] = (string)transaction["groupName"]
            };
            return GatewayServer.Json(request);
        }
    }
}
