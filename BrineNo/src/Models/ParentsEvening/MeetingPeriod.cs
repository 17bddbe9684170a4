using System;

namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// The start and end of a slot as times of day.
    /// </summary>
    public class MeetingPeriod
    {
        public TimeSpan StartTime { get; set; }

        public TimeSpan EndTime { get; set; }
    }
}
