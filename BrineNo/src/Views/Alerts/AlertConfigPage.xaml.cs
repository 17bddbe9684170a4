/*
 * Hosts the alert configuration screen. The constructor creates the view model from the site IDs
 * and site info. On the first appearance, the page builds the content view inside Task.Run and
 * then places it in the scroll view on the main thread.
 */
using System;
using System.Threading.Tasks;
using BrineNo.Models.Login;
using BrineNo.ViewModels.Alerts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Alerts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertConfigPage : Base.BaseContentPage
    {
        /// <summary>
        /// This flag is set after the first build, so later OnAppearing calls return early instead
        /// of building the content again.
        /// </summary>
        private bool Initialized;

        public AlertConfigPage(int siteID, int siteUserID, SiteInfo siteInfo)
        {
            InitializeComponent();

            BindingContext = new AlertConfigViewModel(siteID, siteUserID, siteInfo);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            if (Initialized)
            {
                return;
            }

            await Task.Run(() =>
            {
                var contentView = new AlertConfigContentView();
                // Assigning Content changes the visual tree, so it is queued to the main thread
                // instead of running inside Task.Run.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ContentScrollView.Content = contentView;
                });
                Initialized = true;
            });
        }
    }
}
