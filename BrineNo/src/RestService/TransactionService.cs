/*
 * Builds gateway URLs for a customer's basket and for the transactions made from it, sends each
 * through a fresh RequestHandler and hands the deserialized response straight back to the caller.
 * Every method follows the same steps: start an OnlinePathBuilder from one of the URL templates
 * declared here, fill its brace placeholders and any request parameters, then await
 * SendRequestAsync with an HTTP verb and the type the response is read into. Site and customer
 * identifiers come from one of three places: GlobalResources.Instance.SelectedAccount for listing
 * the site basket and adding items, the TransactionItem's own SiteId for removing or updating, or
 * values the caller passes or holds in a SubBasketGroup for preparing, validating, paying, status,
 * completion and receipt. The class keeps no state between calls, so nothing here enforces an
 * order; the transaction-level methods only need a transactionID the caller already holds.
 */
using System.Threading.Tasks;

using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Models.Payments.Receipt;
using BrineNo.Models.User;
using BrineNo.Resources;

namespace BrineNo.RestService
{
    /// <summary>
    /// Every field is static readonly, so each URL template is composed from
    /// OnlinePath.GATEWAYDATAURL once, when the type is first initialized, and keeps that value
    /// from then on even if the base address changes later.
    /// </summary>
    internal static class TransactionService
    {
        /// <summary>
        /// Gets all the accounts on the current basket.
        /// </summary>
        public static readonly string MOBILE_BASKETS_GATEWAY = OnlinePath.GATEWAYDATAURL + "/mobile/baskets";

        /// <summary>
        /// Gets the details of the items in the current basket for a single account.
        /// </summary>
        public static readonly string MOBILE_BASKET = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/basket";

        /// <summary>
        /// Adds a purse to the current basket for a single account.
        /// </summary>
        public static readonly string MOBILE_BASKET_ADD_PURSE = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/purse/{itemID}";

        /// <summary>
        /// Adds a product to the current basket for a single account.
        /// </summary>
        public static readonly string MOBILE_BASKET_ADD_PRODUCT = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/product/{itemID}";

        /// <summary>
        /// Adds a trip to the current basket for a single account.
        /// </summary>
        public static readonly string MOBILE_BASKET_ADD_TRIP = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/trip/{itemID}";

        /// <summary>
        /// Removes an item from a basket.
        /// </summary>
        public static readonly string MOBILE_BASKET_REMOVE_ITEM = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactionItems/{transactionItemID}";

        /// <summary>
        /// Prepares the transaction for payment
        /// </summary>
        public static readonly string MOBILE_BASKET_PREPARE = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/{transactionID}/prepare";

        /// <summary>
        /// Checks the validity of a basket. 
        /// </summary>

        public static readonly string MOBILE_BASKET_VALIDITY = OnlinePath.GATEWAYDATAURL + "/mobile/basketValid";

        /// <summary>
        /// Checks the validity of a transaction. 
        /// </summary>

        public static readonly string MOBILE_TRANSACTION_VALIDITY = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/{transactionID}/transactionValid";

        /// <summary>
        /// Gets a payment request for the remote
        /// </summary>

        public static readonly string MOBILE_BASKET_PAYMENT_REQUEST = OnlinePath.GATEWAYDATAURL + "/mobile/sites/{siteID}/sitecustomers/{siteCustomerID}/carts/{transactionID}/paymentrequest";

        /// <summary>
        /// Gets and updates the transaction status
        /// </summary>
        public static readonly string MOBILE_TRANSACTION_STATUS = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/{transactionID}/status";

        /// <summary>
        /// Updates an item in a basket.
        /// </summary>
        public static readonly string MOBILE_BASKET_UPDATE = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactionItem/{transactionItemId}";

        /// <summary>
        /// Template for the completion check used by CheckTransactionForCompletion; like the other
        /// transaction templates it carries {siteID}, {siteCustomerID} and {transactionID}
        /// placeholders, which that method fills.
        /// </summary>
        public static readonly string MOBILE_TRANSACTION_COMPLETION_CHECK = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/{transactionID}/complete";

