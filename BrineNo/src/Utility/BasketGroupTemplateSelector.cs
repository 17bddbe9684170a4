/*
 * Chooses a list row template for each SubBasketGroup from its status and its Actioned flag. A
 * COMPLETE or FAILED status decides the template first. Any other status falls back to Actioned:
 * true selects the pending template and false selects the incomplete one.
 */
using BrineNo.Models.Payments;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    public class BasketGroupTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CompletedTemplate { get; set; }
        public DataTemplate PendingTemplate{ get; set; }
        public DataTemplate FailedTemplate { get; set; }
        public DataTemplate IncompleteTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Items shown with this selector are expected to be SubBasketGroup instances, and
            // StatusID is read as the Status enum.
            var basketGroup = item as SubBasketGroup;
            var status = (SubBasketGroup.Status)basketGroup.StatusID;

            if (status == SubBasketGroup.Status.COMPLETE)
            {
                return CompletedTemplate;
            }
            else if (status == SubBasketGroup.Status.FAILED)
            {
                return FailedTemplate;
            }
            else if (basketGroup.Actioned)
            {
                return PendingTemplate;
            }
            else
            {
                return IncompleteTemplate;
            }
        }
    }
}
