/*
 * Client for the gateway's saved-card, recurring-payment and pay-agreement endpoints. Every method
 * follows the same steps: it creates a fresh RequestHandler and fills one of the route templates
 * below through OnlinePathBuilder. It then sends the request with the matching HTTP verb and
 * deserialises the response into the method's return type. The class holds no state of its own.
 * The two all-sites lookups read the logged-in username from GlobalResources.Instance, so they
 * depend on that being set first.
 */
using BrineNo.Models.Payments;
using BrineNo.Models.Settings.PayAgreements;
using BrineNo.Resources;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrineNo.RestService.Settings
{
    static class PayAgreementService
    {

        /// <summary>
        /// Each {name} placeholder in these templates is replaced by a builder call carrying the
        /// same name, so renaming a placeholder means updating every caller that sets it.
        /// </summary>
        public static readonly string GET_SAVED_CARD_DETAILS_ALL_SITES = "/GatewayWebapp/data/mobile/username/{username}/savedCardDetails";
        /// <summary>
        /// The query-string value paymentProcessorTypeID is filled the same way as the path
        /// segments.
        /// </summary>
        public static readonly string GET_SAVED_CARD_DETAILS = "/GatewayWebapp/data/sites/{siteID}/mobile/siteUser/{siteUserID}/savedCardDetails?paymentProcessorTypeID={paymentProcessorTypeID}";
        public static readonly string GET_RECURRING_PAYMENT_DETAILS = "/GatewayWebapp/data/mobile/username/{username}/recurringPaymentDetails";
        /// <summary>
        /// Used with DELETE; the response body is read as a bool.
        /// </summary>
        public static readonly string CANCEL_FUTUREPAY_AGREEMENT = "/GatewayWebapp/data/mobile/gateway/sites/{siteID}/sitecustomers/{siteCustomerID}/payagreement/{payAgreementID}";
        public static readonly string ADD_SAVED_CARD_DETAILS = "/GatewayWebapp/data/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/savedCardDetails";
        public static readonly string ADD_RECURRING_PAYMENT_DETAILS = "/GatewayWebapp/data/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/recurringPaymentDetails";
        public static readonly string ACTIVE_REGULAR_AGREEMENT_COUNT = "/GatewayWebapp/data/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/activeRegularPayAgreementCount";

        /// <summary>
        /// Returns the saved cards for the current username across every site, with no site or
        /// customer IDs needed.
        /// </summary>
        public static async Task<IList<SavedCardDetails>> GetSavedCardDetailsAllSitesAsync()
        {
            RequestHandler handler = new RequestHandler();
            OnlinePathBuilder builder = new OnlinePathBuilder(GET_SAVED_CARD_DETAILS_ALL_SITES)
                .SetPathVariable("username", GlobalResources.Instance.Username);
            return await handler.SendRequestAsync<IList<SavedCardDetails>>(builder.Build(),
                null, RequestHandler.RequestType.GET);
        }

        /// <summary>
        /// The processor type is sent as its underlying integer value, so the enum's numbering must
        /// match the server's IDs.
        /// </summary>
        public static async Task<IList<SavedCardDetails>> GetSavedCardDetailsAsync(int siteID, int siteUserID, PaymentProcessorType paymentProcessorType)
        {
            RequestHandler handler = new RequestHandler();
            OnlinePathBuilder builder = new OnlinePathBuilder(GET_SAVED_CARD_DETAILS)
                .SetPathVariable("siteUserID", siteUserID)
                .SetPathVariable("paymentProcessorTypeID", (int)paymentProcessorType)
                .SetSiteID(siteID);
            // GET requests pass null as the body.
            return await handler.SendRequestAsync<IList<SavedCardDetails>>(builder.Build(),
                null, RequestHandler.RequestType.GET);
        }

        /// <summary>
        /// Returns the recurring payment details for the current username across every site.
        /// </summary>
        public static async Task<IList<RecurringPaymentDetails>> GetRecurringPaymentDetailsAllSitesAsync()
        {
            RequestHandler handler = new RequestHandler();
            OnlinePathBuilder builder = new OnlinePathBuilder(GET_RECURRING_PAYMENT_DETAILS)
                .SetPathVariable("username", GlobalResources.Instance.Username);
            return await handler
                .SendRequestAsync<IList<RecurringPaymentDetails>>(builder.Build(),
                null, RequestHandler.RequestType.GET);
        }

        /// <summary>
        /// Sends a DELETE for the given agreement, scoped to that site and site customer, and
        /// returns the server's bool response as received.
        /// </summary>
        public static async Task<bool> CancelPayAgreement(int siteCustomerID, int payAgreementID, int siteID)
        {
            RequestHandler handler = new RequestHandler();
            OnlinePathBuilder builder = new OnlinePathBuilder(CANCEL_FUTUREPAY_AGREEMENT)
                .SetPathVariable("siteCustomerID", siteCustomerID)
                .SetPathVariable("payAgreementID", payAgreementID)
                .SetSiteID(siteID);
            return await handler.SendRequestAsync<bool>(builder.Build(), null, RequestHandler.RequestType.DELETE);
        }

        /// <summary>
        /// Posts the supplied card details as the request body and returns the SavedCardDetails
        /// object sent back in the response.
        /// </summary>
        public static async Task<SavedCardDetails> AddSavedCardDetails(SavedCardDetails cardDetails, int siteCustomerID, int siteID)
        {
            RequestHandler handler = new RequestHandler();
            OnlinePathBuilder builder = new OnlinePathBuilder(ADD_SAVED_CARD_DETAILS)
                .SetPathVariable("siteCustomerID", siteCustomerID)
                .SetSiteID(siteID);
            return await handler.SendRequestAsync<SavedCardDetails>(builder.Build(), cardDetails, RequestHandler.RequestType.POST);
        }

        /// <summary>
        /// Posts the supplied recurring payment details and returns the RecurringPaymentDetails
        /// object from the response.
        /// </summary>
        public static async Task<RecurringPaymentDetails> AddRecurringPaymentDetails(RecurringPaymentDetails paymentDetails, int siteCustomerID, int siteID)
        {
            RequestHandler handler = new RequestHandler();
            OnlinePathBuilder builder = new OnlinePathBuilder(ADD_RECURRING_PAYMENT_DETAILS)
                .SetPathVariable("siteCustomerID", siteCustomerID)
                .SetSiteID(siteID);
            return await handler.SendRequestAsync<RecurringPaymentDetails>(builder.Build(), paymentDetails, RequestHandler.RequestType.POST);
        }

        /// <summary>
        /// Returns the number of regular pay agreements an account has assuming the site supports regular payments which is checked in the settings.
        /// </summary>
        /// <param name="siteID">The selected board's site ID</param>
        /// <param name="siteCustomerID">The site user's authenticated site customer id</param>
        public static async Task<int> GetActiveRegularAgreementCount(int siteID, int siteCustomerID)
        {
            RequestHandler handler = new RequestHandler();
            // Unlike the other methods, this one sets the customer ID through SetSiteCustomerID
            // rather than SetPathVariable, and it builds the URL string in one chain.
            string url = new OnlinePathBuilder(ACTIVE_REGULAR_AGREEMENT_COUNT)
                 .SetSiteID(siteID)
                 .SetSiteCustomerID(siteCustomerID)
                 .Build();

            // The response body is deserialised straight into an int count.
            return await handler.SendRequestAsync<int>(url, null, RequestHandler.RequestType.GET);
        }

    }
}
