using BrineNo.Interfaces;
using BrineNo.ViewModels.Alerts;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Messages = BrineNo.Resources.Messages.Messages;

namespace BrineNo.Views.Alerts
{
    /// <summary>
    /// The alerts: an unread tab and an all tab, and a toolbar item that opens the alert
    /// configuration.
    /// </summary>
    public class RootAlertsPage : BindableTabbedPage, ICleanup
    {
        public RootAlertsPage()
        {
            var configureItem = new ToolbarItem
            {
                AutomationId = "ConfigureAlertsItem",
                Text = Messages.SettingsMenuConfigureAlerts,
                Order = ToolbarItemOrder.Secondary
            };
            configureItem.SetBinding(MenuItem.CommandProperty, nameof(RootAlertsViewModel.ConfigureCommand));
            ToolbarItems.Add(configureItem);

            BindingContext = new RootAlertsViewModel();
        }

        /// <summary>
        /// The tabs' view models stop listening to the alert carousel.
        /// </summary>
        public void Cleanup()
        {
            foreach (var page in Children)
            {
                (page as ICleanup)?.Cleanup();
            }

            (BindingContext as ICleanup)?.Cleanup();
        }
    }
}
