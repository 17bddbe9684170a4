// Stands in for the gateway's records of finished payments: a transaction's receipt (lines, VAT per code, gift
// aid, payment method and reference) and the payment history of a site customer (paid transactions and refunds,
// newest first, a page at a time, filtered by account or item). Data: seed.json "basket".transactions.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class PaymentRecordEndpoints
    {
        public const int HistoryPageSize = 10;

        private const string SiteCustomer = "/GatewayWebapp/data/sites/{siteID:int}/mobile/sitecustomers/{siteCustomerID:int}";

        public static void Map(WebApplication app)
        {
            app.MapGet(SiteCustomer + "/transactions/{transactionID:int}/receipt", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int transactionID) =>
                BasketEndpoints.ForTransaction(context, state, siteID, siteCustomerID, transactionID, (customer, transaction) =>
                {
                    int status = (int)transaction["statusID"];
                    if (status != TransactionStatuses.Complete && status != TransactionStatuses.FuturePayTemplate && status != TransactionStatuses.Refund)
                    {
                        return GatewayServer.Error("ReceiptPageError");
                    }

                    return GatewayServer.Json(Receipt(state, transaction));
                }));

            app.MapGet(SiteCustomer + "/payments", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, string direction, int? accountID, int? itemID, string fromDate) =>
                BasketEndpoints.ForSiteCustomer(context, state, siteID, siteCustomerID, customer =>
                {
                    DateTime? from = null;
                    if (!string.IsNullOrEmpty(fromDate))
                    {
                        try
                        {
                            from = BasketRules.ParseDate(fromDate);
                        }
                        catch (FormatException)
                        {
                            return Results.BadRequest();
                        }
                    }

                    IEnumerable<(DateTime Date, JObject Entry)> history = History(state, siteID, siteCustomerID, accountID ?? 0, itemID ?? 0);
                    if (string.Equals(direction, "older", StringComparison.OrdinalIgnoreCase))
                    {
                        history = history.Where(h => from == null || h.Date < from).Take(HistoryPageSize);
                    }
                    else
                    {
                        history = from == null ? history.Take(HistoryPageSize) : history.Where(h => h.Date > from);
                    }

                    return GatewayServer.Json(new JArray(history.Select(h => h.Entry)));
                }));
        }

        /// <summary>
        /// The site customer's paid transactions and refunds, newest first; with an account or item (not 0) only
        /// the transactions with such lines, showing those lines and their total.
        /// </summary>
        private static IEnumerable<(DateTime Date, JObject Entry)> History(GatewayState state, int siteID, int siteCustomerID, int accountID, int itemID)
        {
            List<(DateTime Date, JObject Entry)> history = new List<(DateTime Date, JObject Entry)>();
            foreach (JObject transaction in state.Transactions.Cast<JObject>())
            {
                int status = (int)transaction["statusID"];
                bool paid = status == TransactionStatuses.Complete || (status == TransactionStatuses.Refund && transaction["refundOf"]?.Type == JTokenType.Integer);
                if (!paid || (int)transaction["siteID"] != siteID || (int)transaction["siteCustomerID"] != siteCustomerID || transaction["paymentDate"]?.Type != JTokenType.String)
                {
                    continue;
                }

                JObject[] lines = transaction["items"].Cast<JObject>()
                    .Where(l => (accountID == 0 || (int)l["accountID"] == accountID) && (itemID == 0 || (int)l["itemID"] == itemID)).ToArray();
                if (lines.Length == 0)
                {
                    continue;
                }

                int total = lines.Sum(l => (int)l["paymentAmount"]);
                history.Add((BasketRules.ParseDate((string)transaction["paymentDate"]), new JObject
                {
                    ["transactionId"] = transaction["transactionID"],
                    ["siteId"] = siteID,
                    ["paymentDate"] = transaction["paymentDate"],
                    ["transactionItemsDetails"] = string.Join(", ", lines.Select(l => LineText(l) + " (" + l["accountName"] + ")")),
                    ["transactionTotal"] = total,
                    ["isNegative"] = total < 0
                }));
            }

            return history.OrderByDescending(h => h.Date).ThenByDescending(h => (int)h.Entry["transactionId"]);
        }

        private static string LineText(JObject line)
        {
            return ItemName(line) + ((bool)line["purchasableByQuantity"] && (int)line["quantity"] > 1 ? " x " + line["quantity"] : string.Empty);
        }

        private static string ItemName(JObject line)
        {
            return (string)line["name"] + (string.IsNullOrEmpty((string)line["modifierName"]) ? string.Empty : " - " + line["modifierName"]);
        }

        /// <summary>
        /// The app's Receipt; VAT per code is the VAT inside the gross: gross x rate / (100 + rate).
        /// </summary>
        public static JObject Receipt(GatewayState state, JObject transaction)
        {
            JObject[] lines = transaction["items"].Cast<JObject>().ToArray();
            JArray vatLines = new JArray(lines.Where(l => !string.IsNullOrEmpty((string)l["vatCode"]))
                .GroupBy(l => (string)l["vatCode"]).OrderBy(g => g.Key)
                .Select(g =>
                {
                    decimal rate = (decimal?)g.First()["vatRate"] ?? 0m;
                    decimal gross = g.Sum(l => (int)l["paymentAmount"]);
                    return new JObject
                    {
                        ["vatCode"] = g.Key,
                        ["vatRate"] = rate,
                        ["vatAmount"] = (int)Math.Round(gross * rate / (100m + rate), MidpointRounding.AwayFromZero)
                    };
                }));

            return new JObject
            {
                ["transactionID"] = transaction["transactionID"],
                ["siteName"] = UserEndpoints.Site(state, (int)transaction["siteID"])?["siteName"],
                ["date"] = new[] { "paymentDate", "completed", "created" }.Select(k => transaction[k]).First(d => d?.Type == JTokenType.String),
                ["paymentMethod"] = transaction["paymentMethod"],
                ["paymentReference"] = transaction["paymentReference"],
                ["total"] = BasketRules.Total(transaction),
                ["hasGiftAid"] = lines.Any(l => (bool?)l["giftAid"] ?? false),
                ["items"] = new JArray(lines.Select(l => new JObject
                {
                    ["name"] = ItemName(l),
                    ["accountName"] = l["accountName"],
                    ["quantity"] = l["quantity"],
                    ["vatCode"] = l["vatCode"],
                    ["total"] = l["paymentAmount"],
                    ["giftAid"] = (bool?)l["giftAid"] ?? false
                })),
                ["vatLines"] = vatLines
            };
        }
    }
}
