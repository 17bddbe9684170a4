namespace BrineNo.Utility
{
    using BrineNo.Models.Settings.PayAgreements;
    using Xamarin.Forms;

    /// <summary>
    /// Futurepay card template selector.
    /// </summary>
    public class FuturepayCardTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets or sets the new card template.
        /// </summary>
        /// <value>The new card template.</value>
        public DataTemplate NewCardTemplate { get; set; }

        /// <summary>
        /// Gets or sets the saved card template.
        /// </summary>
        /// <value>The saved card template.</value>
        public DataTemplate SavedCardTemplate { get; set; }

        /// <summary>
        /// Gets the card template to use based on whether it is a saved card or not
        /// </summary>
        /// <returns>The required template for the card type.</returns>
        /// <param name="item">The card item.</param>
        /// <param name="container">The container using the template.</param>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The item must be a SavedCardDetails or the cast throws. A positive PayAgreementID
            // selects the saved template; zero or a negative value selects the new card template.
            return ((SavedCardDetails)item).PayAgreementID > 0 ? this.SavedCardTemplate : this.NewCardTemplate;
        }
    }
}
