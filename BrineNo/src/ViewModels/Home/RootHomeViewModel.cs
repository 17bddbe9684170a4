/*
 * Supplies the home page's bindings: a command that opens the side menu, a command that pushes the
 * help page, and six tiles. Each tile names a target page type, and some tiles also pass
 * parameters. Both commands require Application.Current.MainPage to be a RootMasterDetailPage.
 */
using System.Windows.Input;
using BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Alerts;
using BrineNo.Views.Help;
using BrineNo.Views.Home;
using BrineNo.Views.ParentsEvening;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Home
{
    /// <summary>
    /// The home page's tiles, which open the same pages as the menu, its menu button, and its help
    /// button, which lists the help links (the menu's Help item opens the parent information link).
    /// </summary>
    public class RootHomeViewModel : BaseViewModel
    {
        public ICommand MenuTapped { get; }

        public ICommand HelpTapped { get; }

        public RootHomePageTileItem AccountBalancesTileItem { get; }

        public RootHomePageTileItem TripsTileItem { get; }

        public RootHomePageTileItem ProductsTileItem { get; }

        public RootHomePageTileItem AlertsTileItem { get; }

        public RootHomePageTileItem MealCalendarTileItem { get; }

        public RootHomePageTileItem ParentsEveningTileItem { get; }

        public RootHomeViewModel()
        {
            PageTitle = Messages.MenuHome;
            // The cast throws if MainPage is any other page type. Setting IsPresented opens the
            // master menu.
            MenuTapped = new Command(() => ((RootMasterDetailPage)Application.Current.MainPage).IsPresented = true);
            // HelpPage is pushed onto the Detail page's navigation stack, so it opens inside the
            // current detail and the menu stays available.
            HelpTapped = new Command(async () => await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new HelpPage()));
            // The three payment tiles share RootPaymentsPage as their target and differ only in
            // the list page type passed in Parameters.
            AccountBalancesTileItem = new RootHomePageTileItem { Title = Messages.MenuBalances, Icon = "HomeBalances.png", TargetType = typeof(RootPaymentsPage), Parameters = new object[] { typeof(PurseListPage) } };
            TripsTileItem = new RootHomePageTileItem { Title = Messages.MenuTrips, Icon = "HomeTrips.png", TargetType = typeof(RootPaymentsPage), Parameters = new object[] { typeof(TripListPage) } };
            ProductsTileItem = new RootHomePageTileItem { Title = Messages.MenuProducts, Icon = "HomeProducts.png", TargetType = typeof(RootPaymentsPage), Parameters = new object[] { typeof(StockItemListPage) } };
            // This tile and the two that follow carry no Parameters. Only their TargetType is set.
            AlertsTileItem = new RootHomePageTileItem { Title = Messages.MenuAlerts, Icon = "HomeAlerts.png", TargetType = typeof(RootAlertsPage) };
            MealCalendarTileItem = new RootHomePageTileItem { Title = Messages.MenuCalendar, Icon = "HomeCalendar.png", TargetType = typeof(PurseCalendarSelectionPage) };
            ParentsEveningTileItem = new RootHomePageTileItem { Title = Messages.MenuParentsEvening, Icon = "HomeParentsEvening.png", TargetType = typeof(ParentsEveningMeetingSelectionPage) };
        }
    }
}
