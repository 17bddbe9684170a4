/*
 * Shows a slide-up panel listing linked sites. Tapping the background or choosing a site slides
 * the panel down and hides it. Choosing a site also marks it as selected in the shared site table
 * and broadcasts its ID through MessagingCenter. Initialize needs a parent view, since it reads
 * the parent's height to park the content off screen before ShowView slides it back to zero.
 */
using System;
using BrineNo.Resources;
using BrineNo.Models.Login;
using BrineNo.Utility;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SwitchSiteView
    {
        public SwitchSiteView()
        {
            InitializeComponent();
            BindingContext = new SwitchSiteViewModel();

            TapGestureRecognizer tapCloseAction = new TapGestureRecognizer();
            tapCloseAction.Tapped += async (s, a) => await HideView();
            SwitchSiteBackground.GestureRecognizers.Add(tapCloseAction);

            LinkedSiteListView.ItemSelected += async delegate (object sender, SelectedItemChangedEventArgs args)
            {
                if (args.SelectedItem != null)
                {
                    // The panel finishes sliding away before the selection is applied and
                    // announced.
                    await HideView();
                    SiteInfo selectedSiteInfo = (SiteInfo)args.SelectedItem;
                    SetSelectedSiteId(selectedSiteInfo.SiteID);
                    MessagingCenter.Send<object, int>(this, AppConstants.SITE_SELECTED_CHANGED, selectedSiteInfo.SiteID);
                }
            };

            IsVisible = false;

        }

        public void SetSelectedSiteId(int siteId)
        {
            foreach (SiteInfo site in GlobalResources.Instance.SiteInfo.Values)
            {
                // Matching IDs get true and all others false, so an unknown ID leaves no site
                // selected.
                site.IsSelected = site.SiteID == siteId;
            }
        }

        public void Initialize()
        {
            // A one-millisecond duration moves the content almost instantly.
            SwitchSiteContent.TranslateTo(0, ((View)Parent).Height, 1);
        }

        public async System.Threading.Tasks.Task ShowView()
        {
            IsVisible = true;
            await SwitchSiteContent.TranslateTo(0, 0, 300, Easing.CubicOut);
        }

        public async System.Threading.Tasks.Task HideView()
        {
            // IsVisible turns false only after the slide-down animation completes.
            await SwitchSiteContent.TranslateTo(0, SwitchSiteContent.Height * 2, 300, Easing.CubicOut);
            IsVisible = false;
        }

	}
}
