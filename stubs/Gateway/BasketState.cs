// Stands in for the gateway's open baskets: the transactions a parent builds up before paying. Shared by the areas
// that add lines (PaymentsEndpoints: trip payments, purse top-ups, shop items) and the basket area's endpoints that
// list, change, check and pay them. Data: seed.json "basket":
//   nextTransactionID, nextTransactionItemID  counters for new ids
//   paymentSettings  [{siteID, vmsOrganisationId, paymentProcessorID, vmsSubProviderID, bankAccountID}]: how a new
//                    transaction is paid (a VMS purse's lines go to a transaction of their own, paid through VMS)
//   transactions     [{transactionID, transactionGroupID, userID, siteID, siteCustomerID, vmsOrganisationId,
//                      groupName, statusID (TransactionStatus: 0 basket, 1 pending, 2 complete, ...), quickTopup,
//                      paymentProcessorID, vmsSubProviderID, bankAccountID, created,
//                      items: [TransactionItem as the app reads it {transactionItemId, siteId, name, modifierName,
//                              accountName, paymentAmount, unitPrice, quantity, purchasableByQuantity, error}
//                              plus what the line is for {itemType: "trip"|"purse"|"product", itemID, accountID,
//                              modifierOptionID}]}]
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public partial class GatewayState
    {
        public const int TransactionStatusBasket = 0;

        public JObject Basket => Area("basket");

        public JArray Transactions => (JArray)Basket["transactions"];

        /// <summary>
        /// The next id of the given counter ("nextTransactionID" or "nextTransactionItemID").
        /// </summary>
        public int NextBasketID(string counter)
        {
            int id = (int)Basket[counter];
            Basket[counter] = id + 1;
            return id;
        }

        public JObject FindTransaction(int transactionID)
        {
            return Transactions.Cast<JObject>().FirstOrDefault(t => (int)t["transactionID"] == transactionID);
        }

        /// <summary>
        /// The customer's transactions still in the basket (quick top-ups are paid at once and are not listed), all of
        /// them or one site customer's. A transaction handed to the processor (pending) stays in the basket until the
        /// processor settles it, so a payment page the parent leaves without paying or cancelling keeps its items.
        /// </summary>
        public IEnumerable<JObject> OpenTransactions(JObject customer, int? siteCustomerID = null)
        {
            return Transactions.Cast<JObject>().Where(t =>
                (int)t["userID"] == (int)customer["userID"]
                && ((int)t["statusID"] == TransactionStatusBasket || (int)t["statusID"] == TransactionStatuses.Pending)
                && !(bool)t["quickTopup"]
                && (siteCustomerID == null || (int)t["siteCustomerID"] == siteCustomerID));
        }

        /// <summary>
        /// The open basket transaction of the site customer for the payment route (vmsOrganisationId null: the
        /// school's own), started if there is none.
        /// </summary>
        public JObject OpenTransaction(JObject customer, int siteID, int siteCustomerID, int? vmsOrganisationId, string groupName)
        {
            return OpenTransactions(customer, siteCustomerID).FirstOrDefault(t => (int)t["siteID"] == siteID && (int?)t["vmsOrganisationId"] == vmsOrganisationId)
                ?? NewTransaction(customer, siteID, siteCustomerID, vmsOrganisationId, groupName, false);
        }

        /// <summary>
        /// Starts a transaction, paid as basket.paymentSettings says for its site or VMS organisation.
        /// </summary>
        public JObject NewTransaction(JObject customer, int siteID, int siteCustomerID, int? vmsOrganisationId, string groupName, bool quickTopup)
        {
            JObject settings = Basket["paymentSettings"].Cast<JObject>().FirstOrDefault(s => vmsOrganisationId != null
                ? (int?)s["vmsOrganisationId"] == vmsOrganisationId
                : (int?)s["vmsOrganisationId"] == null && (int)s["siteID"] == siteID);
            int transactionID = NextBasketID("nextTransactionID");
            JObject transaction = new JObject
            {
                ["transactionID"] = transactionID,
                ["transactionGroupID"] = transactionID,
                ["userID"] = customer["userID"],
                ["siteID"] = siteID,
                ["siteCustomerID"] = siteCustomerID,
                ["vmsOrganisationId"] = vmsOrganisationId,
                ["groupName"] = groupName,
                ["statusID"] = TransactionStatusBasket,
                ["quickTopup"] = quickTopup,
                ["paymentProcessorID"] = settings?["paymentProcessorID"],
                ["vmsSubProviderID"] = settings?["vmsSubProviderID"],
                ["bankAccountID"] = settings?["bankAccountID"],
                ["created"] = DateTime.UtcNow.ToString("o"),
                ["items"] = new JArray()
            };
            Transactions.Add(transaction);
            return transaction;
        }

        /// <summary>
        /// The app's Basket for the given transactions: one group per transaction, with the totals.
        /// </summary>
        public static JObject BasketJson(IEnumerable<JObject> transactions)
        {
            JArray groups = new JArray(transactions.Select(BasketGroupJson));
            return new JObject
            {
                ["basketItemGroups"] = groups,
                ["basketTotal"] = groups.Sum(g => (int)g["basketTotal"])
            };
        }

        /// <summary>
        /// A transaction as the app's SubBasketGroup.
        /// </summary>
        public static JObject BasketGroupJson(JObject transaction)
        {
            JArray items = new JArray(transaction["items"].Select(i => i.DeepClone()));
            return new JObject
            {
                ["groupName"] = transaction["groupName"],
                ["siteID"] = transaction["siteID"],
                ["siteCustomerID"] = transaction["siteCustomerID"],
                ["transactionID"] = transaction["transactionID"],
                ["transactionGroupID"] = transaction["transactionGroupID"],
                ["paymentProcessorID"] = transaction["paymentProcessorID"],
                ["vmsSubProviderID"] = transaction["vmsSubProviderID"],
                ["bankAccountID"] = transaction["bankAccountID"],
                ["statusID"] = transaction["statusID"],
                ["actioned"] = false,
                ["basketTotal"] = items.Sum(i => (int)i["paymentAmount"]),
                ["itemDetails"] = items
            };
        }
    }
}
