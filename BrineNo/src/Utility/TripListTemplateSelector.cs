using BrineNo.Models;
using Xamarin.Forms;

namespace BrineNo.Utility
{
    public class TripListTemplateSelector : DataTemplateSelector
    {
        public DataTemplate EligibleTripTemplate { get; set; }
        public DataTemplate SecuredTripTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // A trip the pupil already has a place on shows as secured; any other trip is open
            // for payment. Assumes every item is a TripListItem.
            return ((TripListItem)item).OnTrip ? SecuredTripTemplate : EligibleTripTemplate;
        }
    }
}
