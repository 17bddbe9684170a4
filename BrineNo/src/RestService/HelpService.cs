using System.Collections.Generic;
using System.Threading.Tasks;
using BrineNo.Models;

namespace BrineNo.RestService
{
    public static class HelpService
    {
        /// <summary>
        /// Name of the help link opened from the menu's Help item.
        /// </summary>
        public const string PARENT_INFORMATION_PAGE = "ParentInformation";

        private static readonly string HELP_LINKS = @"/GatewayWebapp/data/mobile/helpLinks";
        private static readonly string HELP_LINK = @"/GatewayWebapp/data/mobile/helpLinks/{linkName}";

        public static async Task<BRINENOAppHelpLinks> GetHelpLink(string linkName)
        {
            return await new RequestHandler().SendRequestAsync<BRINENOAppHelpLinks>(
                new OnlinePathBuilder(HELP_LINK).SetPathVariable("linkName", linkName).Build());
        }

        /// <summary>
        /// Has no parameters because it is passed as a method group.
        /// </summary>
        public static async Task<List<BRINENOAppHelpLinks>> GetHelpLinks()
        {
            return await new RequestHandler().SendRequestAsync<List<BRINENOAppHelpLinks>>(HELP_LINKS);
        }
    }
}
