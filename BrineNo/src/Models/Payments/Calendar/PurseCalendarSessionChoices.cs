using System;
using System.Collections.Generic;

namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// What can be booked for one session on one day.
    /// </summary>
    public class PurseCalendarSessionChoices
    {
        public string PurseName { get; set; }

        public string SessionName { get; set; }

        /// <summary>
        /// The places left, as text to show.
        /// </summary>
        public string SpacesAvailable { get; set; }

        public DateTime Date { get; set; }

        public string MenuFooter { get; set; }

        public List<PurseCalendarSessionCodeChoice> SessionCodeChoices { get; set; } = new List<PurseCalendarSessionCodeChoice>();
    }
}
