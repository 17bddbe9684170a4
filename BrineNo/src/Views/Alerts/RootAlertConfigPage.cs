using BrineNo.ViewModels.Alerts;
using BrineNo.Views.Base;

namespace BrineNo.Views.Alerts
{
    /// <summary>
    /// The alert configuration: one tab per active school the parent is linked to.
    /// </summary>
    public class RootAlertConfigPage : BindableTabbedPage
    {
        public RootAlertConfigPage()
        {
            BindingContext = new RootAlertConfigViewModel();
        }
    }
}
