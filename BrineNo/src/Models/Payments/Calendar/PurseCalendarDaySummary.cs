namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// A weekday column of the calendar; Name is its heading (e.g. "Mon").
    /// </summary>
    public class PurseCalendarDaySummary
    {
        public string Name { get; set; }
    }
}
