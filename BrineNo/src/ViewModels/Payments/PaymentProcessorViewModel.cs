/*
 * Holds what a payment page needs to hand the user over to an external payment processor: either
 * one URL to load with a GET, or a POST target with form parameters, chosen by the request's Get
 * flag. For the VMS processor it also carries the remember-me key taken from RequestHandler. Each
 * property raises change notification, so bound views see the values set in the constructor.
 * ViewReceipt clears the detail navigation stack back to its root and then pushes the receipt page
 * for this basket group's transaction.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class PaymentProcessorViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept only so ViewReceipt can pass the transaction, site customer and site IDs to the
        /// receipt page.
        /// </summary>
        private readonly SubBasketGroup basketGroup;
        private string _paymentProcessorUrl;
        private string _postUrl;
        private Dictionary<string, string> _params;
        private string _rememberMeKey;
        
        public ICommand OnNavigatingCommand { get; protected set; }
        public ICommand OnNavigatedCommand { get; protected set; }
        
        public PaymentProcessorViewModel(SubBasketGroup basketGroup, OnlinePaymentRequest paymentRequest)
        {
            PageTitle = Messages.PaymentProcessorPageTitle;

            this.basketGroup = basketGroup;
            // PaymentProcessorID is read with .Value, so the basket group must carry a processor
            // ID here or the constructor throws.
            if (basketGroup.PaymentProcessorID.Value == (int)PaymentProcessorType.VMS)
            {
                // The remember-me key is only copied for the VMS processor; for every other processor
                // RememberMeKey stays null.
                RememberMeKey = RequestHandler.rememberMeKey;
            }
            // The two modes are exclusive: a POST request sets Params and PostUrl and leaves
            // PaymentProcessorUrl null, while a GET request sets only PaymentProcessorUrl, so a
            // view can tell the mode by which value is non-null.
            if (!paymentRequest.Get)
            {
                Params = paymentRequest.Params;
                PostUrl = paymentRequest.Url;
            }
            else
            {
                PaymentProcessorUrl = paymentRequest.GetGetUrl();
            }
        }
        
        public async Task ViewReceipt()
        {
            // Popping to root first leaves the receipt page directly above the root, so going back
            // from the receipt returns to the root page and not to the payment pages; both casts
            // require MainPage to be a RootMasterDetailPage.
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopToRootAsync();
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new RootReceiptPage(basketGroup.TransactionID, basketGroup.SiteCustomerID, basketGroup.SiteID));
        }

        public string PaymentProcessorUrl
        {
            get => _paymentProcessorUrl;
            set
            {
                _paymentProcessorUrl = value;
                OnPropertyChanged(nameof(PaymentProcessorUrl));
            }
        }
        
        public string PostUrl
        {
            get => _postUrl;
            set
            {
                _postUrl = value;
                OnPropertyChanged(nameof(PostUrl));
            }
        }
        
        public Dictionary<string, string> Params
        {
            get => _params;
            set
            {
                _params = value;
                OnPropertyChanged(nameof(Params));
            }
        }
        
        public string RememberMeKey
        {
            get => _rememberMeKey;
            set
            {
                _rememberMeKey = value;
                OnPropertyChanged(nameof(RememberMeKey));
            }
        }        
    }
}
