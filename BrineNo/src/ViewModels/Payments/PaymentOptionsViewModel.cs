/*
 * Drives the payment-choice screens for one basket group. It loads the customer's saved cards,
 * lets the user pick a one-off payment (existing card, new card, or new card to be saved) or a
 * recurring agreement, then runs the checkout sequence. One instance is passed to both the one-off
 * and regular payment pages, so the card list, picker values, ErrorText and the recurring flag are
 * shared between them. DoProceedToPayment checks the transaction with the server, creates any
 * needed agreement, updates the transaction status, and requests the online payment. It then moves
 * to the processor page, a receipt, or back to the basket or home page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Payments;
using BrineNo.Models.Settings.PayAgreements;
using BrineNo.Resources;
using BrineNo.RestService;
using BrineNo.RestService.Settings;
using BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;
using BrineNo.Utility;
using BrineNo.Models.User;

namespace BrineNo.ViewModels.Payments
{
    public class PaymentOptionsViewModel : BaseViewModel
    {
        /// <summary>
        /// The group being paid. Its site, bank account, transaction and customer IDs feed every
        /// server call here. BankAccountID is read with .Value, so it must have a value whenever
        /// cards are loaded or an agreement is created.
        /// </summary>
        readonly SubBasketGroup _basketGroup;
        /// <summary>
        /// Chooses between the recurring and card branches in DoProceedToPayment. It starts false
        /// and is set by the two select commands or by IsRecurringPayment.
        /// </summary>
        bool _recurringPayment;
        /// <summary>
        /// When true, the basket membership check in OnAppearing is skipped and the group is not
        /// removed from the basket. Navigation returns to QuickTopupPage instead of BasketPage, and
        /// a payment with no processor URL always goes to the final status check.
        /// </summary>
        readonly bool _quickTopup;
        /// <summary>
        /// Passed to the saved-card lookup. When it is VMS, cards with BankAccountID -1 are also
        /// listed.
        /// </summary>
        readonly PaymentProcessorType _paymentProcessorType;

        /// <summary>
        /// With the default processor, IsFuturepay starts true. The commands are created here once,
        /// so both payment pages bind to the same handlers and state.
        /// </summary>
        public PaymentOptionsViewModel(SubBasketGroup basketGroup, bool quickTopup = false, PaymentProcessorType paymentProcessorType = PaymentProcessorType.WORLDPAYREMOTEADMIN)
        {
            PageTitle = Messages.FuturepayPaymentOptionsPageTitle;
            _basketGroup = basketGroup;
            _quickTopup = quickTopup;
            ErrorText = string.Empty;

            SavedCardDetails = new List<ListViewGrouping<SavedCardDetails>>();
            NumberOfPaymentsOptions = new List<string>();
            // Start date and its minimum both default to tomorrow. IsRecurringPaymentDetailsValid
            // rejects anything earlier, so with today the 10th, a start of the 10th fails and the
            // 11th passes.
            RegularPaymentStartDate = DateTime.Today.AddDays(1);
            MinimumRegularPaymentStartDate = DateTime.Today.AddDays(1);
            // CreateRecurringPaymentDetails reads this as a whole number; other text is rejected
            // by IsRecurringPaymentDetailsValid.
            RegularPaymentFrequency = "1";
            // The first time unit. Its Key becomes IntervalUnitID when the agreement is built.
            RegularPaymentFrequencyType = RegularPaymentFrequencyOptions[0];
            SaveNewCard = false;
            // Compared with the constructor argument, not the field, because the field is assigned
            // on the next line.
            IsFuturepay = paymentProcessorType == PaymentProcessorType.WORLDPAYREMOTEADMIN;
            _paymentProcessorType = paymentProcessorType;

            OneOffPaymentCommand = new Command(async () => await DoSelectOneOffPayment());
            RegularPaymentCommand = new Command(async () => await DoSelectRegularPayment());
            ProceedToPaymentCommand = new Command(async () => await DoProceedToPayment());
            // The command parameter is cast to SavedCardDetails, so the bound item must be of that
            // type.
            SelectCardDetails = new Command(cardDetails => DoSelectCardDetails((SavedCardDetails)cardDetails));
            TapToRefreshViewCommand = new Command(async () => await DoLoadSavedCardDetails());
        }

        /// <summary>
        /// The card load runs without being awaited here. The picker list is built straight away:
        /// the continuous option first, then "1" to "25", giving 26 entries.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // Load saved card details (hides busy indicator when complete). Posted to the main
            // thread, so the page appears first and the bound lists change on the UI thread.
            Device.BeginInvokeOnMainThread(async () => await DoLoadSavedCardDetails());

            // Populate pickers with selection options.
            var numberOfPaymentsOptions = new List<string> 
            { 
                Messages.FuturePayRegularAgreementContinuous
            };
            // These numeric strings are later parsed by CreateRecurringPaymentDetails. The
            // continuous entry does not parse and becomes NumPayments 0.
            numberOfPaymentsOptions.AddRange(Enumerable.Range(1, 25).Select(n => n.ToString()).ToList());
            NumberOfPaymentsOptions = numberOfPaymentsOptions;
        }

        /// <summary>
        /// Each time the page shows, it checks that the basket group is still in the active basket.
        /// If the basket is gone or no longer holds this TransactionGroupID, it pops back to the
        /// nearest basket, multiple-checkout or home page. Quick top-ups are not in the basket, so
        /// they skip the check.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            if (!_quickTopup)
            {
                if(GlobalResources.Instance.ActiveBasket == null || !GlobalResources.Instance.ActiveBasket.BasketItemGroups.Any(g => g.TransactionGroupID == _basketGroup.TransactionGroupID))
                {
                    await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToFirstPageOfType(new List<Type> { typeof(BasketPage), typeof(MultipleCheckoutPage), typeof(RootHomePage) }, Device.RuntimePlatform == Device.Android);
                }
            }
        }

        /// <summary>
        /// Set by the regular payment page, which can also be opened without the choice page.
        /// </summary>
        internal bool IsRecurringPayment
        {
            // Write-only, so a page opened directly can set the branch without going through
            // DoSelectRegularPayment.
            set => _recurringPayment = value;
        }

        public ICommand OneOffPaymentCommand { get; private set; }
        public ICommand RegularPaymentCommand { get; private set; }
        public ICommand ProceedToPaymentCommand { get; private set; }
        public ICommand SelectCardDetails { get; private set; }

        List<ListViewGrouping<SavedCardDetails>> _savedCardDetails;
        /// <summary>
        /// Two groups once loaded: first the single new-card placeholder, then the filtered saved
        /// cards. An empty list means no load has succeeded.
        /// </summary>
        public List<ListViewGrouping<SavedCardDetails>> SavedCardDetails
        {
            get => _savedCardDetails;
            set
            {
                _savedCardDetails = value;
                OnPropertyChanged(nameof(SavedCardDetails));
            }
        }

        string _selectedNumberOfPayments;
        public string SelectedNumberOfPayments
        {
            get => _selectedNumberOfPayments;
            set
            {
                _selectedNumberOfPayments = value;
                OnPropertyChanged(nameof(SelectedNumberOfPayments));
            }
        }

        string _regularPaymentFrequency;
        public string RegularPaymentFrequency
        {
            get => _regularPaymentFrequency;
            set
            {
                _regularPaymentFrequency = value;
                OnPropertyChanged(nameof(RegularPaymentFrequency));
            }
        }

        List<string> _numberOfPaymentsOptions;
        public List<string> NumberOfPaymentsOptions
        {
            get => _numberOfPaymentsOptions;
            set
            {
                _numberOfPaymentsOptions = value;
                OnPropertyChanged(nameof(NumberOfPaymentsOptions));
            }
        }

        /// <summary>
        /// Picker items come from the shared TimeUnits list. Each Key is the unit ID sent to the
        /// server, and each Value is the display text.
        /// </summary>
        public List<KeyValuePair<int, string>> RegularPaymentFrequencyOptions
        {
            get
            {
                return RecurringPaymentDetails.TimeUnits;
            }
        }

        KeyValuePair<int, string> _regularPaymentFrequencyType;
        public KeyValuePair<int, string> RegularPaymentFrequencyType
        {
            get => _regularPaymentFrequencyType;
            set
            {
                _regularPaymentFrequencyType = value;
                OnPropertyChanged(nameof(RegularPaymentFrequencyType));
            }
        }

        DateTime _regularPaymentStartDate;
        public DateTime RegularPaymentStartDate
        {
            get => _regularPaymentStartDate;
            set
            {
                _regularPaymentStartDate = value;
                OnPropertyChanged(nameof(RegularPaymentStartDate));
            }
        }

        DateTime _minimumRegularPaymentStartDate;
        public DateTime MinimumRegularPaymentStartDate
        {
            get => _minimumRegularPaymentStartDate;
            set
            {
                _minimumRegularPaymentStartDate = value;
                OnPropertyChanged(nameof(MinimumRegularPaymentStartDate));
            }
        }

        string _regularPaymentReference;
        public string RegularPaymentReference
        {
            get => _regularPaymentReference;
            set
            {
                _regularPaymentReference = value;
                OnPropertyChanged(nameof(RegularPaymentReference));
            }
        }

        bool _saveNewCard = false;
        public bool SaveNewCard
        {
            get => _saveNewCard;
            set
            {
                _saveNewCard = value;
                OnPropertyChanged(nameof(SaveNewCard));
            }
        }

        bool _isFuturepay = false;
        public bool IsFuturepay
        {
            get => _isFuturepay;
            set
            {
                _isFuturepay = value;
                OnPropertyChanged(nameof(IsFuturepay));
            }
        }

        string _errorText;
        public string ErrorText
        {
            get => _errorText;
            set
            {
                _errorText = value;
                OnPropertyChanged(nameof(ErrorText));
            }
        }

        /// <summary>
        /// Clears the list first, so a failed or offline load leaves nothing selectable.
        /// DoProceedToPayment then reports the load error instead of using stale cards. Busy,
        /// tap-to-refresh and retry flags are reset here, and are set again only on failure.
        /// </summary>
        async Task DoLoadSavedCardDetails()
        {
            IsBusy = true;
            TapToRefreshAvailable = false;
            RetryEnabled = false;
            SavedCardDetails = new List<ListViewGrouping<SavedCardDetails>>();
            try
            {
                if (GlobalResources.Instance.IsConnected)
                {
                    // Finds the bank ID paired with the group's site in the site links (Item1 is
                    // the site ID, Item2 is the bank ID) for the card lookup.
                    int basketBankId = GlobalResources.Instance.SiteLinks.FirstOrDefault(sl => sl.Item1 == _basketGroup.SiteID).Item2;
                    var savedCardDetails = await PayAgreementService.GetSavedCardDetailsAsync(_basketGroup.SiteID, basketBankId, _paymentProcessorType);

                    // A headerless group holding the entry that stands for paying with a new card.
                    var newCardGroup = new ListViewGrouping<SavedCardDetails>(string.Empty, false, false);
                    // PayAgreementID -1 marks the new-card entry. It starts selected, so after a
                    // successful load DoProceedToPayment always finds a selection. The negative ID
                    // is what routes it to the save-card branch or passes -1 as the agreement.
                    newCardGroup.Add(new SavedCardDetails() { CustomerRef = string.Empty, PayAgreementID = -1, IsSelected = true });

                    var existingCards = new ListViewGrouping<SavedCardDetails>(Messages.FuturePaySavedCardAgreementSavedCards, true, false);
                    foreach (var card in savedCardDetails)
                    {
                        // Keeps only cards for the basket group's bank account. For example, with
                        // BankAccountID 7, a card on account 7 is kept and one on account 3 is
                        // dropped. A card with -1 is kept only for VMS.
                        if (card.BankAccountID == _basketGroup.BankAccountID.Value ||
                            (card.BankAccountID == -1 && _paymentProcessorType == PaymentProcessorType.VMS))
                        {
                            existingCards.Add(card);
                        }
                    }

                    SavedCardDetails = new List<ListViewGrouping<SavedCardDetails>>
                    {
                        newCardGroup, existingCards
                    };
                }
                else
                {
                    // Offline: the list stays empty and the connection popup is shown, without
                    // enabling tap-to-refresh.
                    IsFailedConnectionPopUpVisible = true;
                }
                // Reached on both the online and offline paths, but not after an exception.
                IsRetryVisible = false;
            }
            catch (HttpCodeException)
            {
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.FuturePayPaymentOptionsCardDetailsLoadError;
                RetryEnabled = true;
            }
            catch (Exception ex)
            {
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.FuturePayPaymentOptionsCardDetailsLoadError;
                RetryEnabled = true;
                Crashes.TrackError(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The flag is set before the page is pushed so that a proceed from that page takes the
        /// card branch.
        /// </summary>
        async Task DoSelectOneOffPayment()
        {
            _recurringPayment = false;
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new FuturepayPaymentOptionsOneOffPaymentPage(this));
        }

        /// <summary>
        /// The same shared instance goes to the regular page, so the recurring fields it edits are
        /// the ones read at proceed time.
        /// </summary>
        async Task DoSelectRegularPayment()
        {
            _recurringPayment = true;
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new FuturepayPaymentOptionsRegularPaymentPage(this));
        }

        /// <summary>
        /// Runs in stages: connectivity, server validity check, agreement creation, transaction
        /// status update, payment request, then navigation. Each stage runs only if the previous
        /// one left no error. ErrorText is the gate for in-page validation and creation errors.
        /// Alerts are used for server-side failures.
        /// </summary>
        async Task DoProceedToPayment()
        {
            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            IsBusy = true;

            // -1 means no agreement. It becomes positive only when an agreement is created or an
            // existing card is chosen. An unsaved new card keeps -1, skips the first status
            // update, and is sent as -1 in the payment request.
            int agreementId = -1;
            // Cleared so that only errors raised during this attempt block the later stages.
            ErrorText = string.Empty;

            CheckoutValidationData validationData = null;
            // If the check throws, validationData stays null. Both branches below are then skipped
            // and only IsBusy is reset, after the alert has been shown.
            try
            {
                validationData = await TransactionService.CheckTransactionValidity(_basketGroup);
            }
            catch (HttpCodeException)
            {
                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.FuturepayValidityError, Messages.MiscOk);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.GenericError, Messages.MiscOk);
            }

            // The server reported that the basket changed. Its returned basket replaces the active
            // one, and the user is sent back to review it instead of paying.
            if (validationData != null && validationData.BasketError)
            {
                GlobalResources.Instance.ActiveBasket = validationData.MobileBasket;

                // Captured before the account refresh so that a removed or switched account can be
                // detected afterwards.
                int currentSiteId = GlobalResources.Instance.SelectedAccount.SiteID;
                // HTTP errors show the read-account alert without logging, and other exceptions
                // are also logged. The offline callback shows the connection popup, and the last
                // callback clears IsBusy.
                await SafeHttpSender.SafeCallHttpFunction(App.RefreshJoinedAccountsOnlineAsync,
                    (HttpCodeException e) => DisplayReadAccountError(e, false),
                    (Exception e) => DisplayReadAccountError(e, true),
                    () => { IsFailedConnectionPopUpVisible = true; },
                    () => { IsBusy = false; });
                // If the refresh dropped or changed the selected account, the alert is posted and
                // the app pops to home. Otherwise it pops back to the quick top-up or basket page.
                if (GlobalResources.Instance.SelectedAccount == null || GlobalResources.Instance.SelectedAccount.SiteID != currentSiteId)
                {
                    // Selected account has been removed.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Posted rather than awaited, so PopToHome on the next line runs without
                        // waiting for the user to dismiss the alert.
                        await Application.Current.MainPage.DisplayAlert(Messages.BasketChange, Messages.BasketChangeReason, Messages.AlertOK);
                    });
                    await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToHome();
                }
                else
                {
                    // No problem with selected account.
                    await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToFirstPageOfType(_quickTopup ? typeof(QuickTopupPage) : typeof(BasketPage));
                }
            }
            else if (validationData != null)
            {
                if (_recurringPayment)
                {
                    // Create the recurring payment agreement
                    var recurringPaymentDetails = CreateRecurringPaymentDetails();
                    // An invalid agreement sets ErrorText from the first failed check and makes no
                    // server call.
                    if (IsRecurringPaymentDetailsValid(recurringPaymentDetails, out string errorText))
                    {
                        try
                        {
                            // The server's copy replaces the local one, and its PayAgreementID
                            // becomes the agreement for the status update and payment request.
                            recurringPaymentDetails = await PayAgreementService.AddRecurringPaymentDetails(recurringPaymentDetails, _basketGroup.SiteCustomerID, _basketGroup.SiteID);
                            agreementId = recurringPaymentDetails.PayAgreementID;
                        }
                        catch (HttpCodeException)
                        {
                            ErrorText = Messages.FuturePayPaymentOptionsGenericServerError;
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);
                            ErrorText = Messages.GenericError;
                        }
                    }
                    else
                    {
                        ErrorText = errorText;
                    }
                }
                else
                {
                    // Get the selected saved card
                    var selected = SavedCardDetails.SelectMany((item) => item).FirstOrDefault(c => c.IsSelected);

                    // Null only when the list is empty, which happens after a failed or offline
                    // load.
                    if (selected == null)
                    {
                        // No cards were loaded, so there is nothing to pay with yet.
                        ErrorText = Messages.FuturePayPaymentOptionsCardDetailsLoadError;
                    }
                    else if (selected.PayAgreementID < 0 && SaveNewCard)
                    {
                        // Create saved card
                        var newSavedCardDetails = CreateSavedCardDetails(selected);
                        // Set here because CreateSavedCardDetails leaves the bank account unset.
                        newSavedCardDetails.BankAccountID = _basketGroup.BankAccountID.Value;
                        // Only the reference is checked. It is copied from the placeholder, which
                        // starts empty, so saving a new card fails here unless a reference was
                        // entered on it.
                        if (IsSavedCardDetailsValid(newSavedCardDetails, out string errorText))
                        {
                            try
                            {
                                // As in the recurring branch, the returned record supplies the new
                                // agreement ID.
                                newSavedCardDetails = await PayAgreementService.AddSavedCardDetails(newSavedCardDetails, _basketGroup.SiteCustomerID, _basketGroup.SiteID);
                                agreementId = newSavedCardDetails.PayAgreementID;
                            }
                            catch (HttpCodeException)
                            {
                                ErrorText = Messages.FuturePayPaymentOptionsGenericServerError;
                            }
                            catch (Exception ex)
                            {
                                Crashes.TrackError(ex);
                                ErrorText = Messages.GenericError;
                            }
                        }
                        else
                        {
                            ErrorText = errorText;
                        }
                    }
                    else
                    {
                        // Selected an existing saved card
                        agreementId = selected.PayAgreementID;
                    }
                }

                // Any validation or creation error above stops the flow here and stays visible on
                // the page.
                if (string.IsNullOrWhiteSpace(ErrorText))
                {
                    bool canProceed = true;
                    // The transaction status is updated before requesting payment only when an
                    // agreement exists. With an unsaved new card (-1) this step is skipped.
                    if (agreementId > 0)
                    {
                        try
                        {
                            var resp = await TransactionService.UpdateTransactionStatusAsync(_basketGroup.TransactionID, _basketGroup.SiteCustomerID, _basketGroup.SiteID);
                            // Proceeds only if the server answered and its Data flag is true. A
                            // false answer shows the server's own error message.
                            canProceed = resp != null && resp.Data;
                            if (!canProceed)
                            {
                                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, resp == null ? Messages.GenericError : resp.ErrorMessage, Messages.MiscOk);
                            }
                        }
                        catch (HttpCodeException)
                        {
                            canProceed = false;
                            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.FuturepayPaymentRequestError, Messages.MiscOk);
                        }
                        catch (Exception ex)
                        {
                            canProceed = false;
                            Crashes.TrackError(ex);
                            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.GenericError, Messages.MiscOk);
                        }
                    }

                    if (canProceed)
                    {
                        OnlinePaymentRequest result = null;
                        // Records that the payment request failed. With result null the no-URL
                        // branch runs, and this flag makes it show the processing notice instead
                        // of a receipt.
                        bool errorDisplayed = false;
                        try
                        {
                            result = await TransactionService.GetOnlinePaymentRequestAsync(_basketGroup.SiteID, _basketGroup.TransactionID, _basketGroup.SiteCustomerID, agreementId);
                        }
                        catch (HttpCodeException)
                        {
                            errorDisplayed = true;
                            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.FuturepayPaymentRequestError, Messages.MiscOk);
                        }
                        catch (Exception ex)
                        {
                            errorDisplayed = true;
                            Crashes.TrackError(ex);
                            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.GenericError, Messages.MiscOk);
                        }

                        // A URL means the payment continues in the processor page. The status is
                        // updated again first, and the page is pushed only if the server confirms
                        // with Data true.
                        if (result != null && !string.IsNullOrWhiteSpace(result.Url))
                        {
                            try
                            {
                                var resp = await TransactionService.UpdateTransactionStatusAsync(_basketGroup.TransactionID, _basketGroup.SiteCustomerID, _basketGroup.SiteID);
                                if (resp == null || !resp.Data)
                                {
                                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, resp == null ? Messages.GenericError : resp.ErrorMessage, Messages.MiscOk);
                                }
                                else
                                {
                                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PaymentProcessorPage(_basketGroup, result, _quickTopup));
                                }
                            }
                            catch (HttpCodeException)
                            {
                                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.CheckoutAddressPageFailedTransactionUpdate, Messages.MiscOk);
                            }
                            catch (Exception ex)
                            {
                                Crashes.TrackError(ex);
                                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.GenericError, Messages.MiscOk);
                            }
                        }
                        else
                        {
                            // Remove the processed basket group from the active basket.
                            if (!_quickTopup)
                            {
                                GlobalResources.Instance.RemoveFromBasket(_basketGroup);
                            }

                            // Check and update the final transaction status. Determine next page, either receipt or home.
                            if (GlobalResources.Instance.ActiveBasket == null || GlobalResources.Instance.ActiveBasket.BasketItemGroups.Count == 0 || _quickTopup)
                            {
                                // HTTP errors here are ignored and other exceptions are only
                                // logged, so a failed status read cannot interrupt the return
                                // home.
                                var status = await SafeHttpSender.SafeCallHttpFunction(async () =>
                                {
                                    return await TransactionService.GetTransactionStatusAsync(_basketGroup.TransactionID, _basketGroup.SiteCustomerID, _basketGroup.SiteID);
                                }, (HttpCodeException e) => { }, (Exception e) =>
                                {
                                    Crashes.TrackError(e);
                                }, () => { }, () => { });

                                await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToHome();

                                if (!errorDisplayed)
                                {
                                    // A receipt is shown only for Complete or FuturePayTemplate.
                                    // Any other status gets the processing notice, since the
                                    // payment may still finish later.
                                    if (status == (int)TransactionStatus.Complete || status == (int)TransactionStatus.FuturePayTemplate)
                                    {
                                        await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new RootReceiptPage(_basketGroup.TransactionID, _basketGroup.SiteCustomerID, _basketGroup.SiteID));
                                    }
                                    else
                                    {
                                        await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(Messages.TransactionProcessingTitle, Messages.TransactionProcessingText, Messages.TransactionProcessingButton);
                                    }
                                }
                                else
                                {
                                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(Messages.TransactionProcessingTitle, Messages.TransactionProcessingText, Messages.TransactionProcessingButton);
                                }
                            }
                            else
                            {
                                await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToFirstPageOfType(new List<Type> { typeof(MultipleCheckoutPage), typeof(RootHomePage) }, false);
                            }                          
                        }
                    }
                }
            }

            // Reached on every path except the early offline return.
            IsBusy = false;
        }

        /// <summary>
        /// Pass true only for unexpected exceptions. The alert is posted to the main thread so it
        /// can be raised from whichever thread the refresh callback runs on.
        /// </summary>
        static void DisplayReadAccountError(Exception e, bool logCrashException = false)
        {
            // Don't log 'expected' errors.
            if (logCrashException)
                Crashes.TrackError(e);

            // Notify user.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.BasketReadAccountError, Messages.AlertOK);
            });
        }

        /// <summary>
        /// Sets IsSelected on the card equal to the tapped one and clears every other card in both
        /// groups, so only the tapped card is picked up at proceed time.
        /// </summary>
        void DoSelectCardDetails(SavedCardDetails cardDetails)
        {
            foreach (var category in SavedCardDetails)
            {
                foreach (var card in category)
                {
                    card.IsSelected = card.Equals(cardDetails);
                }
            }
        }

        /// <summary>
        /// Turns picker text into numbers. A blank payment count gives null, which fails
        /// validation. "12" gives 12, and the continuous text gives 0, which passes. For frequency,
        /// "2" gives an interval multiplier of 2, while "abc" or blank gives 0, which fails
        /// validation. Amount is the sum of the group's item payment amounts, and the agreement
        /// starts inactive.
        /// </summary>
        RecurringPaymentDetails CreateRecurringPaymentDetails()
        {
            int? numPayments = null;
            if (!string.IsNullOrWhiteSpace(SelectedNumberOfPayments))
            {
                bool isNumber = int.TryParse(SelectedNumberOfPayments, out int parsedNumber);
                numPayments = isNumber ? parsedNumber : 0;
            }

            return new RecurringPaymentDetails()
            {
                DateCreated = DateTime.Now,
                Active = false,
                SiteCustomerID = _basketGroup.SiteCustomerID,
                TransactionID = _basketGroup.TransactionID,
                CustomerRef = RegularPaymentReference,
                StartDate = RegularPaymentStartDate,
                NumPayments = numPayments,
                IntervalMultiplier = int.TryParse(RegularPaymentFrequency, out int intervalMultiplier) ? intervalMultiplier : 0,
                IntervalUnitID = RegularPaymentFrequencyType.Key,
                Amount = _basketGroup.ItemDetails.Sum((t) => t.PaymentAmount),
                BankAccountID = _basketGroup.BankAccountID.Value
            };
        }

        /// <summary>
        /// Builds an inactive, never-used card record for this transaction, copying only the
        /// reference from the selection. The caller adds BankAccountID.
        /// </summary>
        SavedCardDetails CreateSavedCardDetails(SavedCardDetails selected)
        {
            return new SavedCardDetails()
            {
                DateCreated = DateTime.Now,
                Active = false,
                SiteCustomerID = _basketGroup.SiteCustomerID,
                TransactionID = _basketGroup.TransactionID,
                LastUsed = null,
                CustomerRef = selected != null ? selected.CustomerRef : string.Empty
            };
        }

        /// <summary>
        /// Checks only that a reference is present. The message is the same one used for a blank
        /// recurring reference.
        /// </summary>
        bool IsSavedCardDetailsValid(SavedCardDetails cardDetails, out string errorText)
        {
            errorText = string.Empty;
            if (string.IsNullOrWhiteSpace(cardDetails.CustomerRef))
            {
                errorText = Messages.FuturePayPaymentOptionsValidationBlankReference;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. For example, a start before tomorrow
        /// together with a blank reference reports only the early start date. NumPayments 0 passes
        /// because only a missing value is rejected.
        /// </summary>
        bool IsRecurringPaymentDetailsValid(RecurringPaymentDetails paymentDetails, out string errorText)
        {
            errorText = string.Empty;
            if (paymentDetails.StartDate.CompareTo(MinimumRegularPaymentStartDate) < 0)
            {
                errorText = Messages.FuturePayPaymentOptionsValidationEarlyStartDate;
                return false;
            }
            if (paymentDetails.IntervalMultiplier < 1)
            {
                errorText = Messages.FuturePayPaymentOptionsValidationInvalidFrequency;
                return false;
            }
            if (!paymentDetails.NumPayments.HasValue)
            {
                errorText = Messages.FuturePayPaymentOptionsValidationBlankNumberOfPayments;
                return false;
            }
            if (string.IsNullOrWhiteSpace(paymentDetails.CustomerRef))
            {
                errorText = Messages.FuturePayPaymentOptionsValidationBlankReference;
                return false;
            }
            return true;
        }
    }
}