        /// <summary>
        /// Gets the receipt of a transaction
        /// </summary>

        public static readonly string MOBILE_TRANSACTION_RECEIPT = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/transactions/{transactionID}/receipt";



        /// <summary>
        /// Gets all baskets.
        /// </summary>
        /// <returns>The all basket async.</returns>
        public static async Task<Basket> GetAllBasketAsync()
        {
            // This template has no placeholders, so nothing is set before Build and the URL
            // carries no site or customer identifier, unlike GetSiteBasketAsync.
            string urlPath = new OnlinePathBuilder(MOBILE_BASKETS_GATEWAY)
                            .Build();

            // A new RequestHandler is created for this call, as in every other method here, so no
            // handler is shared between requests.
            RequestHandler requestHandler = new RequestHandler();
            Basket basket =
               await requestHandler.SendRequestAsync<Basket>(urlPath, data: null,
                                                                requestType: RequestHandler.RequestType.GET);

            return basket;
        }

        /// <summary>
        /// Gets the site basket async.
        /// </summary>
        public static async Task<Basket> GetSiteBasketAsync()
        {
            // Site and site customer are read from GlobalResources.Instance.SelectedAccount at the
            // moment of the call, so switching the selected account before calling changes whose
            // basket is fetched.
            string urlPath = new OnlinePathBuilder(MOBILE_BASKET)
                            .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                            .SetPathVariable("siteCustomerID", GlobalResources.Instance.SelectedAccount.SiteCustomerID)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            Basket basket =
               await requestHandler.SendRequestAsync<Basket>(urlPath, data: null,
                                                                requestType: RequestHandler.RequestType.GET);

            return basket;
        }

        /// <summary>
        /// Adds a purse to the user's basket
        /// </summary>
        /// <returns>The purse to basket async.</returns>
        /// <param name="purseID">Purse I.</param>
        /// <param name="paymentAmount">Payment amount.</param>
        /// <param name="quickTopup">If set to <c>true</c> quick topup.</param>
        public static async Task<BasketValidationData> AddPurseToBasketAsync(int purseID, int paymentAmount, bool quickTopup = false)
        {
            // Purse, product and trip additions all take the site, site customer and account from
            // the selected account; only the item ID and amounts come from the caller. For example
            // purseID 12 with paymentAmount 500 fills {itemID} with 12 and adds the request
            // parameters accountID, paymentAmount=500 and quickTopup=false when quickTopup is left
            // at its default.
            OnlinePathBuilder onlinePathBuilder = new OnlinePathBuilder(MOBILE_BASKET_ADD_PURSE)
                                                  .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                                                  .SetPathVariable("itemID", purseID)
                                                  .SetPathVariable("siteCustomerID", GlobalResources.Instance.SelectedAccount.SiteCustomerID)
                                                  .AddRequestParameter("accountID", GlobalResources.Instance.SelectedAccount.AccountID)
                                                  .AddRequestParameter("paymentAmount", paymentAmount)
                                                  .AddRequestParameter("quickTopup", quickTopup);

            RequestHandler requestHandler = new RequestHandler();
            // The POST carries no body; everything the server receives travels in the path and the
            // request parameters.
            BasketValidationData basketValidationData =
                await requestHandler.SendRequestAsync<BasketValidationData>(onlinePathBuilder.Build(), data: null,
                                                                            requestType: RequestHandler.RequestType.POST);

            return basketValidationData;
        }

