/*
 * Builds the payments area as three tab pages and picks the starting tab by comparing each page's
 * exact runtime type with the requested type. Cleanup is passed on to every tab whose binding
 * context implements ICleanup.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using BrineNo.Exceptions;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class RootPaymentsViewModel : BaseViewModel
    {
        public ObservableCollection<Page> Tabs { get; set; }

        public Page CurrentTab { get; set; }

        public RootPaymentsViewModel(System.Type initialPage)
        {
            // set page title
            PageTitle = Messages.RootPaymentsPageTitle;

            // populate tabs
            Tabs = new ObservableCollection<Page>
            {
                new PurseListPage { IconImageSource = "TabTrips.png" },
                new TripListPage { IconImageSource = "TabTrips.png" },
                new StockItemListPage { IconImageSource = "TabProducts.png" },
            };

            // determine initial tab
            foreach (var tab in Tabs)
            {
                // Type equality needs an exact match, so a subclass of a tab type is not matched;
                // if nothing matches, CurrentTab stays null.
                if (tab.GetType().Equals(initialPage))
                {
                    CurrentTab = tab;
                    break;
                }
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();

            // clean up child viewmodels
            foreach (var tab in Tabs)
            {
                // Tabs with no binding context, or one that is not ICleanup, are skipped.
                if (tab.BindingContext is Interfaces.ICleanup childViewModel)
                    childViewModel.Cleanup();
            }
        }
    }
}
