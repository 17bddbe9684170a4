/*
 * Builds the page from its compiled XAML and binds it to a calendar session-choice view model
 * built from the constructor's site, customer, account, month, year, purse and request values.
 */
using BrineNo.Models.Payments.Calendar;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurseCalendarSessionChoicePage : Base.BaseContentPage
    {
        public PurseCalendarSessionChoicePage(int siteId, int siteCustomerId, int accountId,
                                              int month, int year, int purseId, string purseName,
                                              PurseCalendarSessionRequest sessionRequest)
        {
            InitializeComponent();
            // Every constructor argument goes unchanged to the view model, which becomes the
            // source for the XAML bindings created just above.
            BindingContext = new ViewModels.Payments.PurseCalendarSessionChoiceViewModel(siteId, siteCustomerId, accountId, month, year,
                                                                                         purseId, purseName, sessionRequest);
        }
    }
}
