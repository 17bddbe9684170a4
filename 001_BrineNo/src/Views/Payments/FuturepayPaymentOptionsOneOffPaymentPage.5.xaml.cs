using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using BrineNo.CustomDialog;
using BrineNo.Helpers;
using BrineNo.Helpers.Exceptions;
using BrineNo.Models;
using BrineNo.Services.Authentication;
using BrineNo.Services.Cards;
using BrineNo.Services.Users;
using BrineNo.Utillity;
using BrineNo.Utillity.Validation;
using BrineNo.Views.Base;
using BrineNo.WebService;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : BaseContentPage
    {
        public FuturepayPaymentOptionsOneOffPaymentPage()
        {
            InitializeComponent();

            // The three options are mutually exclusive, so they are linked into one group; adding
            // a fourth option means adding it to this array or it will not deselect the others.
            var selectableViews = new SelectableView[] { RBtnConfirmAmount, RBtnAdditionalAmount, RBtnFullAmount };
            Utillity.Controllers.SelectableViewsGroup.Link(selectableViews);

            // Bound to the current account-funds holder, which the screen displays.
            BindingContext = Utillity.States.FuturepayAccountFunds.Owner;
        }
    }
}
