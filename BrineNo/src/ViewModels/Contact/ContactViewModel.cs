/*
 * Shows one site's contact details for binding and offers three commands that open its website, an
 * email to it or a call to it through the device launcher. Every detail property returns an empty
 * string when no SiteInfo was supplied. In that case each command's guard fails and nothing opens.
 * The Address shown is taken from the site's Description, not from a separate address field.
 */
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using BrineNo.Models.Login;
using BrineNo.ViewModels.Base;

namespace BrineNo.ViewModels.Contact
{
    public class ContactViewModel : BaseViewModel
    {
        /// <summary>
        /// May be null. Every property checks it, so a view model built without site info still
        /// binds and shows blanks.
        /// </summary>
        private readonly SiteInfo siteInfo;

        public ContactViewModel(SiteInfo siteInfo)
        {
            this.siteInfo = siteInfo;
            // Null-safe like the properties below, so a missing site gives an empty title instead
            // of a NullReferenceException.
            PageTitle = siteInfo != null ? siteInfo.SiteName : string.Empty;
            OpenSiteCommand = new Command(OpenSite);
            CallCommand = new Command(Call);
            EmailCommand = new Command(Email);
        }

        public ICommand OpenSiteCommand { get; protected set; }
        public ICommand EmailCommand { get; protected set; }
        public ICommand CallCommand { get; protected set; }

        public string LogoUrl
        {
            get
            {
                if (siteInfo == null)
                {
                    return string.Empty;
                }
                return siteInfo.LogoUrl;
            }
        }
        public string Name
        {
            get
            {
                if (siteInfo == null)
                {
                    return string.Empty;
                }
                return siteInfo.SiteName;
            }
        }
        public string Website
        {
            get
            {
                if (siteInfo == null)
                {
                    return string.Empty;
                }
                return siteInfo.SiteUrl;
            }
        }
        public string EmailAddress
        {
            get
            {
                if (siteInfo == null)
                {
                    return string.Empty;
                }
                return siteInfo.EmailAddress;
            }
        }
        public string PhoneNumber
        {
            get
            {
                if (siteInfo == null)
                {
                    return string.Empty;
                }
                return siteInfo.PhoneNumber;
            }
        }
        public string Address
        {
            get
            {
                if (siteInfo == null)
                {
                    return string.Empty;
                }
                return siteInfo.Description;
            }
        }

        /// <summary>
        /// Recomputed from LogoUrl on each read. No change notification is raised for it, and none
        /// is needed here because siteInfo is fixed once the constructor has run.
        /// </summary>
        public bool HasLogo => !string.IsNullOrEmpty(LogoUrl);

        /// <summary>
        /// Only absolute http or https addresses are opened. A bare host such as "example.org" is
        /// not an absolute URI, so TryCreate fails and the command does nothing. The method is
        /// async void because Command takes a plain Action.
        /// </summary>
        private async void OpenSite()
        {
            if (Uri.TryCreate(Website, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                await Launcher.OpenAsync(uri);
            }
        }

        private async void Email()
        {
            // The address is appended unchanged after "mailto:". An empty address is skipped, and
            // a string that does not form an absolute URI is ignored without any message.
            if (!string.IsNullOrEmpty(EmailAddress) && Uri.TryCreate("mailto:" + EmailAddress, UriKind.Absolute, out var uri))
            {
                await Launcher.OpenAsync(uri);
            }
        }

        private async void Call()
        {
            // Same rule as Email, using "tel:". The number is not reformatted before the URI is
            // built.
            if (!string.IsNullOrEmpty(PhoneNumber) && Uri.TryCreate("tel:" + PhoneNumber, UriKind.Absolute, out var uri))
            {
                await Launcher.OpenAsync(uri);
            }
        }
    }
}
