using System;
using System.Globalization;
using BrineNo.Interfaces;
using BrineNo.Models.ParentsEvening;

namespace BrineNo.Utility
{
    /// <summary>
    /// Builds the request for a tapped parents' evening slot from four values, in this order:
    /// the evening's summary, the meeting (pupil and teacher) of the tapped column, the slot, and
    /// the date of the slot's row. Gives null until the summary and meeting are loaded.
    /// </summary>
    public class ParentsEveningSlotConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var summary = values[0] as ParentsEveningSummary;
            var meeting = values[1] as ParentsEveningMeeting;
            if (summary == null || meeting == null)
            {
                return null;
            }

            return new ParentsEveningRequest
            {
                ParentsEveningSummary = summary,
                Meeting = meeting,
                BookingSlot = values[2] as ParentsEveningMeetingBookingSlot,
                MeetingDate = values[3]?.ToString()
            };
        }
    }
}
