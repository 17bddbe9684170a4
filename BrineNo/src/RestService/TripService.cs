/*
 * Fetches and changes trip data for the currently selected account by building gateway URLs from
 * the templates below and sending each through a new RequestHandler. Every method reads the site,
 * account and, where the template needs it, the site customer from
 * GlobalResources.Instance.SelectedAccount at call time, so callers supply only a trip ID and any
 * body. GetTripListItemsAsync also reshapes the server's grouped list into one flat collection;
 * the other methods return the server response unchanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Models.User;
using BrineNo.Resources;

namespace BrineNo.RestService
{
    public static class TripService
    {
        /// <summary>
        /// Returns trip items grouped by the server; only {siteID} and {accountID} need filling.
        /// </summary>
        public static readonly string TRIPLISTITEMS = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/accounts/{accountID}/tripDetails";

        /// <summary>
        /// Gets a trip's details
        /// </summary>
        public static readonly string TRIPDETAILS = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/accounts/{accountID}/trips/{tripID}/details";

        /// <summary>
        /// Updates trip's checkbox value
        /// </summary>
        public static readonly string TRIPCHECKBOXUPDATE = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/tripdata/{tripID}/account/{accountID}/checkboxValue";

        /// <summary>
        /// Consent template with four placeholders: site, site customer, trip and account.
        /// </summary>
        public static readonly string PROVIDECONSENT = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/items/trip/{tripID}/consent/{accountID}";

        /// <summary>
        /// A v2 path for joining an account to a trip, with the same four placeholders as the
        /// consent template in a different order.
        /// </summary>
        public static readonly string ADDTOTRIP = OnlinePath.GATEWAYDATAURL + "/sites/{siteID}/mobile/v2/sitecustomers/{siteCustomerID}/items/trips/{tripID}/accounts/{accountID}";

        public static async Task<ObservableCollection<TripListItem>> GetTripListItemsAsync()
        {

            RequestHandler requestHandler = new RequestHandler();
            var pathBuilder = new OnlinePathBuilder(TRIPLISTITEMS).SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID).SetPathVariable("accountID", GlobalResources.Instance.SelectedAccount.AccountID);

            // The response is read as a list of groups, each holding its trip items in
            // ItemDetails.
            List<Group<TripListItem>> tripListItemsGroup = await requestHandler.SendRequestAsync<List<Group<TripListItem>>>(pathBuilder.Build(), null, RequestHandler.RequestType.GET);

            // The collection is created before the null check, so a null response yields an empty
            // collection rather than null.
            ObservableCollection<TripListItem> tripItems = new ObservableCollection<TripListItem>();
            if (tripListItemsGroup != null)
            {
                foreach (Group<TripListItem> group in tripListItemsGroup)
                {
                    // Groups are flattened in the order received, so items of the first group come
                    // first; groups of 2 and 3 items give 5 items in that order.
                    group.ItemDetails.ForEach(tripItems.Add);
                }
            }

            return tripItems;

        }

        public static async Task<TripDetails> GetTripDetailsAsync(int tripID)
        {
            RequestHandler requestHandler = new RequestHandler();

            string urlPath = new OnlinePathBuilder(TRIPDETAILS)
                                    .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                                    .SetPathVariable("accountID", GlobalResources.Instance.SelectedAccount.AccountID)
                                    .SetPathVariable("tripID", tripID)
                                    .Build();


            TripDetails tripDetails = await requestHandler.SendRequestAsync<TripDetails>(urlPath, null, RequestHandler.RequestType.GET);

            return tripDetails;
        }

        /// <summary>
        /// Sends the TripCheckBox as the PUT body; the returned WrappedResponse carries a nullable
        /// int.
        /// </summary>
        public static async Task<WrappedResponse<int?>> UpdateTripCheckBoxValueAsync(int tripID, TripCheckBox checkBox)
        {
            RequestHandler requestHandler = new RequestHandler();
            string urlPath = new OnlinePathBuilder(TRIPCHECKBOXUPDATE)
                            .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                            .SetPathVariable("tripID", tripID)
                            .SetPathVariable("accountID", GlobalResources.Instance.SelectedAccount.AccountID)
                            .Build();

            WrappedResponse<int?> response =
                await requestHandler.SendRequestAsync<WrappedResponse<int?>>(urlPath, data: checkBox,
                                                                             requestType: RequestHandler.RequestType.PUT);

            return response;
        }

        /// <summary>
        /// consentNotes is sent as the POST body; the placeholders are filled through
        /// SetPathVariable as well as the dedicated SetTripID and SetAccountID helpers.
        /// </summary>
        public static async Task<WrappedResponse<bool>> ProvideConsentOnTrip(int tripID, string consentNotes = "")
        {
            RequestHandler requestHandler = new RequestHandler();
            string urlPath = new OnlinePathBuilder(PROVIDECONSENT)
                            .SetPathVariable("siteCustomerID", GlobalResources.Instance.SelectedAccount.SiteCustomerID)
                            .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                            .SetTripID(tripID)
                            .SetAccountID(GlobalResources.Instance.SelectedAccount.AccountID)
                            .Build();

            WrappedResponse<bool> response =
                await requestHandler.SendRequestAsync<WrappedResponse<bool>>(urlPath, data: consentNotes,
                                                                             requestType: RequestHandler.RequestType.POST);

            return response;
        }

        /// <summary>
        /// Sends a POST with no body to the v2 endpoint and returns the server's ValidationData
        /// unchanged.
        /// </summary>
        public static async Task<ValidationData> AddAccountToTrip(int tripID)
        {
            RequestHandler requestHandler = new RequestHandler();
            string urlPath = new OnlinePathBuilder(ADDTOTRIP)
                            .SetSiteCustomerID(GlobalResources.Instance.SelectedAccount.SiteCustomerID)
                            .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                            .SetTripID(tripID)
                            .SetAccountID(GlobalResources.Instance.SelectedAccount.AccountID)
                            .Build();

            ValidationData response =
                await requestHandler.SendRequestAsync<ValidationData>(urlPath, data: null,
                                                                      requestType: RequestHandler.RequestType.POST);

            return response;
        }
    }
}
