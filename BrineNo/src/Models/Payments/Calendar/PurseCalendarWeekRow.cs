using System;
using System.Collections.Generic;

namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// One week of the calendar. Every per-day list is indexed by the day's column: 0 is the first
    /// weekday column.
    /// </summary>
    public class PurseCalendarWeekRow
    {
        /// <summary>
        /// The week grid always has this many day columns.
        /// </summary>
        private const int DaysInWeek = 7;

        public List<PurseCalendarSessionRow> SessionRows { get; set; } = new List<PurseCalendarSessionRow>();

        /// <summary>
        /// Whether each day can be booked (in the month, before the cut-off and not a closure).
        /// </summary>
        public List<bool> DaysEnabled { get; set; } = new List<bool>();

        /// <summary>
        /// The day of the month in each column; null for days outside the month.
        /// </summary>
        public List<int?> DaysOfTheMonth { get; set; } = new List<int?>();

        public bool CanCopyWeek { get; set; }

        public bool CanPasteWeek { get; set; }

        /// <summary>
        /// Makes the week a full week of the calendar's day columns (at least the seven of the
        /// grid): days missing at the end are added as outside the month (null day, disabled, no
        /// session), so every column can be drawn and indexed.
        /// </summary>
        public void SetFullWeek(IList<PurseCalendarDaySummary> days)
        {
            int dayCount = Math.Max(DaysInWeek, days?.Count ?? 0);

            DaysOfTheMonth = DaysOfTheMonth ?? new List<int?>();
            DaysEnabled = DaysEnabled ?? new List<bool>();
            SessionRows = SessionRows ?? new List<PurseCalendarSessionRow>();

            while (DaysOfTheMonth.Count < dayCount)
            {
                DaysOfTheMonth.Add(null);
            }

            while (DaysEnabled.Count < dayCount)
            {
                DaysEnabled.Add(false);
            }

            foreach (PurseCalendarSessionRow sessionRow in SessionRows)
            {
                sessionRow.SessionData = sessionRow.SessionData ?? new List<PurseCalendarSessionData>();

                while (sessionRow.SessionData.Count < dayCount)
                {
                    sessionRow.SessionData.Add(null);
                }
            }
        }
    }
}
