/*
 * Backs the About page: it sets the title, reads the app version through a platform service found
 * with DependencyService, and offers two commands that push the privacy policy or terms pages onto
 * the detail page's navigation stack.
 */
using System.Windows.Input;
using BrineNo.Interfaces;
using BrineNo.ViewModels.Base;
using Xamarin.Forms;
using BrineNo.Resources.Messages;
using BrineNo.Views.Help;
using BrineNo.Views.Home;

namespace BrineNo.ViewModels.Help
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            PageTitle = Messages.AboutPageTitle;

            OpenTermsAndConditionsPage = new Command(() => OpenTermsAndConditionsPageCommand());
            OpenPrivacyPolicyPage = new Command(() => OpenPrivacyPolicyPageCommand());
        }

        public ICommand OpenTermsAndConditionsPage { get; protected set; }
        public ICommand OpenPrivacyPolicyPage { get; protected set; }


        public string VersionNumber
        {
            get
            {
                // Looked up on every read, so an IAppVersionAndBuildNumber implementation must be
                // registered before the view binds to this property.
                return DependencyService.Get<IAppVersionAndBuildNumber>().GetVersionNumber();
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException unless the main page is a RootMasterDetailPage.
        /// </summary>
        void OpenPrivacyPolicyPageCommand()
        {
            ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PrivacyPolicyPage());
        }

        void OpenTermsAndConditionsPageCommand()
        {
            ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new TermsAndConditionsPage());
        }
    }
}
