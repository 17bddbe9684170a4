/*
 * Sets up the one-off payment options page: once the XAML loads, code-built card and heading
 * templates replace those in the XAML template selectors, and the given view model is then bound.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Utility;
using BrineNo.Views.Base;
using BrineNo.ViewModels.Payments;
namespace BrineNo.Views.Payments
{ 
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : BaseContentPage
    {
        public FuturepayPaymentOptionsOneOffPaymentPage (PaymentOptionsViewModel viewModel)
		{
			// Runs first, since the Resources lookups below read objects it creates.
			InitializeComponent ();

			// The card cells and group headings are built in code; they replace the placeholder
			// templates of the XAML resources.
			var cardTemplateSelector = (FuturepayCardTemplateSelector)Resources["FuturepayCardTemplateSelector"];
			// Every new-card cell comes from LoadDataTemplate on this one instance, which carries
			// the page in parentValues.
			cardTemplateSelector.NewCardTemplate = new DataTemplate(new NewCardTemplate { parentValues = new object[] { this } }.LoadDataTemplate);
			cardTemplateSelector.SavedCardTemplate = CreateSavedCardTemplate();
			var headingTemplateSelector = (GroupHeadingTemplateSelector)Resources["GroupHeadingTemplateSelector"];
			headingTemplateSelector.EmptyHeadingTemplate = new DataTemplate(CreateSpacerCell);
			headingTemplateSelector.TitleHeadingTemplate = new DataTemplate(CreateGroupHeaderCell);

			// Assigned only after both selectors hold their templates.
			this.BindingContext = viewModel;

		}
	}
}