        /// <summary>
        /// Adds a product to the user's basket
        /// </summary>
        /// <returns>The product to basket async.</returns>
        /// <param name="itemID">Item ID.</param>
        /// <param name="paymentAmount">Payment amount.</param>
        /// <param name="quantity">Quantity.</param>
        /// <param name="modifierOptionID">Modifier option I.</param>
        public static async Task<BasketValidationData> AddProductToBasketAsync(int itemID, int paymentAmount, int quantity, int? modifierOptionID)
        {
            // Same shape as the purse request, but on the product endpoint and with quantity as an
            // extra request parameter.
            OnlinePathBuilder onlinePathBuilder = new OnlinePathBuilder(MOBILE_BASKET_ADD_PRODUCT)
                                                  .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                                                  .SetPathVariable("itemID", itemID)
                                                  .SetPathVariable("siteCustomerID", GlobalResources.Instance.SelectedAccount.SiteCustomerID)
                                                  .AddRequestParameter("accountID", GlobalResources.Instance.SelectedAccount.AccountID)
                                                  .AddRequestParameter("paymentAmount", paymentAmount)
                                                  .AddRequestParameter("quantity", quantity);

            // A null modifierOptionID leaves the parameter out of the request entirely; the cast
            // below cannot fail because this check runs first.
            if (modifierOptionID != null)
            {
                onlinePathBuilder.AddRequestParameter("modifierOptionID", (int)modifierOptionID);
            }

            RequestHandler requestHandler = new RequestHandler();
            BasketValidationData basketValidationData =
                await requestHandler.SendRequestAsync<BasketValidationData>(onlinePathBuilder.Build(), data: null,
                                                                            requestType: RequestHandler.RequestType.POST);

            return basketValidationData;
        }

        /// <summary>
        /// Adds a trip to the user's basket
        /// </summary>
        /// <returns>The trip to basket async.</returns>
        /// <param name="itemID">Item ID.</param>
        /// <param name="paymentAmount">Payment amount.</param>
        public static async Task<BasketValidationData> AddTripToBasketAsync(int itemID, int paymentAmount)
        {

            // The trip's item ID fills {itemID} on the trip endpoint.
            OnlinePathBuilder onlinePathBuilder = new OnlinePathBuilder(MOBILE_BASKET_ADD_TRIP)
                                                  .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                                                  .SetPathVariable("itemID", itemID)
                                                  .SetPathVariable("siteCustomerID", GlobalResources.Instance.SelectedAccount.SiteCustomerID)
                                                  .AddRequestParameter("accountID", GlobalResources.Instance.SelectedAccount.AccountID)
                                                  .AddRequestParameter("paymentAmount", paymentAmount);

            RequestHandler requestHandler = new RequestHandler();
            BasketValidationData basketValidationData =
                await requestHandler.SendRequestAsync<BasketValidationData>(onlinePathBuilder.Build(), data: null,
                                                                            requestType: RequestHandler.RequestType.POST);

            return basketValidationData;

        }

        /// <summary>
        /// Removes the item from basket async.
        /// </summary>
        /// <returns>The item from basket async.</returns>
        /// <param name="transactionItem">Transaction item.</param>
        public static async Task<BasketValidationData> RemoveItemFromBasketAsync(TransactionItem transactionItem)
        {
            // Unlike the add methods, the site comes from the item itself and the site customer is
            // looked up from that site through GetSiteCustomerIDFromSiteID, so the URL follows the
            // item's site rather than the selected account.
            string urlPath = new OnlinePathBuilder(MOBILE_BASKET_REMOVE_ITEM)
                            .SetSiteID(transactionItem.SiteId)
                            .SetPathVariable("siteCustomerID", GlobalResources.Instance.GetSiteCustomerIDFromSiteID(transactionItem.SiteId))
                            .SetPathVariable("transactionItemID", transactionItem.TransactionItemId)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            // Removal is a DELETE with no body, and the server's BasketValidationData is returned
            // unchanged.
            BasketValidationData basketValidationData =
                await requestHandler.SendRequestAsync<BasketValidationData>(urlPath, data: null,
                                                                            requestType: RequestHandler.RequestType.DELETE);

            return basketValidationData;
        }

