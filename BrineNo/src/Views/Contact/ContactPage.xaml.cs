/*
 * Builds the XAML-compiled contact page and binds it to a contact view model made from the site
 * info passed in.
 */
using BrineNo.Models.Login;
using BrineNo.ViewModels.Contact;
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Contact
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactPage : BaseContentPage
    {
        public ContactPage(SiteInfo siteInfo) : base()
        {
            InitializeComponent();
            // Each page instance gets its own view model, so pages opened with different site info
            // don't share state.
            BindingContext = new ContactViewModel(siteInfo);
        }
    }
}
