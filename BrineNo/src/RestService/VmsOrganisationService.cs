using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrineNo.RestService
{
    public static class VmsOrganisationService
    {
        private static readonly string VMS_ORGANISATIONS = @"/GatewayWebapp/data/mobile/vmsOrganisations";

        /// <summary>
        /// IDs of the VMS organisations whose purses are shown with the site's own purses.
        /// </summary>
        public static async Task<IEnumerable<int>> GetAllVmsOrganisationIdsAsync()
        {
            return await new RequestHandler().SendRequestAsync<List<int>>(VMS_ORGANISATIONS);
        }
    }
}
