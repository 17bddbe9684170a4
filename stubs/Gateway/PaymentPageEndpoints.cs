// Stands in for the card processor's payment page that the app opens in its web view (PaymentProcessorPage):
// the page at the payment request's Url (GET with the Params in the query, or a form POST of them) shows what is
// paid and asks for a card; Pay leads to /paymentComplete.html (or /orderConfirmation for the SecureTrading
// methods; a declined payment through a page saying so) and Cancel to /paymentReturned.html, the addresses the
// app watches for. It is a billing stand-in: every payment is declined unless a test in the same process sets
// state.ProcessorPays. A paid payment that asks to save the card, or that sets up a regular payment, makes the
// saved card or the agreement active.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    /// <summary>
    /// What the processor does with a payment: start it (a one-time token for its page), charge it, save a card.
    /// </summary>
    public static class CardProcessor
    {
        public const int SecureTradingPaypal = 14;
        public const int SecureTradingGooglePay = 15;
        public const int VmsSecureTradingCreditCard = 16;
        public const int SecureTradingSubProvider = 4;

        /// <summary>
        /// The methods whose result the app confirms with .../complete (which also saves the card).
        /// </summary>
        public static bool IsSecureTrading(JObject transaction)
        {
            int processor = (int)transaction["paymentProcessorID"];
            return processor == SecureTradingPaypal || processor == SecureTradingGooglePay
                || (processor == VmsSecureTradingCreditCard && (int?)transaction["vmsSubProviderID"] == SecureTradingSubProvider);
        }

        /// <summary>
        /// A new token for the processor's page, and the agreement (saved card or regular payment) it pays with.
        /// </summary>
        public static string StartPayment(JObject transaction, JObject agreement)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            transaction["paymentToken"] = token;
            transaction["paymentAgreementID"] = agreement?["payAgreementID"];
            return token;
        }

        public static JObject TransactionByToken(GatewayState state, string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            return state.Transactions.Cast<JObject>().FirstOrDefault(t => (string)t["paymentToken"] == token
                && ((int)t["statusID"] == TransactionStatuses.Basket || (int)t["statusID"] == TransactionStatuses.Pending));
        }

        /// <summary>
        /// Takes the payment (declined unless state.ProcessorPays). Paid: a regular payment agreement becomes
        /// active and the transaction is set up (Refund, the app's "agreement set up"); otherwise the transaction
        /// is Complete, its lines reach their purses, trips and stock (PaymentsEndpoints.ApplyPaidLine), a saved
        /// card used or made here becomes active, and a new card is saved when asked
        /// (for the SecureTrading methods, when the app confirms with saveCardDetails=true). True when paid.
        /// </summary>
        public static bool Charge(GatewayState state, JObject transaction, JObject agreement, string cardEnding, bool saveCard, string cardReference)
        {
            transaction["paymentToken"] = null;
            transaction["cardEnding"] = cardEnding ?? (string)agreement?["cardEnding"];
            if (!state.ProcessorPays)
            {
                transaction["statusID"] = TransactionStatuses.Failed;
                transaction["declined"] = BasketRules.Now();
                return false;
            }

            string now = BasketRules.Now();
            transaction["payAgreementID"] = agreement?["payAgreementID"];
            if (agreement != null && (string)agreement["type"] == "recurring")
            {
                agreement["active"] = true;
                agreement["cardEnding"] = cardEnding;
                transaction["statusID"] = TransactionStatuses.Refund;
                transaction["completed"] = now;
                transaction["paymentMethod"] = "Regular payment agreement";
                return true;
            }

            transaction["statusID"] = TransactionStatuses.Complete;
            transaction["paymentDate"] = now;
            foreach (JObject line in transaction["items"].Cast<JObject>())
            {
                PaymentsEndpoints.ApplyPaidLine(state, line);
            }

            transaction["paymentReference"] = "BRN-" + transaction["transactionID"] + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
            if (agreement != null)
            {
                agreement["active"] = true;
                agreement["lastUsed"] = now;
                agreement["cardEnding"] = (string)agreement["cardEnding"] ?? cardEnding;
                transaction["paymentMethod"] = "Saved card " + agreement["customerRef"];
            }
            else
            {
                transaction["paymentMethod"] = "Card ending " + cardEnding;
                if (saveCard && IsSecureTrading(transaction))
                {
                    transaction["saveCardRequested"] = true;
                    transaction["cardReference"] = cardReference;
                }
                else if (saveCard)
                {
                    SaveCard(state, transaction, cardReference);
                }
            }

            return true;
        }

        /// <summary>
        /// Saves the card a transaction was paid with as an active saved card of its site customer.
        /// </summary>
        public static JObject SaveCard(GatewayState state, JObject transaction, string cardReference)
        {
            string now = BasketRules.Now();
            JObject card = new JObject
            {
                ["payAgreementID"] = PayAgreementEndpoints.NextAgreementID(state),
                ["type"] = "savedCard",
                ["siteID"] = transaction["siteID"],
                ["siteCustomerID"] = transaction["siteCustomerID"],
                ["bankAccountID"] = transaction["bankAccountID"],
                ["paymentProcessorID"] = transaction["paymentProcessorID"],
                ["transactionID"] = transaction["transactionID"],
                ["customerRef"] = string.IsNullOrWhiteSpace(cardReference) ? "Card ending " + transaction["cardEnding"] : cardReference.Trim(),
                ["cardEnding"] = transaction["cardEnding"],
                ["dateCreated"] = now,
                ["lastUsed"] = now,
                ["active"] = true,
                ["cancelled"] = null
            };
            PayAgreementEndpoints.Agreements(state).Add(card);
            return card;
        }
    }

    public static class PaymentPageEndpoints
    {
        public const string PagePath = "/processor/pay";

        public static void Map(WebApplication app)
        {
            app.MapMethods(PagePath, new[] { "GET", "POST" }, async (HttpContext context, GatewayState state) =>
            {
                Dictionary<string, string> fields = await ReadFieldsAsync(context);
                JObject transaction = CardProcessor.TransactionByToken(state, Value(fields, "token"));
                return transaction == null ? Finished() : Page(state, transaction, fields, null);
            });

            app.MapMethods(PagePath + "/confirm", new[] { "GET", "POST" }, async (HttpContext context, GatewayState state) =>
            {
                Dictionary<string, string> fields = await ReadFieldsAsync(context);
                JObject transaction = CardProcessor.TransactionByToken(state, Value(fields, "token"));
                if (transaction == null)
                {
                    return Finished();
                }

                string cardNumber = new string(Value(fields, "cardNumber").Where(char.IsDigit).ToArray());
                List<string> errors = CardErrors(Value(fields, "cardholderName"), Value(fields, "cardNumber"), cardNumber, Value(fields, "expiryDate"), Value(fields, "securityCode"));
                if (errors.Count > 0)
                {
                    return Page(state, transaction, fields, errors);
                }

                JObject agreement = PaymentAgreement(state, transaction);
                bool saveCard = agreement == null && CanSaveCard(transaction) && Value(fields, "saveCard") == "true";
                bool paid = CardProcessor.Charge(state, transaction, agreement, cardNumber.Substring(cardNumber.Length - 4), saveCard, Value(fields, "cardReference"));
                string target = CardProcessor.IsSecureTrading(transaction) ? "/orderConfirmation" : "/paymentComplete.html";
                target += "?transactionID=" + transaction["transactionID"] + "&saveCardDetails=" + (paid && saveCard ? "true" : "false");
                // A declined card is shown on the processor's page first; its link returns to the school's app.
                return paid ? Results.Redirect(target) : Html("Payment declined", "<h1>Payment declined</h1><p>Your card was declined and nothing was taken.</p><p><a href=\"" + target + "\">Return to the school</a></p>");
            });

            app.MapMethods(PagePath + "/cancel", new[] { "GET", "POST" }, async (HttpContext context, GatewayState state) =>
            {
                Dictionary<string, string> fields = await ReadFieldsAsync(context);
                JObject transaction = CardProcessor.TransactionByToken(state, Value(fields, "token"));
                if (transaction == null)
                {
                    return Finished();
                }

                // Nothing was paid: the items go back to the basket.
                transaction["paymentToken"] = null;
                transaction["statusID"] = TransactionStatuses.Basket;
                return Results.Redirect("/paymentReturned.html?transactionID=" + transaction["transactionID"]);
            });

            app.MapGet("/paymentComplete.html", () => Html("Payment finished", "<p>The payment has finished. Returning to the app.</p>"));
            app.MapGet("/orderConfirmation", () => Html("Payment finished", "<p>The payment has finished. Returning to the app.</p>"));
            app.MapGet("/paymentReturned.html", () => Html("Payment cancelled", "<p>Nothing was paid. Returning to the app.</p>"));
        }

        private static async Task<Dictionary<string, string>> ReadFieldsAsync(HttpContext context)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> pair in context.Request.Query)
            {
                fields[pair.Key] = pair.Value.ToString();
            }

            if (context.Request.HasFormContentType)
            {
                foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> pair in await context.Request.ReadFormAsync())
                {
                    fields[pair.Key] = pair.Value.ToString();
                }
            }

            return fields;
        }

        private static string Value(Dictionary<string, string> fields, string name)
        {
            return fields.TryGetValue(name, out string value) ? value.Trim() : string.Empty;
        }

        private static JObject PaymentAgreement(GatewayState state, JObject transaction)
        {
            int? id = (int?)transaction["paymentAgreementID"];
            return id == null ? null : PayAgreementEndpoints.Agreements(state).Cast<JObject>().FirstOrDefault(a => (int)a["payAgreementID"] == id);
        }

        /// <summary>
        /// Cards are saved with the processors that offer saved cards (the app's payment options) and with the
        /// SecureTrading methods.
        /// </summary>
        private static bool CanSaveCard(JObject transaction)
        {
            int processor = (int)transaction["paymentProcessorID"];
            return processor == PayAgreementEndpoints.WorldpayRemoteAdmin || processor == PayAgreementEndpoints.Vms || CardProcessor.IsSecureTrading(transaction);
        }

        /// <summary>
        /// Only the form of the card details is checked here: a name, 12 to 19 digits that pass the
        /// Luhn check, an MM/YY expiry date that has not passed, and a 3 or 4 digit code. A real
        /// card processor also asks the card's issuer to authorize the card and code, which this
        /// stub never does, so any well-formed number is accepted as a card.
        /// </summary>
        private static List<string> CardErrors(string cardholderName, string typedNumber, string cardNumber, string expiryDate, string securityCode)
        {
            List<string> errors = new List<string>();
            if (cardholderName.Length == 0)
            {
                errors.Add("Please enter the name on the card.");
            }

            if (typedNumber.Any(c => !char.IsDigit(c) && c != ' ' && c != '-') || cardNumber.Length < 12 || cardNumber.Length > 19 || !LuhnValid(cardNumber))
            {
                errors.Add("Please enter a valid card number.");
            }

            string[] parts = expiryDate.Split('/');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int month) || !int.TryParse(parts[1], out int year) || month < 1 || month > 12 || year < 0 || year > 9999
                || new DateTime(year < 100 ? 2000 + year : year, month, 1).AddMonths(1) <= DateTime.UtcNow.Date)
            {
                errors.Add("Please enter an expiry date (MM/YY) that has not passed.");
            }

            if ((securityCode.Length != 3 && securityCode.Length != 4) || !securityCode.All(char.IsDigit))
            {
                errors.Add("Please enter the 3 or 4 digit security code.");
            }

            return errors;
        }

        private static bool LuhnValid(string digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int digit = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    digit *= 2;
                    if (digit > 9)
                    {
                        digit -= 9;
                    }
                }

                sum += digit;
            }

            return sum % 10 == 0;
        }

        /// <summary>
        /// The payment page: who is paid, the lines and total (or the regular payment's schedule), the card form
        /// with Pay, and Cancel.
        /// </summary>
        private static IResult Page(GatewayState state, JObject transaction, Dictionary<string, string> fields, List<string> errors)
        {
            string E(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
            string token = (string)transaction["paymentToken"];
            JObject agreement = PaymentAgreement(state, transaction);
            bool recurring = agreement != null && (string)agreement["type"] == "recurring";
            int total = BasketRules.Total(transaction);

            StringBuilder body = new StringBuilder();
            body.Append("<h1>").Append(E((string)UserEndpoints.Site(state, (int)transaction["siteID"])?["siteName"])).Append("</h1>");
            body.Append("<p>").Append(E((string)transaction["groupName"])).Append("</p><table>");
            foreach (JObject line in transaction["items"].Cast<JObject>())
            {
                string quantity = (bool)line["purchasableByQuantity"] ? " x " + line["quantity"] : string.Empty;
                body.Append("<tr><td>").Append(E(line["name"] + quantity + " (" + line["accountName"] + ")")).Append("</td><td>")
                    .Append(E(BasketRules.Money((int)line["paymentAmount"]))).Append("</td></tr>");
            }

            body.Append("</table>");
            if (recurring)
            {
                body.Append("<p>Regular payment: ").Append(E(PayAgreementEndpoints.Schedule(agreement))).Append(", first payment on ")
                    .Append(E(BasketRules.ParseDate((string)agreement["startDate"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)))
                    .Append(". Nothing is taken today.</p>");
            }
            else
            {
                body.Append("<p>Total to pay: ").Append(E(BasketRules.Money(total))).Append("</p>");
                if (agreement != null)
                {
                    body.Append("<p>This card will be saved as ").Append(E((string)agreement["customerRef"])).Append(".</p>");
                }
            }

            if (transaction["billing"] is JObject billing)
            {
                body.Append("<p>Billing: ").Append(E(string.Join(" ", new[] { (string)billing["title"], (string)billing["firstName"], (string)billing["lastName"] }.Where(s => !string.IsNullOrEmpty(s)))))
                    .Append(", ").Append(E((string)billing["postcode"])).Append("</p>");
            }

            foreach (string error in errors ?? new List<string>())
            {
                body.Append("<p>").Append(E(error)).Append("</p>");
            }

            body.Append("<form method=\"post\" action=\"").Append(PagePath).Append("/confirm\">");
            body.Append("<input type=\"hidden\" name=\"token\" value=\"").Append(E(token)).Append("\">");
            body.Append("<label>Name on card <input type=\"text\" name=\"cardholderName\" value=\"").Append(E(Value(fields, "cardholderName"))).Append("\"></label>");
            body.Append("<label>Card number <input type=\"text\" name=\"cardNumber\" value=\"").Append(E(Value(fields, "cardNumber"))).Append("\"></label>");
            body.Append("<label>Expiry date (MM/YY) <input type=\"text\" name=\"expiryDate\" value=\"").Append(E(Value(fields, "expiryDate"))).Append("\"></label>");
            body.Append("<label>Security code <input type=\"password\" name=\"securityCode\" value=\"\"></label>");
            if (agreement == null && CanSaveCard(transaction))
            {
                body.Append("<label><input type=\"checkbox\" name=\"saveCard\" value=\"true\"").Append(Value(fields, "saveCard") == "true" ? " checked" : string.Empty)
                    .Append("> Save this card for future payments</label>");
                body.Append("<label>Card reference <input type=\"text\" name=\"cardReference\" value=\"").Append(E(Value(fields, "cardReference"))).Append("\"></label>");
            }

            body.Append("<button type=\"submit\">").Append(recurring ? "Set up regular payment" : "Pay " + E(BasketRules.Money(total))).Append("</button></form>");
            body.Append("<form method=\"post\" action=\"").Append(PagePath).Append("/cancel\">");
            body.Append("<input type=\"hidden\" name=\"token\" value=\"").Append(E(token)).Append("\">");
            body.Append("<button type=\"submit\">Cancel</button></form>");
            return Html("Card payment", body.ToString());
        }

        private static IResult Finished()
        {
            return Html("Card payment", "<p>This payment has finished or was not found.</p>", StatusCodes.Status404NotFound);
        }

        private static IResult Html(string title, string body, int statusCode = StatusCodes.Status200OK)
        {
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + "</title></head><body>" + body + "</body></html>";
            return Results.Content(html, "text/html", Encoding.UTF8, statusCode);
        }
    }
}
