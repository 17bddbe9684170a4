/*
 * Asks the gateway whether the selected account has already submitted a given form. The path is
 * built from the selected account's site and account IDs plus the form ID, and the gateway returns
 * a boolean.
 */
using System.Threading.Tasks;
using BrineNo.Resources;

namespace BrineNo.RestService
{
    public static class FormService
    {
        /// <summary>
        /// The {siteID}, {accountID} and {formId} placeholders are filled in by the
        /// OnlinePathBuilder calls in IsFormSubmitted.
        /// </summary>
        private static readonly string FORM_SUBMITTED = @"/GatewayWebapp/data/sites/{siteID}/mobile/accounts/{accountID}/forms/{formId}/submitted";

        /// <summary>
        /// Whether the selected account has already submitted this form.
        /// </summary>
        public static async Task<bool> IsFormSubmitted(int formId)
        {
            // GlobalResources.Instance.SelectedAccount must be set before this is called, because
            // both IDs are read from it.
            return await new RequestHandler().SendRequestAsync<bool>(
                new OnlinePathBuilder(FORM_SUBMITTED)
                    .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                    .SetAccountID(GlobalResources.Instance.SelectedAccount.AccountID)
                    .SetPathVariable("formId", formId)
                    .Build());
        }
    }
}
