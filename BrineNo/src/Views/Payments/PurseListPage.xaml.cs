using BrineNo.Models.Payments;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    /// <summary>
    /// The Balances tab: the purses of the selected account; tapping one opens its action panel.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurseListPage : BaseContentPage
    {
        public PurseListPage()
        {
            InitializeComponent();

            BindingContext = new PurseListViewModel(SwitchAccountView, QuickPayView, PurseActionView);
            // Set in code: only the CLR setter passes the quick pay view on to the panel's view
            // model, which a XAML assignment would bypass.
            PurseActionView.QuickPayView = QuickPayView;
            PurseListView.ItemSelected += HandleItemSelected;
        }

        /// <summary>
        /// One overlay is hidden per back press; true keeps the page, false lets navigation leave.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (QuickPayView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () => await QuickPayView.HideView());
            }
            else if (PurseActionView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () => await PurseActionView.HideView());
            }
            else if (SwitchAccountView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () => await SwitchAccountView.HideView());
            }
            else
            {
                return false;
            }
            return true;
        }

        async void HandleItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Clearing the selection below raises this again with null, which is ignored.
            if (args.SelectedItem == null)
                return;

            PurseListItem purse = (PurseListItem)args.SelectedItem;

            // The panel and quick pay both get the purse before the panel appears.
            PurseActionView.SetPurse(purse);
            QuickPayView.SetItem(purse);

            PurseListView.SelectedItem = null;

            await PurseActionView.ShowView();
        }

        public override void Cleanup()
        {
            base.Cleanup();
            PurseListView.ItemSelected -= HandleItemSelected;
        }
    }
}
