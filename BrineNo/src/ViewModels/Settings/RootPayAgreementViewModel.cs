/*
 * Builds the two tabs of the pay agreements screen, saved cards first and recurring payments
 * second, each with its own tab icon.
 */
using System.Collections.ObjectModel;
using BrineNo.Views.Settings;
using BrineNo.Views.Settings.PayAgreements;
using BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    internal class RootPayAgreementViewModel : BaseViewModel
    {
        public ObservableCollection<Page> Tabs { get; set; }

        public RootPayAgreementViewModel()
        {
            PageTitle = Messages.PayAgreementsTitle;

            Tabs = new ObservableCollection<Page>(new Page[]
            {
                new SavedCardDetailsPage
                {
                    // The file name string converts implicitly to the icon's image source.
                    IconImageSource = "TabCard.png"
                },
                new RecurringPaymentsListPage
                {
                    IconImageSource = "TabRepeat.png"
                }
            });
        }
    }
}