        /// <summary>
        /// Builds the same site and site-customer path as removal, from the item's own SiteId, but
        /// sends the whole TransactionItem as the POST body; the placeholder is spelled
        /// transactionItemId here to match the MOBILE_BASKET_UPDATE template.
        /// </summary>
        public static async Task<BasketValidationData> UpdateItemFromBasketAsync(TransactionItem transactionItem)
        {
            string urlPath = new OnlinePathBuilder(MOBILE_BASKET_UPDATE)
                            .SetSiteID(transactionItem.SiteId)
                            .SetPathVariable("siteCustomerID", GlobalResources.Instance.GetSiteCustomerIDFromSiteID(transactionItem.SiteId))
                            .SetPathVariable("transactionItemId", transactionItem.TransactionItemId)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            BasketValidationData basketValidationData =
                await requestHandler.SendRequestAsync<BasketValidationData>(urlPath, data: transactionItem,
                                                                            requestType: RequestHandler.RequestType.POST);

            return basketValidationData;
        }

        /// <summary>
        /// Prepares the transaction for payment.
        /// </summary>
        /// <returns>The transaction for payment async.</returns>
        /// <param name="subBasketGroup">Sub basket group.</param>
        /// <param name="checkoutData">Checkout data.</param>
        public static async Task<CheckoutValidationData> PrepareTransactionForPaymentAsync(SubBasketGroup subBasketGroup, CheckoutData checkoutData, bool quickTopup)
        {
            // The IDs come from the SubBasketGroup rather than the selected account, so the group
            // is prepared for whichever site and customer it records; quickTopup goes as a request
            // parameter and checkoutData as the POST body.
            string urlPath = new OnlinePathBuilder(MOBILE_BASKET_PREPARE)
                            .SetSiteID(subBasketGroup.SiteID)
                            .SetPathVariable("transactionID", subBasketGroup.TransactionID)
                            .SetPathVariable("siteCustomerID", subBasketGroup.SiteCustomerID)
                            .AddRequestParameter("quickTopup", quickTopup)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            CheckoutValidationData checkoutValidationData =
                await requestHandler.SendRequestAsync<CheckoutValidationData>(urlPath, data: checkoutData,
                                                                              requestType: RequestHandler.RequestType.POST);

            return checkoutValidationData;
        }
        

        /// <summary>
        /// Checks the validity of the basket.
        /// </summary>
        /// <returns>The basket async.</returns>
        public static async Task<CheckoutValidationData> CheckBasketValidityAsync()
        {
            // Like GetAllBasketAsync this URL has no placeholders, but it is sent as a POST with
            // no body and the answer is read as CheckoutValidationData.
            string urlPath = new OnlinePathBuilder(MOBILE_BASKET_VALIDITY)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            CheckoutValidationData checkoutValidationData =
                               await requestHandler.SendRequestAsync<CheckoutValidationData>(urlPath, data: null,
                                                                                             requestType: RequestHandler.RequestType.POST);

            return checkoutValidationData;
        }

        /// <summary>
        /// Checks the transaction validity.
        /// </summary>
        /// <returns>The transaction validity.</returns>
        /// <param name="subBasketGroup">Sub basket group.</param>
        public static async Task<CheckoutValidationData> CheckTransactionValidity(SubBasketGroup subBasketGroup)
        {
            // Uses the same SubBasketGroup fields as PrepareTransactionForPaymentAsync, but sends
            // no body and no quickTopup parameter.
            string urlPath = new OnlinePathBuilder(MOBILE_TRANSACTION_VALIDITY)
                            .SetSiteID(subBasketGroup.SiteID)
                            .SetPathVariable("transactionID", subBasketGroup.TransactionID)
                            .SetPathVariable("siteCustomerID", subBasketGroup.SiteCustomerID)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            CheckoutValidationData checkoutValidationData =
                               await requestHandler.SendRequestAsync<CheckoutValidationData>(urlPath, data: null,
                                                                                             requestType: RequestHandler.RequestType.POST);

            return checkoutValidationData;
        }

