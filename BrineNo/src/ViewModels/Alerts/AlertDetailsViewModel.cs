using BrineNo.Models;
using BrineNo.ViewModels.Base;

namespace BrineNo.ViewModels.Alerts
{
    /// <summary>
    /// One alert as a page of the alert carousel. The alert is the same instance the list holds,
    /// so status changes show in both.
    /// </summary>
    public class AlertDetailsViewModel : BaseViewModel
    {
        public AlertDetailsViewModel(Alert alert)
        {
            Alert = alert;
        }

        public Alert Alert { get; }
    }
}
