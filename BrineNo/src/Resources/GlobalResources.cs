using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BrineNo.Models.Login;
using BrineNo.Models.Payments;
using BrineNo.Models.Payments.Calendar;
using BrineNo.RestService;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BrineNo.Resources
{
    /// <summary>
    /// State shared by the whole app for the signed-in user: who they are, their linked accounts
    /// and sites, the selected account and the basket. XAML binds to it through
    /// {x:Static res:GlobalResources.Instance}, so every property raises PropertyChanged.
    /// </summary>
    public class GlobalResources : INotifyPropertyChanged
    {
        public static GlobalResources Instance { get; } = new GlobalResources();

        private string username;
        private CustomerLoginData customerLoginData;
        private JoinedAccountData selectedAccount;
        private Dictionary<int, SiteInfo> siteInfo = new Dictionary<int, SiteInfo>();
        private HashSet<Tuple<int, int>> siteLinks = new HashSet<Tuple<int, int>>();
        private Basket activeBasket;
        private ObservableCollection<TransactionItem> basketItems = new ObservableCollection<TransactionItem>();

        // Copied purse calendar weeks, keyed by (SiteID, PurseID). Kept in memory only.
        private readonly Dictionary<Tuple<int, int>, PurseCalendarWeekRow> copiedPurseCalendarWeeks = new Dictionary<Tuple<int, int>, PurseCalendarWeekRow>();

        public event PropertyChangedEventHandler PropertyChanged;

        private GlobalResources()
        {
            // The badge shows the number of basket items: "cart.png" when empty, "cart3.png" for
            // three items and "cartPlus.png" above nine.
            BasketToolbarItem = new BadgeToolbarItem
            {
                IconName = "cart",
                MaxValue = 9,
                Text = "cart",
                IconImageSource = "cart.png",
                AutomationId = Messages.Automation.BasketToolbarItem,
                Command = new Command(async () => await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new BasketPage()))
            };

            Connectivity.ConnectivityChanged += (sender, e) => OnPropertyChanged(nameof(IsConnected));
        }

        public string Username
        {
            get => username;
            set
            {
                username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        /// <summary>
        /// Null when nobody is signed in. Assigning the same instance again still raises
        /// PropertyChanged, so bindings pick up changes made inside it.
        /// </summary>
        public CustomerLoginData CustomerLoginData
        {
            get => customerLoginData;
            set
            {
                customerLoginData = value;
                OnPropertyChanged(nameof(CustomerLoginData));
            }
        }

        /// <summary>
        /// The pupil account the app is showing, or null when none is selectable. Every joined
        /// account is told that its IsSelectedAccount may have changed.
        /// </summary>
        public JoinedAccountData SelectedAccount
        {
            get => selectedAccount;
            set
            {
                selectedAccount = value;
                OnPropertyChanged(nameof(SelectedAccount));

                if (CustomerLoginData?.JoinedAccountData != null)
                {
                    foreach (var account in CustomerLoginData.JoinedAccountData)
                    {
                        account.OnPropertyChanged(nameof(JoinedAccountData.IsSelectedAccount));
                    }
                }
            }
        }

        /// <summary>
        /// Site details by SiteID, for every site with a linked account.
        /// </summary>
        public Dictionary<int, SiteInfo> SiteInfo
        {
            get => siteInfo;
            set
            {
                siteInfo = value;
                OnPropertyChanged(nameof(SiteInfo));
            }
        }

        /// <summary>
        /// One (SiteID, SiteUserID) pair per site the parent is linked to.
        /// </summary>
        public HashSet<Tuple<int, int>> SiteLinks
        {
            get => siteLinks;
            set
            {
                siteLinks = value;
                OnPropertyChanged(nameof(SiteLinks));
            }
        }

        /// <summary>
        /// Read live from the device; PropertyChanged is raised whenever connectivity changes.
        /// </summary>
        public bool IsConnected => Connectivity.NetworkAccess == NetworkAccess.Internet;

        public bool IsTablet => Device.Idiom == TargetIdiom.Tablet;

        public string CurrencyCode { get; } = "£";

        /// <summary>
        /// The user's basket across all sites. Setting it also rebuilds BasketItems and the badge
        /// count.
        /// </summary>
        public Basket ActiveBasket
        {
            get => activeBasket;
            set
            {
                activeBasket = value;
                RefreshBasketItems();
            }
        }

        /// <summary>
        /// Every item of every group in the active basket, in basket order.
        /// </summary>
        public ObservableCollection<TransactionItem> BasketItems => basketItems;

        /// <summary>
        /// The basket button shared by the pages that offer it.
        /// </summary>
        public BadgeToolbarItem BasketToolbarItem { get; }

        public async Task RefreshFullBasketAsync()
        {
            ActiveBasket = await TransactionService.GetAllBasketAsync();
        }

        /// <summary>
        /// Takes the group with the same TransactionID out of the local basket and recomputes the
        /// basket total, items and badge. The server is not told.
        /// </summary>
        public void RemoveFromBasket(SubBasketGroup basketGroup)
        {
            if (ActiveBasket?.BasketItemGroups == null)
            {
                return;
            }

            ActiveBasket.BasketItemGroups.RemoveAll(g => g.TransactionID == basketGroup.TransactionID);
            ActiveBasket.BasketTotal = ActiveBasket.BasketItemGroups.Sum(g => g.BasketTotal);
            RefreshBasketItems();
        }

        /// <summary>
        /// Throws when no joined account belongs to the site.
        /// </summary>
        public int GetSiteCustomerIDFromSiteID(int siteId)
        {
            return CustomerLoginData.JoinedAccountData.First(a => a.SiteID == siteId).SiteCustomerID;
        }

        /// <summary>
        /// Throws when the parent has no link to the site.
        /// </summary>
        public int GetSiteUserIDFromSiteId(int siteId)
        {
            return SiteLinks.First(link => link.Item1 == siteId).Item2;
        }

        /// <summary>
        /// The week copied for this site and purse, or null when none was copied.
        /// </summary>
        public PurseCalendarWeekRow GetCopiedPurseCalendarWeek(int siteId, int purseId)
        {
            return copiedPurseCalendarWeeks.TryGetValue(Tuple.Create(siteId, purseId), out var week) ? week : null;
        }

        /// <summary>
        /// A null week forgets the copy for this site and purse.
        /// </summary>
        public void SetCopiedPurseCalendarWeek(int siteId, int purseId, PurseCalendarWeekRow week)
        {
            var key = Tuple.Create(siteId, purseId);
            if (week == null)
            {
                copiedPurseCalendarWeeks.Remove(key);
            }
            else
            {
                copiedPurseCalendarWeeks[key] = week;
            }
        }

        private void RefreshBasketItems()
        {
            var groups = ActiveBasket?.BasketItemGroups ?? new List<SubBasketGroup>();
            basketItems = new ObservableCollection<TransactionItem>(groups.SelectMany(g => g.ItemDetails));
            BasketToolbarItem.BadgeValue = basketItems.Count;
            OnPropertyChanged(nameof(ActiveBasket));
            OnPropertyChanged(nameof(BasketItems));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
