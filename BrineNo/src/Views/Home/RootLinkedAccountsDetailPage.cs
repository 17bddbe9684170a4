using BrineNo.Resources;
using BrineNo.Views.Settings;

namespace BrineNo.Views.Home
{
    class RootLinkedAccountsDetailPage : RootMasterDetailPage
    {
        public bool IsNoAccounts { get; }

        public RootLinkedAccountsDetailPage() : base(new LinkedAccountsPage(), false)
        {
            // False only when the joined-accounts list exists and holds at least one entry. Null
            // login data or a null list gives true.
            IsNoAccounts = !(GlobalResources.Instance.CustomerLoginData?.JoinedAccountData?.Count > 0);
        }
    }
}
