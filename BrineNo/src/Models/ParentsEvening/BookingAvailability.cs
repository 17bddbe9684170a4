/*
 * Booking states; the EnumMember values give the upper-case strings used by serializers that
 * honour EnumMemberAttribute, while the implicit numbers run from 0 to 6.
 */
using System.Runtime.Serialization;

namespace BrineNo.Models.ParentsEvening
{
    public enum BookingAvailability
    {
        [EnumMember(Value = "AVAILABLE")] Available,
        [EnumMember(Value = "UNAVAILABLE")] Unavailable,
        [EnumMember(Value = "CONFLICTED")] Conflicted,
        [EnumMember(Value = "BOOKED")] Booked,
        [EnumMember(Value = "CONTINUATIONAVAILABLE")] ContinuationAvailable,
        [EnumMember(Value = "CONTINUATIONUNAVAILABLE")] ContinuationUnavailable,
        [EnumMember(Value = "CONTINUATIONCONFLICT")] ContinuationConflict
    }
}
