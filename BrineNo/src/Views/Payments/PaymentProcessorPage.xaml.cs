/*
 * Hosts a payment provider's page in a web view and watches its navigation for two URL paths: the
 * completion or order confirmation path and the return path. On completion it asks the transaction
 * service for the transaction status, retrying once if it is pending, then shows a receipt or a
 * message or goes back to checkout. On return it pops back to the basket, checkout or home page.
 * The `done` flag is shared between the navigation handler and the back button, and the Navigating
 * subscription made in the constructor is removed in Cleanup.
 */
using BrineNo.Exceptions;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PaymentProcessorPage : BaseContentPage
    {
        /// <summary>
        /// The group being paid for; its processor, sub-provider, transaction, customer and site
        /// IDs choose which status call is made and what it is made with.
        /// </summary>
        private readonly SubBasketGroup basketGroup;

        /// <summary>
        /// When true, the constructor leaves the basket alone and both completion and return go
        /// straight to the home page.
        /// </summary>
        private readonly bool quickTopup;

        /// <summary>
        /// Lets only the first Navigated event make the web view visible.
        /// </summary>
        private bool initialised;
        /// <summary>
        /// Set by either URL branch of the navigating handler; once true, the back button no longer
        /// asks whether to cancel.
        /// </summary>
        private bool done;

        // constants
        private const string FORWARDING_URL = "/paymentComplete.html";
        /// <summary>
        /// A URL containing this path counts as the user backing out of the payment.
        /// </summary>
        private const string RETURN_URL = "/paymentReturned.html";
        /// <summary>
        /// Checked next to FORWARDING_URL, so either path counts as completion.
        /// </summary>
        private const string ORDER_CONFIRMATION_URL = "/orderConfirmation";

        public PaymentProcessorPage(SubBasketGroup basketGroup, OnlinePaymentRequest paymentRequest, bool quickTopup = false)
        {
            InitializeComponent();

            this.basketGroup = basketGroup;
            this.quickTopup = quickTopup;

            // The view model is later cast back from BindingContext to open the receipt.
            BindingContext = new PaymentProcessorViewModel(basketGroup, paymentRequest);
            // Cleanup removes this subscription.
            PaymentsWebView.Navigating += OnWebViewNavigating;

            // clean up and reset the basket if we need to
            if (!quickTopup)
            {
                // The group leaves the local basket before the payment outcome is known.
                GlobalResources.Instance.RemoveFromBasket(basketGroup);
            }
        }

        /// <summary>
        /// Later navigations leave visibility to the navigating handler.
        /// </summary>
        private void OnWebViewNavigated(object sender, WebNavigatedEventArgs args)
        {
            if (!initialised)
            {
                initialised = true;
                PaymentsWebView.IsVisible = true;
            }
        }

        /// <summary>
        /// Matching uses substring Contains on the full URL, so query strings and hosts do not
        /// affect which branch runs.
        /// </summary>
        private async void OnWebViewNavigating(object sender, WebNavigatingEventArgs args)
        {
            // forwarding page
            if (args.Url.Contains(FORWARDING_URL) || args.Url.Contains(ORDER_CONFIRMATION_URL))
            {
                // Set before the status check, so the back button no longer offers to cancel a
                // payment that has already reached the provider's completion page.
                done = true;
                PaymentsWebView.IsVisible = false;

                // The flag is false when the saveCardDetails parameter is missing or is not a
                // boolean, because TryParse then yields false.
                bool.TryParse(new Uri(args.Url).ParseQueryString().Get("saveCardDetails"), out var saveCardDetails);

                int transactionStatus;

                // Only these processor cases use the completion check that also takes
                // saveCardDetails. For example, VmsSecureTradingCreditCard with any other
                // sub-provider falls to the plain status lookup below.
                if (basketGroup.PaymentProcessorID == (int) PaymentMethodType.SecureTradingPaypal 
                    || basketGroup.PaymentProcessorID == (int) PaymentMethodType.SecureTradingGooglePay 
                    || (basketGroup.PaymentProcessorID == (int) PaymentMethodType.VmsSecureTradingCreditCard
                        && basketGroup.VmsSubProviderID == (int) VmsSubProviderType.SecureTrading)) 
                {
                    // HTTP failures are ignored and other exceptions are reported, so the
                    // confirmation can still go ahead with whatever status comes back.
                    transactionStatus = await SafeHttpSender.SafeCallHttpFunction(
                        async () => await TransactionService.CheckTransactionForCompletion(
                            basketGroup.TransactionID, basketGroup.SiteCustomerID, basketGroup.SiteID, saveCardDetails),
                        HandleRequestHttpFailure,
                        HandleRequestException,
                        () => { },
                        () => { });

                    // if pending, check once more after a short delay
                    if (transactionStatus == (int)TransactionStatus.Pending)
                    {
                        // Waits 4000 ms and retries exactly once; a second Pending result falls
                        // through to the processing message.
                        await Task.Delay(4000);
                        transactionStatus = await SafeHttpSender.SafeCallHttpFunction(
                            async () => await TransactionService.CheckTransactionForCompletion(
                                basketGroup.TransactionID, basketGroup.SiteCustomerID, basketGroup.SiteID, saveCardDetails),
                                HandleRequestHttpFailure,
                                HandleRequestException,
                                () => { },
                                () => { });
                    }
                }
                else
                {
                    // Same single retry as above, but it uses the status lookup, which takes no
                    // card-saving flag.
                    transactionStatus = await SafeHttpSender.SafeCallHttpFunction(
                        async () => await TransactionService.GetTransactionStatusAsync(basketGroup.TransactionID, basketGroup.SiteCustomerID, basketGroup.SiteID),
                        HandleRequestHttpFailure,
                        HandleRequestException,
                        () => { },
                        () => { });

                    // if pending, check once more after a short delay
                    if (transactionStatus == (int)TransactionStatus.Pending)
                    {
                        await Task.Delay(4000);
                        transactionStatus = await SafeHttpSender.SafeCallHttpFunction(
                            async () => await TransactionService.GetTransactionStatusAsync(basketGroup.TransactionID, basketGroup.SiteCustomerID, basketGroup.SiteID),
                            HandleRequestHttpFailure,
                            HandleRequestException,
                            () => { },
                            () => { });
                    }
                }

                // if there are no basket items left, we are done
                if (GlobalResources.Instance.ActiveBasket == null || GlobalResources.Instance.ActiveBasket.BasketItemGroups.Count == 0 || quickTopup)
                {
                    // Any status other than Complete or Refund, Pending after the retry included,
                    // sends the user home with a processing notice.
                    if (transactionStatus != (int)TransactionStatus.Complete &&
                        transactionStatus != (int)TransactionStatus.Refund)
                    {
                        // The cast chain requires the main page to be a RootMasterDetailPage whose
                        // Detail is a BaseNavigationPage; every navigation in this page relies on
                        // it.
                        await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToHome();
                        await DisplayAlert(Messages.TransactionProcessingTitle, Messages.TransactionProcessingText, Messages.TransactionProcessingButton);
                    }
                    else if (transactionStatus == (int)TransactionStatus.Refund)
                    {
                        await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToHome();
                        // A Refund status is shown as a regular agreement success, not as a
                        // failure.
                        await DisplayAlert(string.Empty, Messages.FuturePayRegularAgreementSuccess, Messages.MiscOk);

                    }
                    else
                    {
                        // Only a Complete status opens the receipt.
                        await ((PaymentProcessorViewModel)BindingContext).ViewReceipt();
                    }
                }
                // we still have items left
                else
                {
                    // Other groups still in the basket, and this is not a quick top-up, so the
                    // user goes back to checkout to pay for them.
                    await ((BaseNavigationPage)((RootMasterDetailPage) Application.Current.MainPage).Detail).PopToFirstPageOfType(new List<Type>
                    {
                        typeof(MultipleCheckoutPage),
                        typeof(RootHomePage)
                    }, false);
                }

                // Makes the web view visible again once the follow-up navigation has finished.
                PaymentsWebView.IsVisible = true;
            }
            // return page
            else if (args.Url.Contains(RETURN_URL))
            {
                // finished
                done = true;

                // we are done, so pop all the checkout pages; the cancelled group is back in the
                // server's basket, which the basket and multiple checkout pages reload
                if (quickTopup)
                {
                    // Quick top-ups never went through the basket, so home is the only target.
                    await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToHome();
                }
                else
                {
                    // BasketPage is listed first so that a cancelled group can be seen again in
                    // the reloaded basket.
                    await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToFirstPageOfType(new List<Type>
                    {
                        typeof(BasketPage),
                        typeof(MultipleCheckoutPage),
                        typeof(RootHomePage)
                    }, false);
                }
            }
        }

        /// <summary>
        /// Left empty on purpose so that a failed status call does not interrupt the flow.
        /// </summary>
        private void HandleRequestHttpFailure(HttpCodeException e)
        {
            // failure here should be silent as we can still potentially get a confirmation
        }

        private void HandleRequestException(Exception e)
        {
            // Reports the error to App Center Crashes without rethrowing.
            Crashes.TrackError(e);
        }

        /// <summary>
        /// Always returns true, which suppresses the default back navigation; the page only pops if
        /// the user confirms.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            base.OnBackButtonPressed();

            // only cancel if user has not finished payment yet
            if (!done)
            {
                // The override must return at once, so the async prompt is queued on the main
                // thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await DisplayAlert(Messages.PaymentProcessorPageCancelPromptTitle, Messages.PaymentProcessorPageCancelPromptMessage, Messages.MiscYes, Messages.MiscNo))
                    {
                        // go back to the home page
                        await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToFirstPageOfType(new List<Type>
                        {
                            typeof(BasketPage),
                            typeof(MultipleCheckoutPage),
                            typeof(RootHomePage)
                        }, false);
                    }
                });
            }

            return true;
        }

        /// <summary>
        /// Unsubscribing stops URL checks and navigation from running after the page is discarded.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();

            PaymentsWebView.Navigating -= OnWebViewNavigating;
        }
    }
}
