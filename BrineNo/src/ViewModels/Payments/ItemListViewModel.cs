/*
 * Base for searchable list pages that load in pages: subclasses supply LoadMoreItems, and this
 * class handles the page lifecycle, failure display and the optional popup views set from outside.
 * The first appearance, and every appearance after a disappearance, starts a background load. More
 * pages load only once the list has items. A SELECTED_ACCOUNT_CHANGED message empties every
 * subscribed list but reloads only the one whose ItemListType matches. Each popup view present is
 * initialized on appearance and hidden on disappearance if visible.
 */
using BrineNo.Interfaces;
using BrineNo.Models;
using BrineNo.Resources;
using BrineNo.Views.Payments;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using BrineNo.ViewModels.Base;
using BrineNo.Resources.Messages;
using BrineNo.Exceptions;

namespace BrineNo.ViewModels.Payments
{
    public abstract class ItemListViewModel<T> : BaseViewModel, IRefreshable, IHandleRequestFailure where T : ISearchable
    {
        private bool _isRefreshing;
        private ObservableCollection<T> _items;
        private string _searchText = string.Empty;

        protected ItemListViewModel()
        {
            Items = new ObservableCollection<T>();

            // Searching filters nothing here; it raises an Items change so bindings read the
            // collection again.
            SearchCommand = new Command(DoSearchCommand, () => true);

            ShowConsentActionViewCommand = new Command<object>(async item => await DoShowConsentActionView(item));

            RefreshCommand = new Command(async () => await DoRefreshCommand(), () => true);

            // An empty list is left alone, because the first page comes from Initialize and not
            // from this command; the key argument is ignored.
            LoadMoreItemsCommand = new Command<object>(key =>
            {
                if (IsBusy || Items.Count == 0)
                    return;

                LoadMoreItems();
            });

            MessagingCenter.Subscribe<object, ItemListType>(this, AppConstants.SELECTED_ACCOUNT_CHANGED, (sender, itemListType) =>
                {
                    _items.Clear();
                    OnPropertyChanged("Items");
                    // A list of any other type stays empty until its next reload.
                    if (itemListType == ItemListType)
                    {
                        LoadMoreItems();
                    }
                });
        }

        protected override void OnAppearing()
        {
            if (SwitchAccountView != null)
            {
                SwitchAccountView.Initialize();
            }

            ConsentView?.Initialize();

            // OnDisappearing clears Initialized, so each reappearance loads the list again.
            if (!Initialized)
            {
                Initialize();
            }

            QuickPay?.Initialize();
            // The callback lets the quick-pay view reload the list.
            QuickPay?.SetReloadItems(() => LoadMoreItems());

            if (!Resources.GlobalResources.Instance.CustomerLoginData.Activated)
                Task.Run(async () => await CheckAccountVerification(Resources.GlobalResources.Instance.Username));
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Unsubscribing stops account-change messages from clearing and reloading a list that
            // has been cleaned up.
            MessagingCenter.Unsubscribe<object, ItemListType>(this, AppConstants.SELECTED_ACCOUNT_CHANGED);
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Marked at once, so a load still running when the page disappears (which clears the
            // mark) cannot mark it again and make the reappearing page skip its reload.
            Initialized = true;
            // Loads on a background task.
            Task.Run(async () =>
            {
                await LoadMoreItems();
            });
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            // Clearing the mark makes the next OnAppearing run Initialize and reload the list.
            Initialized = false;
            if (QuickPay != null && QuickPay.IsVisible)
            {
                await QuickPay.HideView();
            }
            if (SwitchAccountView != null && SwitchAccountView.IsVisible)
            {
                await SwitchAccountView.HideView();
            }
            if (ConsentView != null && ConsentView.IsVisible)
            {
                await ConsentView.HideView();
            }
        }

        #region MEMBERS

        public QuickPayView QuickPay { get; set; }

        public SwitchAccountView SwitchAccountView { get; set; }

        public ConsentActionView ConsentView { get; set; }

        public ICommand ShowConsentActionViewCommand { get; protected set; }

        protected ItemListType ItemListType { get; set; }

        private async Task DoShowConsentActionView(object parameter)
        {
            // The cast uses as, so any parameter that is not a TripListItem reaches SetItem as
            // null.
            Models.TripListItem trip = parameter as Models.TripListItem;
            ConsentView.SetItem(trip);
            await ConsentView.ShowView();
        }

        public ICommand LoadMoreItemsCommand { get; protected set; }

        public ICommand RefreshCommand { get; protected set; }

        private async Task DoRefreshCommand()
        {
            // Keeps IsRefreshing true for 2000 ms, so the refresh indicator shows for two seconds.
            IsRefreshing = true;
            await Task.Delay(2000);
            IsRefreshing = false;
        }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public ICommand SearchCommand { get; protected set; }

        private void DoSearchCommand()
        {
            OnPropertyChanged("Items");
        }

        public ObservableCollection<T> Items
        {
            get { return _items; }
            set
            {
                _items = value;
                OnPropertyChanged("Items");
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // Only a changed value raises the notification and runs the search; setting the
                // same text again does nothing.
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged("SearchText");
                    if (SearchCommand.CanExecute(null))
                        SearchCommand.Execute(null);
                }
            }
        }
        #endregion

        /// <summary>
        /// Subclasses add the next page to Items; it is called from Initialize,
        /// LoadMoreItemsCommand, the account-change message and the quick-pay reload.
        /// </summary>
        public abstract Task LoadMoreItems();

        /// <summary>
        /// With zero items the tap-to-refresh view is shown with the given message and retry
        /// enabled; any items hide it.
        /// </summary>
        protected void ProcessItemQuantity(string refreshMessage)
        {
            if (Items.Count > 0)
            {
                TapToRefreshAvailable = false;
            }
            else
            {
                RetryEnabled = true;
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = refreshMessage;
            }
        }

        /// <summary>
        /// An empty list gets the tap-to-refresh view and a non-empty one gets the retry popup over
        /// its items; only a retryable failure sets the popup's command to the given retry
        /// function, otherwise the popup's command is left unchanged and retry is disabled.
        /// </summary>
        public virtual void HandleRequestFailure(HttpCodeException e, Func<Task> retryFunction)
        {
            TapToRefreshViewMessage = Messages.ItemListPageTapToRefreshMessage;
            RetryEnabled = e.ShouldRetry;
            if (RetryEnabled)
            {
                if (Items.Count == 0)
                {
                    TapToRefreshAvailable = true;
                }
                else
                {
                    IsRetryVisible = true;
                    RetryPopupCommand = new Command(async () => await retryFunction());
                }
            }
            else
            {
                if (Items.Count == 0)
                {
                    TapToRefreshAvailable = true;
                }
                else
                {
                    IsRetryVisible = true;
                }
            }
        }
    }
}
