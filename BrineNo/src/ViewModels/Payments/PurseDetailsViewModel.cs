/*
 * Backs a purse detail page. On construction it hands the purse to the quick-pay and quick-refund
 * overlays and links quick pay to its confirmation view, so those overlays are ready before any
 * command runs. Its commands then either open one of those overlays or push the calendar or
 * payment history page onto the detail stack.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using BrineNo.Models.Payments;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class PurseDetailsViewModel : ItemDetailsViewModel
    {
        public PurseListItem Purse { get; set; }
        public QuickPayView QuickPay { get; set; }
        public QuickRefundView QuickRefund { get; set; }

        public PurseDetailsViewModel(
            PurseListItem purse,
            QuickPayView quickPay,
            QuickRefundView quickRefund,
            BrineNo.Views.Payments.QuickPayConfirmationView quickPayConfirmationView) : base(purse)
        {
            Purse = purse;
            // Name must be non-null; ToUpper uses the current culture.
            PageTitle = purse.Name.ToUpper();
            QuickPay = quickPay;
            // SetItem and SetPurse run here, in the constructor, so the overlays already hold this
            // purse when ShowView is called.
            QuickPay.SetItem(Purse);
            QuickPay.QuickPayConfirmationView = quickPayConfirmationView;
            QuickRefund = quickRefund;
            QuickRefund.SetPurse(Purse);
        }
        
        /// <summary>
        /// These are expression-bodied, so each read of a property builds a new Command instance
        /// instead of returning a stored one.
        /// </summary>
        public ICommand ShowCalendarCommand => new Command(async () => await GoToCalendarAsync());
        public ICommand ShowPurseHistoryCommand => new Command(async () => await GoToPurseHistoryAsync());
        public ICommand ShowQuickPayCommand => new Command(async () => await GoToQuickPayAsync());
        public ICommand ShowRefundCommand => new Command(async () => await GoToRefundAsync());
        
        private async Task GoToCalendarAsync()
        {
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PurseCalendarPage(Purse));
        }

        private async Task GoToQuickPayAsync()
        {
            await QuickPay.ShowView();
        }

        private async Task GoToRefundAsync()
        {
            await QuickRefund.ShowView();
        }

        private async Task GoToPurseHistoryAsync()
        {
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PaymentHistoryPage(0, 0, Purse.ItemID, Purse.Name));
        }
    }
}
