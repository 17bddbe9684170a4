/*
 * Backs the confirmation overlay shown after a quick pay. Closing hides the overlay. Going to the
 * basket hides it, pushes the basket page and, when PopStack is true, removes the page beneath the
 * basket so going back skips it.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class QuickPayConfirmationViewModel : BaseViewModel
    {
        private readonly QuickPayConfirmationView quickPayConfirmationView;
        private bool _popStack;

        public bool PopStack
        {
            get => _popStack;
            set
            {
                _popStack = value;
                OnPropertyChanged(nameof(PopStack));
            }
        }

        public QuickPayConfirmationViewModel(QuickPayConfirmationView quickPayConfirmationView, bool popStack)
        {
            this.quickPayConfirmationView = quickPayConfirmationView;
            // The field is set directly, so no change notification is raised during construction;
            // GoToBasket reads the field, so a later change through PopStack still takes effect.
            _popStack = popStack;
        }

        public ICommand CloseViewCommand => new Command(async () => await CloseView());
        public ICommand GoToBasketCommand => new Command(async () => await GoToBasket());
        
        private async Task CloseView()
        {
            await quickPayConfirmationView.HideView();
        }

        private async Task GoToBasket()
        {
            await CloseView();
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new BasketPage());
            if (_popStack)
            {
                // Count - 2 is the page just below the basket page pushed above; for a stack of
                // root, purse details and basket, that is index 1, the purse details page.
                var previousPage = ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.NavigationStack[((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.NavigationStack.Count - 2];
                ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.RemovePage(previousPage);
            }
        }
    }
}