        /// <summary>
        /// All identifiers are passed in explicitly rather than read from the selected account.
        /// payAgreementID is always added as the payagreementid request parameter, so when the
        /// caller omits it the value -1 is still sent.
        /// </summary>
        public static async Task<OnlinePaymentRequest> GetOnlinePaymentRequestAsync(int siteID, int transactionID, int siteCustomerID, int payAgreementID = -1)
        {
            // This template puts /mobile before /sites and uses carts instead of transactions, yet
            // the same three placeholders are filled as for the other transaction endpoints.
            string urlPath = new OnlinePathBuilder(MOBILE_BASKET_PAYMENT_REQUEST)
                            .SetSiteID(siteID)
                            .SetPathVariable("siteCustomerID", siteCustomerID)
                            .SetPathVariable("transactionID", transactionID)
                            .AddRequestParameter("payagreementid", payAgreementID)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            OnlinePaymentRequest response =
                await requestHandler.SendRequestAsync<OnlinePaymentRequest>(urlPath, null,
                                                               RequestHandler.RequestType.GET);

            return response;
        }

        /// <summary>
        /// Shares MOBILE_TRANSACTION_STATUS with UpdateTransactionStatusAsync; here a GET reads the
        /// status back as a bare int.
        /// </summary>
        public static async Task<int> GetTransactionStatusAsync(int transactionID, int siteCustomerID, int siteID)
        {
            string urlPath = new OnlinePathBuilder(MOBILE_TRANSACTION_STATUS)
                            .SetSiteID(siteID)
                            .SetPathVariable("siteCustomerID", siteCustomerID)
                            .SetPathVariable("transactionID", transactionID)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            int transactionStatus =
                 await requestHandler.SendRequestAsync<int>(urlPath, null, RequestHandler.RequestType.GET);

            return transactionStatus;
        }

        /// <summary>
        /// Same URL as GetTransactionStatusAsync, but sent as a POST with no body, and the answer
        /// is read as a WrappedResponse&lt;bool&gt; instead of an int.
        /// </summary>
        public static async Task<WrappedResponse<bool>> UpdateTransactionStatusAsync(int transactionID, int siteCustomerID, int siteID)
        {
            string urlPath = new OnlinePathBuilder(MOBILE_TRANSACTION_STATUS)
                            .SetSiteID(siteID)
                            .SetPathVariable("siteCustomerID", siteCustomerID)
                            .SetPathVariable("transactionID", transactionID)
                            .Build();


            RequestHandler requestHandler = new RequestHandler();
            WrappedResponse<bool> transactionStatus =
                 await requestHandler.SendRequestAsync<WrappedResponse<bool>>(urlPath, null, RequestHandler.RequestType.POST);

            return transactionStatus;
        }

        /// <summary>
        /// Fetches the receipt with a GET for the IDs passed in, which do not depend on the
        /// selected account.
        /// </summary>
        public static async Task<Receipt> GetTransactionReceipt(int transactionID, int siteCustomerID, int siteID)
        {
            string urlPath = new OnlinePathBuilder(MOBILE_TRANSACTION_RECEIPT)
                            .SetSiteID(siteID)
                            .SetPathVariable("siteCustomerID", siteCustomerID)
                            .SetPathVariable("transactionID", transactionID)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            Receipt receipt =
                 await requestHandler.SendRequestAsync<Receipt>(urlPath, null, RequestHandler.RequestType.GET);

            return receipt;
        }

        /// <summary>
        /// Sends a POST with no body and returns the int the server answers with; saveCardDetails
        /// travels as a request parameter alongside the three filled path placeholders.
        /// </summary>
        public static async Task<int> CheckTransactionForCompletion(int transactionID, int siteCustomerID, int siteID, bool saveCardDetails)
        {
            string urlPath = new OnlinePathBuilder(MOBILE_TRANSACTION_COMPLETION_CHECK)
                            .SetSiteID(siteID)
                            .SetPathVariable("siteCustomerID", siteCustomerID)
                            .SetPathVariable("transactionID", transactionID)
                            .AddRequestParameter("saveCardDetails", saveCardDetails)
                            .Build();

            RequestHandler requestHandler = new RequestHandler();
            int statusCode =
                 await requestHandler.SendRequestAsync<int>(urlPath, null, RequestHandler.RequestType.POST);

            return statusCode;
        }
    }
}
