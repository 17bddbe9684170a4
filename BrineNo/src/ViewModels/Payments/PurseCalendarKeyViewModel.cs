/*
 * Backs the key panel of the purse calendar. It holds a PurseCalendarKey's sessions and codes as
 * bindable collections and shows or hides the supplied PurseCalendarKeyView through two commands.
 * Initialize must be called with a key before the lists are filled; until then Sessions and Codes
 * are null. IsShowing records whether the panel should be visible, and the toggle command uses it
 * to choose between ShowView and HideView.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using BrineNo.Models.Payments.Calendar;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Payments;

namespace BrineNo.ViewModels.Payments
{
    public class PurseCalendarKeyViewModel : BaseViewModel
    {
        private readonly PurseCalendarKeyView purseCalendarKeyView;

        private bool isShowing;

        private ObservableCollection<PurseCalendarKeySession> sessions;
        private ObservableCollection<PurseCalendarKeyCode> codes;

        public PurseCalendarKeyViewModel(PurseCalendarKeyView purseCalendarKeyView)
        {
            this.purseCalendarKeyView = purseCalendarKeyView;

            CloseViewCommand = new Command(async () => await DoCloseView());
            ToggleViewCommand = new Command(async () => await DoToggleView());
        }

        public void Initialize(PurseCalendarKey key)
        {
            // Copies the key's lists into new observable collections, so later changes to the
            // key's own lists are not reflected here. The key and both of its lists must be
            // non-null, or the constructor call throws.
            Sessions = new ObservableCollection<PurseCalendarKeySession>(key.Sessions);
            Codes = new ObservableCollection<PurseCalendarKeyCode>(key.Codes);
        }

        public ICommand CloseViewCommand { get; protected set; }

        public ICommand ToggleViewCommand { get; protected set; }
        
        public ObservableCollection<PurseCalendarKeySession> Sessions
        {
            get => sessions;
            set
            {
                sessions = value;
                OnPropertyChanged(nameof(Sessions));
            }
        }

        public ObservableCollection<PurseCalendarKeyCode> Codes
        {
            get => codes;
            set
            {
                codes = value;
                OnPropertyChanged(nameof(Codes));
            }
        }

        public bool IsShowing
        {
            get => isShowing;
            set
            {
                isShowing = value;
                OnPropertyChanged(nameof(IsShowing));
            }
        }

        /// <summary>
        /// Hides the panel whatever its current state. It then writes the backing field directly,
        /// so unlike the toggle path no IsShowing change notification is raised.
        /// </summary>
        private async Task DoCloseView()
        {
            await purseCalendarKeyView.HideView();
            isShowing = false;
        }

        private async Task DoToggleView()
        {
            // Starting from false, the first toggle shows the panel and sets true, and the second
            // hides it and sets false. The flag changes only after the awaited show or hide
            // completes.
            if (IsShowing)
            {
                await purseCalendarKeyView.HideView();
                IsShowing = false;
            }
            else
            {
                await purseCalendarKeyView.ShowView();
                IsShowing = true;
            }
        }
    }
}
