/*
 * Builds a page titled with the given text whose bindings resolve against a
 * GenericWebViewViewModel created from the given URL.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.ViewModels.Base;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericWebViewPage : BaseContentPage
    {
        public GenericWebViewPage(string pageTitle, string url)
        {
            InitializeComponent();

            Title = pageTitle;
            // The URL is passed only to the view model; the page keeps no reference to it.
            BindingContext = new GenericWebViewViewModel(url);
        }
    }
}
