// Stands in for Plugin.Calendars (CrossCalendars and its Abstractions): the device's calendars and
// their events, kept in memory. It starts with one editable calendar; a test may add calendars to
// CrossCalendars.Calendars and read the stored events from CrossCalendars.Events.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Calendars.Abstractions;

namespace Plugin.Calendars.Abstractions
{
    public class Calendar
    {
        public string Name { get; set; }

        public bool CanEditEvents { get; set; }
    }

    public class CalendarEvent
    {
        /// <summary>
        /// The device's id for the event, set when it is first added; an event that has one is updated.
        /// </summary>
        public string ExternalID { get; set; }

        public string Name { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool AllDay { get; set; }
    }
}

namespace Plugin.Calendars
{
    public class CrossCalendars
    {
        public static CrossCalendars Current { get; } = new CrossCalendars();

        public static readonly List<Calendar> Calendars = new List<Calendar>
        {
            new Calendar { Name = "Calendar", CanEditEvents = true }
        };

        /// <summary>
        /// The events of each calendar, by calendar name.
        /// </summary>
        public static readonly Dictionary<string, List<CalendarEvent>> Events = new Dictionary<string, List<CalendarEvent>>();

        public Task<IList<Calendar>> GetCalendarsAsync()
        {
            return Task.FromResult<IList<Calendar>>(new List<Calendar>(Calendars));
        }

        public Task AddOrUpdateEventAsync(Calendar calendar, CalendarEvent calendarEvent)
        {
            if (!Events.TryGetValue(calendar.Name, out List<CalendarEvent> events))
            {
                events = new List<CalendarEvent>();
                Events.Add(calendar.Name, events);
            }

            if (calendarEvent.ExternalID == null)
            {
                calendarEvent.ExternalID = Guid.NewGuid().ToString();
            }

            int index = events.FindIndex(stored => stored.ExternalID == calendarEvent.ExternalID);
            if (index >= 0)
            {
                events[index] = calendarEvent;
            }
            else
            {
                events.Add(calendarEvent);
            }

            return Task.CompletedTask;
        }
    }
}
