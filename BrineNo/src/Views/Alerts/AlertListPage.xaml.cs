/*
 * Builds the alert list page and gives it a new view model, passing along the optional alert
 * status.
 */
using static BrineNo.Models.Alert;
using BrineNo.ViewModels.Alerts;
using Xamarin.Forms;

namespace BrineNo.Views.Alerts
{
    public partial class AlertListPage: Base.BaseContentPage
    {
        public AlertListPage(AlertMessageStatus? alertStatus = null)
        {
            InitializeComponent();
            // A null status, the default, goes to the view model unchanged.
            BindingContext = new AlertListViewModel(alertStatus);
        }
    }
}
