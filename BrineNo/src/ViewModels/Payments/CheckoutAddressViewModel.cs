/*
 * Handles the address step of checkout for one sub-basket group. The constructor sets the button
 * text and binds ProceedCommand to the group's payment processor type. DoProceedToPayment
 * optionally saves the address, then sends the login names and this page's Address to the server
 * to prepare the transaction. On a clean result it fetches the online payment request and opens an
 * options page or the processor page. On a basket error it refreshes accounts and pops back, and
 * on an address error it lists the errors in place. OnAppearing pops the page away when its group
 * has left the active basket, except for quick top-ups; shared state lives in the GlobalResources
 * singleton.
 */
using BrineNo.Models.Payments;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using BrineNo.Views.Base;
using BrineNo.Exceptions;
using BrineNo.Utility;

namespace BrineNo.ViewModels.Payments
{
    /// <summary>
    /// Address step for one basket group; saves the address if asked, validates the transaction and
    /// routes to the payment page the server allows.
    /// </summary>
    public class CheckoutAddressViewModel : NameAndAddressViewModel
    {
        /// <summary>
        /// Fixed at construction; it supplies the site, transaction and customer IDs for every
        /// server call here, and its TransactionGroupID for the check in OnAppearing.
        /// </summary>
        private readonly SubBasketGroup subBasketGroup;
        /// <summary>
        /// Decides whether a basket error replaces the active basket, which page the flow pops back
        /// to, and whether OnAppearing checks the basket; it is also passed to the service and to
        /// the next pages.
        /// </summary>
        private readonly bool quickTopup;
        private bool _saveAddress;
        private string _proceedText;

        /// <summary>
        /// Callers that pass no flag get the normal basket checkout.
        /// </summary>
        public CheckoutAddressViewModel(SubBasketGroup subBasketGroup, bool quickTopup = false)
        {
            PageTitle = Messages.CheckoutAddressPageTitle;

            this.subBasketGroup = subBasketGroup;
            SaveAddress = false;
            this.quickTopup = quickTopup;
            // PocketPointsWithFuturePay leads to an options screen, so the button text differs;
            // PaymentProcessorID must have a value here and in the command.
            ProceedText = subBasketGroup.PaymentProcessorID.Value == (int) PaymentProcessorType.PocketPointsWithFuturePay
                                ? Messages.CheckoutAddressPageProceedToPaymentOptions
                                : Messages.CheckoutAddressPageProceedToPayment;

            // The lambda reads PaymentProcessorID when the command runs, not when it is built, so
            // it uses whatever value the group holds at that moment.
            ProceedCommand = new Command(async () => await DoProceedToPayment((PaymentProcessorType)subBasketGroup.PaymentProcessorID.Value));
            
        }

        public ICommand ProceedCommand { get; protected set; }

