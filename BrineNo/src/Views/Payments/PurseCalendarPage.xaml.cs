/*
 * Shows a calendar for one purse, with three constructors that all end in the same view-model
 * setup. The view model gets the site, purse, account and customer identifiers, plus the page's
 * key view and scroll view.
 */
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class PurseCalendarPage : Base.BaseContentPage {
    /// <summary>
    /// Only the purse ID and name come from the list item. Site, account and customer come from the
    /// currently selected account.
    /// </summary>
    public PurseCalendarPage(PurseListItem purse) : this(GlobalResources.Instance.SelectedAccount.SiteID,
      purse.ItemID,
      purse.Name,
      GlobalResources.Instance.SelectedAccount.AccountID,
      GlobalResources.Instance.SelectedAccount.FormattedName,
      GlobalResources.Instance.SelectedAccount.SiteCustomerID) {}
    public PurseCalendarPage(PurseCalendarListItem purseListItem) : this(purseListItem.SiteId,
      purseListItem.PurseId,
      purseListItem.PurseName,
      purseListItem.AccountId,
      purseListItem.AccountName,
      purseListItem.SiteCustomerId) {}
    public PurseCalendarPage(int siteId,
        int purseId,
        string purseName,
        int accountId,
        string accountName,
        int siteCustomerId) {
      InitializeComponent();
      // KeyView and CalendarScrollView are created by InitializeComponent, so this must come after
      // it.
      BindingContext = new PurseCalendarViewModel(siteId, purseId, purseName, accountId, accountName, siteCustomerId, KeyView, CalendarScrollView);
      ToolbarItems.Add(GlobalResources.Instance.BasketToolbarItem);
    }
    protected override void OrientationChanged(OrientationValue newOrientation) {
      base.OrientationChanged(newOrientation);
      // The key view is told of the new orientation after the base page has handled it.
      KeyView.OrientationChanged();
    }
  }
}
