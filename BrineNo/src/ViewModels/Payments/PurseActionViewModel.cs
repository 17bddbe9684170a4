/*
 * Drives an overlay of actions for one purse: opening its details page, opening its calendar,
 * topping it up through the quick-pay overlay, and closing. Initialize sets the purse the commands
 * act on, and PurseActionView and QuickPayView must be assigned before the close or top-up
 * commands run, because they are used without null checks. Navigation commands push pages onto the
 * detail stack of the root master-detail page.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using BrineNo.Models.Payments;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class PurseActionViewModel : BaseViewModel
    {
        private PurseActionView _purseActionView;
        private QuickPayView _quickPayView;
        private PurseListItem _purse;
        
        /// <summary>
        /// The commands are built once, so bindings keep the same instances; each reads Purse when
        /// it runs, not when it is created, so a later Initialize retargets all of them.
        /// </summary>
        public PurseActionViewModel()
        {
            PurseDetailsTappedCommand = new Command(async () => await DoOpenPurseDetails());
            PurseTopupBalanceCommand = new Command(async () => await DoTopupBalance());
            CloseViewCommand = new Command(async () => await DoCloseView());
            ShowCalendarCommand = new Command(async () => await GoToCalendarAsync());
        }

        
        /// <summary>
        /// Can be called again for another purse; the commands pick up the new value on their next
        /// run.
        /// </summary>
        public void Initialize(PurseListItem purse)
        {
            Purse = purse;
        }
        
        private async Task DoOpenPurseDetails()
        {
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PurseDetailsPage(Purse));
        }
        
        private async Task DoCloseView()
        {
            await PurseActionView.HideView();
        }
        
        public ICommand PurseDetailsTappedCommand { get; protected set; }
        public ICommand PurseTopupBalanceCommand { get; protected set; }
        public ICommand CloseViewCommand { get; protected set; }
        public ICommand ShowCalendarCommand { get; protected set; }

        /// <summary>
        /// The action overlay is hidden before quick pay is shown, so the two overlays are not open
        /// at the same time.
        /// </summary>
        private async Task DoTopupBalance()
        {
            await PurseActionView.HideView();
            await QuickPayView.ShowView();
        }

        private async Task GoToCalendarAsync()
        {
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PurseCalendarPage(Purse));
        }

        #region Properties
        
        public PurseActionView PurseActionView
        {
            get => _purseActionView;
            set
            {
                _purseActionView = value;
                OnPropertyChanged(nameof(PurseActionView));
            }
        }
        
        public QuickPayView QuickPayView
        {
            get => _quickPayView;
            set
            {
                _quickPayView = value;
                OnPropertyChanged(nameof(QuickPayView));
            }
        }
        
        public PurseListItem Purse
        {
            get => _purse;
            set
            {
                _purse = value;
                OnPropertyChanged(nameof(Purse));
            }
        }
        
        #endregion
    }
}
