using System;
using BrineNo.Interfaces;
using BrineNo.Models.Payments;

namespace BrineNo.Models
{
    /// <summary>
    /// A trip the selected account is eligible for or on. Amounts are in pence. The
    /// CanMakeQuickAction* methods say which actions the trip panel offers.
    /// </summary>
    public class TripListItem : ItemDetails, ISearchable
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        /// <summary>
        /// The trip's price.
        /// </summary>
        public int TargetBalance { get; set; }

        /// <summary>
        /// What is still to pay for the account's place.
        /// </summary>
        public int Owing { get; set; }

        /// <summary>
        /// What has been paid beyond the price.
        /// </summary>
        public int OverPaid { get; set; }

        /// <summary>
        /// Whether the account holds a place on the trip.
        /// </summary>
        public bool OnTrip { get; set; }

        /// <summary>
        /// The trip is full or closed.
        /// </summary>
        public bool Unavailable { get; set; }

        /// <summary>
        /// Few places are left.
        /// </summary>
        public bool LimitedAvailability { get; set; }

        public bool ConsentRequired { get; set; }

        /// <summary>
        /// Consent must be given before a payment can be made.
        /// </summary>
        public bool ConsentRequiredForPayment { get; set; }

        public bool ConsentGiven { get; set; }

        public DateTime? ConsentGivenDate { get; set; }

        /// <summary>
        /// The consent statement the parent agrees to.
        /// </summary>
        public string ConsentText { get; set; }

        public string ConsentNotes { get; set; }

        /// <summary>
        /// The trip's form, if it has one; a trip with a form takes consent through the form.
        /// </summary>
        public int? FormId { get; set; }

        public bool FormSubmitted { get; set; }

        public bool FormExpired { get; set; }

        /// <summary>
        /// The form must be submitted before a payment can be made.
        /// </summary>
        public bool FormRequiredForPayment { get; set; }

        public bool HasMultipleFormsToComplete { get; set; }

        public bool ZeroPriced => TargetBalance == 0;

        public bool HasOwing => Owing > 0;

        public bool HasOverPaid => OverPaid > 0;

        /// <summary>
        /// A one-day trip, shown with a single date.
        /// </summary>
        public bool DatesMatch => StartDate.Date == EndDate.Date;

        /// <summary>
        /// True when the trip cannot be joined by this account, because it is full or closed and
        /// the account holds no place on it; callers then hide the action.
        /// </summary>
        public bool CannotBeJoined()
        {
            return Unavailable && !OnTrip;
        }

        /// <summary>
        /// A free trip the account is not on yet and that still has places: the place is taken
        /// without a payment.
        /// </summary>
        public bool CanMakeQuickActionSecurePlace()
        {
            return ZeroPriced && !OnTrip && !Unavailable;
        }

        /// <summary>
        /// Consent is outstanding and is not taken through a form.
        /// </summary>
        public bool CanMakeQuickActionGiveConsent()
        {
            return ConsentRequired && !ConsentGiven && FormId == null;
        }

        /// <summary>
        /// The trip's form is still open and not yet submitted.
        /// </summary>
        public bool CanMakeQuickActionCompleteForm()
        {
            return FormId != null && !FormSubmitted && !FormExpired;
        }

        /// <summary>
        /// Something is owed, the account can still join (or is on the trip), and any form or
        /// consent required before payment is done.
        /// </summary>
        public bool CanMakeQuickActionPayment()
        {
            return !ZeroPriced
                && HasOwing
                && (OnTrip || !Unavailable)
                && (!FormRequiredForPayment || FormSubmitted)
                && (!ConsentRequiredForPayment || ConsentGiven);
        }

        /// <summary>
        /// The account holds a place and nothing is left to pay.
        /// </summary>
        public bool ShowQuickActionPlaceSecured()
        {
            return OnTrip && !HasOwing;
        }

        public string GetSearchableName()
        {
            return Name;
        }
    }
}
