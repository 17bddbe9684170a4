/*
 * Settings page that binds a fresh view model and, when a menu row is tapped, builds that row's
 * target page and pushes it onto the navigation of the main master-detail page's Detail.
 */
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.ViewModels.Settings;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootSettingsPage : BaseContentPage
    {
        public RootSettingsPage()
        {
            InitializeComponent();

            BindingContext = new RootSettingsViewModel();

            // Cleanup removes this handler again.
            SettingsListView.ItemSelected += ListView_ItemSelected;
        }

        public override void Cleanup()
        {
            base.Cleanup();

            SettingsListView.ItemSelected -= ListView_ItemSelected;
        }

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection lets the same row be tapped again; the resulting event
            // carries no item and returns at the check below.
            SettingsListView.SelectedItem = null;
            var item = e.SelectedItem as RootSettingsMenuItem;
            if (item == null || item.TargetType == null)
                return;
            // The constructor is chosen to match the item's Parameters.
            var page = (Page)Activator.CreateInstance(item.TargetType, item.Parameters);
            // The page is not pushed when its type equals the Detail page's type.
            if (!page.GetType().Equals(((RootMasterDetailPage)Application.Current.MainPage).Detail.GetType()))
                ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(page);
        }
    }
}
