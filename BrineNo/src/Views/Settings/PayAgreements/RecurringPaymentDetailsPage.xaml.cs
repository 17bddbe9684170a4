/*
 * Shows one recurring payment's details: the constructor builds the compiled XAML, sets a
 * localized title, then binds a new view model that holds the passed details object.
 */
using BrineNo.Models.Settings.PayAgreements;
using BrineNo.ViewModels.Settings.PayAgreements;
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings.PayAgreements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecurringPaymentDetailsPage : BaseContentPage
    {
        public RecurringPaymentDetailsPage (RecurringPaymentDetails recurringPaymentDetails)
        {
			InitializeComponent ();
			Title = BrineNo.Resources.Messages.Messages.RecurringPaymentDetailsTitle;
            // Each page instance gets its own view model, which the XAML bindings read from.
            BindingContext = new RecurringPaymentDetailsViewModel()
            {
                RecurringPaymentDetails = recurringPaymentDetails
            };
        }
    }
}