        /// <summary>
        /// When offline, only the connection popup is raised; IsBusy and the retry banner are left
        /// as they were.
        /// </summary>
        private async Task DoProceedToPayment(PaymentProcessorType paymentProcessorType)
        {
            if (GlobalResources.Instance.IsConnected)
            {
                IsBusy = true;
                IsRetryVisible = false;

                // The address is saved before validation, so a later validation failure still
                // leaves it saved.
                if (SaveAddress)
                {
                    await UpdateAddress();
                }

                try
                {
                    // The returned AddressError and BasketError flags pick one of three routes:
                    // payment, basket recovery, or listing the address errors.
                    var validationData = await PrepareTransactionForPayment();
                    
                    if (!validationData.AddressError && !validationData.BasketError)
                    {
                        // The flags on this request choose the next page, and the request itself
                        // is handed to PaymentProcessorPage.
                        OnlinePaymentRequest result = await TransactionService.GetOnlinePaymentRequestAsync(subBasketGroup.SiteID, subBasketGroup.TransactionID, subBasketGroup.SiteCustomerID, -1);
                        // Payment options: one-off plus recurring offers a choice, one-off alone
                        // opens the one-off page, recurring alone opens the regular page.
                        if (result.AllowPaymentOptions)
                        {
                            if (result.OneOffPayments)
                            {
                                if (result.RecurringPayments)
                                {
                                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new FuturepayPaymentOptionsChoicePage(subBasketGroup, quickTopup, paymentProcessorType));
                                }
                                else
                                {
                                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new FuturepayPaymentOptionsOneOffPaymentPage(new PaymentOptionsViewModel(subBasketGroup, quickTopup, paymentProcessorType)));
                                }
                            }
                            else
                            {
                                // This branch is reached when options are allowed and
                                // OneOffPayments is false; RecurringPayments is not checked here.
                                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new FuturepayPaymentOptionsRegularPaymentPage(new PaymentOptionsViewModel(subBasketGroup, quickTopup, paymentProcessorType)));
                            }
                        }
                        else
                        {
                            try
                            {
                                // Without options the transaction status is updated first, and the
                                // payment processor page opens only if the server reports success.
                                var response = await TransactionService.UpdateTransactionStatusAsync(subBasketGroup.TransactionID, subBasketGroup.SiteCustomerID, subBasketGroup.SiteID);
                                // If the server reports failure, its own ErrorMessage is shown in
                                // an untitled alert and the user stays on this page.
                                if (!response.Data)
                                {
                                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, response.ErrorMessage, Messages.MiscOk);
                                }
                                else
                                {
                                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PaymentProcessorPage(subBasketGroup, result, quickTopup));
                                }
                            }
                            catch (HttpCodeException)
                            {
                                // Only an HTTP failure during the status update gets this specific
                                // message; the payment request fetched above is discarded.
                                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.CheckoutAddressPageFailedTransactionUpdate, Messages.MiscOk);
                            }
                            catch (Exception)
                            {
                                // Any other exception goes to the outer catch, which logs it and
                                // shows the generic error.
                                throw;
                            }
                        }
                    }
                    else
                    {
                        if (validationData.BasketError)
                        {
                            // A quick top-up does not use the active basket, so it is left
                            // untouched.
                            if (!quickTopup)
                            {
                                // For example, when the server drops an expired item, the returned
                                // MobileBasket replaces the active one, so the basket page shows
                                // the corrected contents.
                                GlobalResources.Instance.ActiveBasket = validationData.MobileBasket;
                            }
                            
                            int currentSiteID = GlobalResources.Instance.SelectedAccount.SiteID;
                            await App.RefreshJoinedAccountsOnlineAsync();
                            // The null check comes first, so an account removed by the refresh is
                            // not dereferenced.
                            if (GlobalResources.Instance.SelectedAccount == null || GlobalResources.Instance.SelectedAccount.SiteID != currentSiteID)
                            {
                                // The alert is posted to the main thread and not awaited, so the
                                // pop to home starts while the alert is still opening.
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Application.Current.MainPage.DisplayAlert(Messages.BasketChange, Messages.BasketChangeReason, Messages.AlertOK);
                                });
                                await ((BaseNavigationPage)((RootMasterDetailPage) Application.Current.MainPage).Detail).PopToHome();
                                
                            }
                            else
                            {
                                if (quickTopup)
                                {
                                    // As above, the alert is posted and not awaited. The lambda
                                    // reads group 0 and First(), so it needs the returned basket
                                    // to hold at least one group with at least one item.
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        // Quick top-up shows the first item's error from the first
                                        // group, then returns to the top-up page.
                                        await Application.Current.MainPage.DisplayAlert(string.Empty, validationData.MobileBasket.BasketItemGroups[0].ItemDetails.First().Error, Messages.MiscOk);
                                    });
                                    // This pops back to the top-up page rather than the basket,
                                    // since a quick top-up does not come from the basket.
                                    await ((BaseNavigationPage)((RootMasterDetailPage) Application.Current.MainPage).Detail).PopToFirstPageOfType(typeof(QuickTopupPage));
                                }
                                else
                                {
                                    // Returning to BasketPage triggers its OnAppearing, which
                                    // reloads the full basket on any appearance after the first.
                                    await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToFirstPageOfType(typeof(BasketPage));
                                }
                            }
                        }
                        else if (validationData.AddressError)
                        {
                            // No navigation happens here, so the user stays on the address form
                            // with the errors shown.
                            IsRetryVisible = true;
                            RetryEnabled = false;
                            // Address errors are listed one per line in the retry banner, with
                            // retry disabled.
                            RetryMessage = string.Join(Environment.NewLine, validationData.Errors);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This catches failures from preparation, the payment request, navigation and
                    // rethrown status-update errors. The early return still runs the finally, so
                    // IsBusy is cleared.
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.DisplayAlert(string.Empty, Messages.GenericError, Messages.MiscOk);
                    return;
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                // Unlike the busy path, no alert is shown here; only the popup flag is set.
                IsFailedConnectionPopUpVisible = true;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // If not a quick topup, then we check if the basket is still valid
            if (!quickTopup)
            {
                // If this group has left the active basket, for example after paying elsewhere,
                // the page is popped back to the nearest basket, checkout chooser or home page.
                if (GlobalResources.Instance.ActiveBasket == null || !GlobalResources.Instance.ActiveBasket.BasketItemGroups.Any(g => g.TransactionGroupID == subBasketGroup.TransactionGroupID))
                {
                    var navigation = ((RootMasterDetailPage)Application.Current.MainPage).Detail;
                    // BasketPage opens this page directly for a single group, and
                    // MultipleCheckoutPage opens it when there are several, so these are the
                    // natural return targets, with the home page last.
                    List<Type> typeList = new List<Type>() { typeof(BasketPage), typeof(MultipleCheckoutPage), typeof(RootHomePage) };
                    // The extra flag is true only on Android.
                    await ((BaseNavigationPage)navigation).PopToFirstPageOfType(typeList, Device.RuntimePlatform == Device.Android);
                }
            }
        }

        private async Task<CheckoutValidationData> PrepareTransactionForPayment()
        {
            // Name fields come from the login data; only the address comes from this page.
            UserInfo userInfo = new UserInfo
            {
                Title = GlobalResources.Instance.CustomerLoginData.Title,
                FirstName = GlobalResources.Instance.CustomerLoginData.FirstName,
                LastName = GlobalResources.Instance.CustomerLoginData.LastName
            };
            // Address is the value edited on this page through the inherited name-and-address
            // model.
            var checkoutData = new CheckoutData
            {
                UserInfo = userInfo,
                Address = Address
            };

            // The result's flags, Errors and MobileBasket are all consumed by DoProceedToPayment;
            // quickTopup is passed on unchanged.
            return await TransactionService.PrepareTransactionForPaymentAsync(subBasketGroup, checkoutData, quickTopup);
        }
        #region MEMBERS
        /// <summary>
        /// It is read only when proceed runs, to decide whether UpdateAddress is called before
        /// validation.
        /// </summary>
        public bool SaveAddress
        {
            get { return _saveAddress; }
            set
            {
                // The change event is raised on every set, even when the value is the same.
                _saveAddress = value;
                OnPropertyChanged("SaveAddress");
            }
        }

        /// <summary>
        /// It is set once in the constructor from the payment processor type and not changed
        /// anywhere else here.
        /// </summary>
        public string ProceedText
        {
            get { return _proceedText; }
            set
            {
                _proceedText = value;
                OnPropertyChanged("ProceedText");
            }
        }
        #endregion
    }
}
