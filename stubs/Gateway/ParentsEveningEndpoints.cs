// Stands in for the gateway's parents' evening area: the evenings a parent can book at, each evening's pupil and
// teacher pairings with their slots and the state of each slot for that parent, booking, moving and cancelling an
// appointment, the notes of a booking (the teacher's and the parent's), the parent's schedule and that schedule as
// a PDF. A parent cannot be in two places at once, nor a teacher: such a request gets the clash result.
// Data: seed.json "parentsEvening" (meetings with dates, teachers and pairings; bookings). The seed gives days from
// today (dayOffset) and times of day; they are made dates when the gateway starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class ParentsEveningEndpoints
    {
        /// <summary>
        /// The answers of the booking calls, as the app reads them.
        /// </summary>
        public const int Done = 1;
        public const int Failed = 2;
        public const int Clash = 3;

        /// <summary>
        /// Pairings per page of the bookings answer; the answer's nextPage gives the next one.
        /// </summary>
        public const int PairingsPerPage = 2;

        private const string DateFormat = "yyyy-MM-dd";
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        private const string Meeting = "/GatewayWebapp/data/sites/{siteID:int}/mobile/parentsevening/meetings/{meetingId:int}";
        private const string Pairing = Meeting + "/account/{accountId:int}/staff/{staffAccountId:int}";

        public static void Map(WebApplication app)
        {
            DateSeededEvenings(app.Services.GetRequiredService<GatewayState>());

            app.MapGet("/GatewayWebapp/data/mobile/parentsevening/user/{userID:int}/meetings", (HttpContext context, GatewayState state, int userID) =>
                GatewayServer.Authorized(context, state, null, customer =>
                    (int)customer["userID"] != userID ? Results.StatusCode((int)HttpStatusCode.Forbidden) : GatewayServer.Json(EligibleMeetings(state, customer))));

            app.MapGet(Meeting, (HttpContext context, GatewayState state, int siteID, int meetingId) =>
                ForMeeting(context, state, siteID, meetingId, (customer, meeting) => GatewayServer.Json(new JObject
                {
                    ["name"] = meeting["name"],
                    ["allowParentsNotes"] = meeting["allowParentsNotes"]
                })));

            app.MapGet(Meeting + "/bookings", (HttpContext context, GatewayState state, int siteID, int meetingId, int? page) =>
                ForMeeting(context, state, siteID, meetingId, (customer, meeting) =>
                {
                    List<JObject> pairings = ParentPairings(state, customer, meeting).ToList();
                    int number = Math.Max(page ?? 1, 1);
                    bool more = number * PairingsPerPage < pairings.Count;
                    return GatewayServer.Json(new JObject
                    {
                        ["data"] = new JArray(pairings.Skip((number - 1) * PairingsPerPage).Take(PairingsPerPage).Select(p => PairingJson(state, customer, meeting, p))),
                        ["errorMessage"] = null,
                        ["nextPage"] = more ? context.Request.Path + "?page=" + (number + 1) : null
                    });
                }));

            app.MapGet(Pairing + "/parentsEveningNote", (HttpContext context, GatewayState state, int siteID, int meetingId, int accountId, int staffAccountId, int? cohortId) =>
                ForPairing(context, state, siteID, meetingId, accountId, staffAccountId, cohortId, (customer, meeting, pairing) =>
                {
                    JObject booking = OwnBooking(state, customer, meeting, pairing);
                    return GatewayServer.Json(new JObject
                    {
                        ["parentNote"] = (string)booking?["parentNote"] ?? "",
                        ["teacherNote"] = (string)booking?["teacherNote"] ?? ""
                    });
                }));

            app.MapPut(Pairing + "/parentsEveningNote", async (HttpContext context, GatewayState state, int siteID, int meetingId, int accountId, int staffAccountId, int? cohortId) =>
            {
                JObject notes = await GatewayServer.ReadBodyAsync(context);
                return ForPairing(context, state, siteID, meetingId, accountId, staffAccountId, cohortId, (customer, meeting, pairing) =>
                {
                    JObject booking = OwnBooking(state, customer, meeting, pairing);
                    if (IsClosed(meeting))
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }

                    // The app's view-only notes page sends the note it was given back: nothing changes.
                    string note = GatewayServer.Text(notes, "parentNote")?.Trim() ?? "";
                    if (note == ((string)booking?["parentNote"] ?? ""))
                    {
                        return GatewayServer.Json(Done);
                    }

                    if (booking == null || !(bool)meeting["allowParentsNotes"])
                    {
                        return GatewayServer.Json(Failed);
                    }

                    booking["parentNote"] = note;
                    return GatewayServer.Json(Done);
                });
            });

            app.MapPost(Meeting + "/customerAppointment", async (HttpContext context, GatewayState state, int siteID, int meetingId, int accountId, int staffAccountId, string startTime, string endTime, string parentName, int? cohortId) =>
            {
                JObject notes = await GatewayServer.ReadBodyAsync(context);
                return ForPairing(context, state, siteID, meetingId, accountId, staffAccountId, cohortId, (customer, meeting, pairing) =>
                {
                    if (IsClosed(meeting))
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }

                    if (OwnBooking(state, customer, meeting, pairing) != null || !IsSlot(meeting, pairing, startTime, endTime, out DateTime start, out DateTime end))
                    {
                        return GatewayServer.Json(Failed);
                    }

                    if (TeacherBusy(state, meeting, (int)pairing["staffAccountId"], start, end, null) || ParentBusy(state, customer, start, end, null))
                    {
                        return GatewayServer.Json(Clash);
                    }

                    ((JArray)state.Area("parentsEvening")["bookings"]).Add(new JObject
                    {
                        ["meetingId"] = meeting["meetingId"],
                        ["accountID"] = pairing["accountID"],
                        ["staffAccountId"] = pairing["staffAccountId"],
                        ["cohortId"] = pairing["cohortId"],
                        ["userID"] = customer["userID"],
                        ["parentName"] = parentName ?? "",
                        ["startTime"] = start.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                        ["endTime"] = end.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                        ["parentNote"] = (bool)meeting["allowParentsNotes"] ? GatewayServer.Text(notes, "parentNote")?.Trim() ?? "" : "",
                        ["teacherNote"] = ""
                    });
                    return GatewayServer.Json(Done);
                });
            });

            // Moves the booking the app names (startTime/endTime) to the new slot; the booking itself does not
            // stand in the way of its new time.
            app.MapPut(Pairing + "/customerAppointment", async (HttpContext context, GatewayState state, int siteID, int meetingId, int accountId, int staffAccountId, string newStartTime, string newEndTime, string startTime, string endTime, string parentName, int? cohortId) =>
            {
                JObject notes = await GatewayServer.ReadBodyAsync(context);
                return ForPairing(context, state, siteID, meetingId, accountId, staffAccountId, cohortId, (customer, meeting, pairing) =>
                {
                    if (IsClosed(meeting))
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }

                    JObject booking = OwnBooking(state, customer, meeting, pairing);
                    if (booking == null || !SameTimes(booking, startTime, endTime) || !IsSlot(meeting, pairing, newStartTime, newEndTime, out DateTime start, out DateTime end))
                    {
                        return GatewayServer.Json(Failed);
                    }

                    if (TeacherBusy(state, meeting, (int)pairing["staffAccountId"], start, end, booking) || ParentBusy(state, customer, start, end, booking))
                    {
                        return GatewayServer.Json(Clash);
                    }

                    booking["startTime"] = start.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    booking["endTime"] = end.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    booking["parentName"] = parentName ?? booking["parentName"];
                    if ((bool)meeting["allowParentsNotes"])
                    {
                        booking["parentNote"] = GatewayServer.Text(notes, "parentNote")?.Trim() ?? "";
                    }

                    return GatewayServer.Json(Done);
                });
            });

            app.MapDelete(Pairing + "/customerAppointment", (HttpContext context, GatewayState state, int siteID, int meetingId, int accountId, int staffAccountId, string startTime, string endTime, int? cohortId) =>
                ForPairing(context, state, siteID, meetingId, accountId, staffAccountId, cohortId, (customer, meeting, pairing) =>
                {
                    if (IsClosed(meeting))
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }

                    JObject booking = OwnBooking(state, customer, meeting, pairing);
                    if (booking == null || !SameTimes(booking, startTime, endTime))
                    {
                        return GatewayServer.Json(Failed);
                    }

                    booking.Remove();
                    return GatewayServer.Json(Done);
                }));

            app.MapGet(Meeting + "/parent/{siteUserID:int}/parentSchedulePresentation", (HttpContext context, GatewayState state, int siteID, int meetingId, int siteUserID) =>
                ForParent(context, state, siteID, meetingId, siteUserID, (customer, meeting) =>
                    GatewayServer.Json(new JArray(Schedule(state, customer, meeting).Select(b => new JObject
                    {
                        ["fromTime"] = b["startTime"],
                        ["toTime"] = b["endTime"],
                        ["teacherName"] = Teacher(meeting, (int)b["staffAccountId"])["displayName"],
                        ["pupilName"] = PupilName(state, meeting, (int)b["accountID"]),
                        ["location"] = Teacher(meeting, (int)b["staffAccountId"])["location"]
                    })))));

            app.MapGet(Meeting + "/parent/{siteUserID:int}/downloadParentScheduleReport/{fileName}", (HttpContext context, GatewayState state, int siteID, int meetingId, int siteUserID, string fileName) =>
                ForParent(context, state, siteID, meetingId, siteUserID, (customer, meeting) =>
                    Results.File(SchedulePdf(state, customer, meeting), "application/pdf", fileName)));
        }

        /// <summary>
        /// Seeded dates are days from today: meeting dates and teachers' breaks carry dayOffset, bookings dayOffset
        /// and time (their end follows from the pairing's slots), and a meeting bookingClosesInDays.
        /// </summary>
        private static void DateSeededEvenings(GatewayState state)
        {
            JObject area = state.Data["parentsEvening"] as JObject;
            if (area == null)
            {
                return;
            }

            Func<JObject, string> date = o => DateTime.Today.AddDays((int)o["dayOffset"]).ToString(DateFormat, CultureInfo.InvariantCulture);
            foreach (JObject meeting in area["meetings"].Cast<JObject>())
            {
                if (meeting["bookingClosesInDays"] != null)
                {
                    meeting["bookingClosesAt"] = DateTime.Today.AddDays((int)meeting["bookingClosesInDays"]).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    meeting.Remove("bookingClosesInDays");
                }

                foreach (JObject day in meeting["dates"].Concat(meeting["teachers"].SelectMany(t => t["breaks"] ?? new JArray())).Cast<JObject>().Where(o => o["dayOffset"] != null))
                {
                    day["date"] = date(day);
                    day.Remove("dayOffset");
                }
            }

            foreach (JObject booking in area["bookings"].Cast<JObject>().Where(b => b["dayOffset"] != null))
            {
                JObject meeting = area["meetings"].Cast<JObject>().First(m => (int)m["meetingId"] == (int)booking["meetingId"]);
                JObject pairing = meeting["pairings"].Cast<JObject>().First(p => (int)p["accountID"] == (int)booking["accountID"] && (int)p["staffAccountId"] == (int)booking["staffAccountId"]);
                DateTime start = DateTime.Parse(date(booking), CultureInfo.InvariantCulture).Add(TimeSpan.Parse((string)booking["time"], CultureInfo.InvariantCulture));
                booking["startTime"] = start.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                booking["endTime"] = start.Add(AppointmentLength(meeting, pairing)).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                booking.Remove("dayOffset");
                booking.Remove("time");
            }
        }

        #region Look-ups

        private static IResult ForMeeting(HttpContext context, GatewayState state, int siteID, int meetingId, Func<JObject, JObject, IResult> endpoint)
        {
            return GatewayServer.Authorized(context, state, null, customer =>
            {
                JObject meeting = FindMeeting(state, siteID, meetingId);
                if (meeting == null)
                {
                    return Results.NotFound();
                }

                return ParentPairings(state, customer, meeting).Any() ? endpoint(customer, meeting) : Results.StatusCode((int)HttpStatusCode.Forbidden);
            });
        }

        /// <summary>
        /// A pairing of the meeting for one of the customer's pupils (matching cohortId when it is given).
        /// </summary>
        private static IResult ForPairing(HttpContext context, GatewayState state, int siteID, int meetingId, int accountId, int staffAccountId, int? cohortId, Func<JObject, JObject, JObject, IResult> endpoint)
        {
            return ForMeeting(context, state, siteID, meetingId, (customer, meeting) =>
            {
                JObject pairing = ParentPairings(state, customer, meeting).FirstOrDefault(p =>
                    (int)p["accountID"] == accountId && (int)p["staffAccountId"] == staffAccountId && (cohortId == null || (int?)p["cohortId"] == cohortId));
                return pairing == null ? Results.StatusCode((int)HttpStatusCode.Forbidden) : endpoint(customer, meeting, pairing);
            });
        }

        /// <summary>
        /// The schedule calls name the parent by their user at the meeting's site.
        /// </summary>
        private static IResult ForParent(HttpContext context, GatewayState state, int siteID, int meetingId, int siteUserID, Func<JObject, JObject, IResult> endpoint)
        {
            return ForMeeting(context, state, siteID, meetingId, (customer, meeting) =>
            {
                JObject link = UserEndpoints.SiteLink(customer, siteID);
                return link == null || (int)link["siteUserID"] != siteUserID ? Results.StatusCode((int)HttpStatusCode.Forbidden) : endpoint(customer, meeting);
            });
        }

        private static JObject FindMeeting(GatewayState state, int siteID, int meetingId)
        {
            return state.Area("parentsEvening")["meetings"].Cast<JObject>().FirstOrDefault(m => (int)m["siteID"] == siteID && (int)m["meetingId"] == meetingId);
        }

        private static IEnumerable<JObject> ParentPairings(GatewayState state, JObject customer, JObject meeting)
        {
            int siteID = (int)meeting["siteID"];
            return meeting["pairings"].Cast<JObject>()
                .Where(p => customer["joinedAccounts"].Any(j => (int)j["siteID"] == siteID && (int)j["accountID"] == (int)p["accountID"]));
        }

        private static JObject Teacher(JObject meeting, int staffAccountId)
        {
            return meeting["teachers"].Cast<JObject>().First(t => (int)t["staffAccountId"] == staffAccountId);
        }

        private static string PupilName(GatewayState state, JObject meeting, int accountID)
        {
            JObject pupil = UserEndpoints.Pupil(state, (int)meeting["siteID"], accountID);
            return pupil == null ? "" : pupil["firstName"] + " " + pupil["lastName"];
        }

        private static IEnumerable<JObject> Bookings(GatewayState state)
        {
            return state.Area("parentsEvening")["bookings"].Cast<JObject>();
        }

        /// <summary>
        /// The customer's booking for this pairing (one per pairing), or null.
        /// </summary>
        private static JObject OwnBooking(GatewayState state, JObject customer, JObject meeting, JObject pairing)
        {
            return Bookings(state).FirstOrDefault(b => (int)b["meetingId"] == (int)meeting["meetingId"] && (int)b["userID"] == (int)customer["userID"]
                && (int)b["accountID"] == (int)pairing["accountID"] && (int)b["staffAccountId"] == (int)pairing["staffAccountId"]);
        }

        private static IEnumerable<JObject> Schedule(GatewayState state, JObject customer, JObject meeting)
        {
            return Bookings(state).Where(b => (int)b["meetingId"] == (int)meeting["meetingId"] && (int)b["userID"] == (int)customer["userID"])
                .OrderBy(b => Time(b["startTime"])).ToList();
        }

        private static bool IsClosed(JObject meeting)
        {
            return meeting["bookingClosesAt"] != null && DateTime.Now >= Time(meeting["bookingClosesAt"]);
        }

        #endregion

        #region Slots and clashes

        private static DateTime Time(JToken text)
        {
            return DateTime.ParseExact((string)text, DateTimeFormat, CultureInfo.InvariantCulture);
        }

        private static TimeSpan SlotLength(JObject meeting, JObject pairing)
        {
            return TimeSpan.FromMinutes((int)Teacher(meeting, (int)pairing["staffAccountId"])["slotMinutes"]);
        }

        /// <summary>
        /// An appointment takes the pairing's slotCount slots of its teacher.
        /// </summary>
        private static TimeSpan AppointmentLength(JObject meeting, JObject pairing)
        {
            return TimeSpan.FromTicks(SlotLength(meeting, pairing).Ticks * ((int?)pairing["slotCount"] ?? 1));
        }

        /// <summary>
        /// The evening's sessions: each date with its start and end.
        /// </summary>
        private static IEnumerable<(DateTime Start, DateTime End)> Sessions(JObject meeting)
        {
            return meeting["dates"].Select(d =>
            {
                DateTime day = DateTime.ParseExact((string)d["date"], DateFormat, CultureInfo.InvariantCulture);
                return (day.Add(TimeSpan.Parse((string)d["start"], CultureInfo.InvariantCulture)), day.Add(TimeSpan.Parse((string)d["end"], CultureInfo.InvariantCulture)));
            }).OrderBy(s => s.Item1).ToList();
        }

        /// <summary>
        /// Where appointments of the pairing may start: every slot of the teacher in each session. An appointment
        /// ends slotCount slots later (which may run past the session).
        /// </summary>
        private static IEnumerable<(DateTime Start, DateTime End)> Slots(JObject meeting, JObject pairing, (DateTime Start, DateTime End) session)
        {
            TimeSpan slot = SlotLength(meeting, pairing);
            TimeSpan length = AppointmentLength(meeting, pairing);
            for (DateTime start = session.Start; start + slot <= session.End; start += slot)
            {
                yield return (start, start + length);
            }
        }

        /// <summary>
        /// The app's times are wall-clock times marked UTC (e.g. 2024-03-05T18:30:00.0000000Z); they are read as they
        /// are, and must be a slot of the pairing with the appointment's length.
        /// </summary>
        private static bool IsSlot(JObject meeting, JObject pairing, string startText, string endText, out DateTime start, out DateTime end)
        {
            start = end = default(DateTime);
            if (!TryReadTime(startText, out DateTime from) || !TryReadTime(endText, out DateTime to))
            {
                return false;
            }

            start = from;
            end = to;
            return Sessions(meeting).SelectMany(s => Slots(meeting, pairing, s)).Any(s => s.Start == from && s.End == to);
        }

        private static bool TryReadTime(string text, out DateTime time)
        {
            bool read = DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time);
            time = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            return read;
        }

        private static bool SameTimes(JObject booking, string startText, string endText)
        {
            return TryReadTime(startText, out DateTime start) && TryReadTime(endText, out DateTime end)
                && Time(booking["startTime"]) == start && Time(booking["endTime"]) == end;
        }

        private static bool Overlaps(DateTime start, DateTime end, DateTime otherStart, DateTime otherEnd)
        {
            return start < otherEnd && otherStart < end;
        }

        /// <summary>
        /// The teacher cannot see anyone then: the time runs outside the evening's sessions, into a break of the
        /// teacher's, or into another appointment with the teacher (except the one being moved).
        /// </summary>
        private static bool TeacherBusy(GatewayState state, JObject meeting, int staffAccountId, DateTime start, DateTime end, JObject ignore)
        {
            if (!Sessions(meeting).Any(s => s.Start <= start && end <= s.End))
            {
                return true;
            }

            JObject teacher = Teacher(meeting, staffAccountId);
            foreach (JToken pause in teacher["breaks"] ?? new JArray())
            {
                DateTime day = DateTime.ParseExact((string)pause["date"], DateFormat, CultureInfo.InvariantCulture);
                if (Overlaps(start, end, day.Add(TimeSpan.Parse((string)pause["start"], CultureInfo.InvariantCulture)), day.Add(TimeSpan.Parse((string)pause["end"], CultureInfo.InvariantCulture))))
                {
                    return true;
                }
            }

            return Bookings(state).Any(b => b != ignore && (int)b["meetingId"] == (int)meeting["meetingId"] && (int)b["staffAccountId"] == staffAccountId
                && Overlaps(start, end, Time(b["startTime"]), Time(b["endTime"])));
        }

        /// <summary>
        /// The parent has another appointment then (at any evening), except the one being moved.
        /// </summary>
        private static bool ParentBusy(GatewayState state, JObject customer, DateTime start, DateTime end, JObject ignore)
        {
            return Bookings(state).Any(b => b != ignore && (int)b["userID"] == (int)customer["userID"] && Overlaps(start, end, Time(b["startTime"]), Time(b["endTime"])));
        }

        /// <summary>
        /// A slot's state for the parent: Booked where their appointment of this pairing starts; inside that
        /// appointment Continuation*, elsewhere plain; Unavailable when the teacher is busy then (or booking has
        /// closed), Conflicted when the parent is; else Available. Their own appointment does not count, since
        /// taking a free slot moves it.
        /// </summary>
        private static string SlotStatus(GatewayState state, JObject customer, JObject meeting, JObject pairing, JObject booking, (DateTime Start, DateTime End) slot)
        {
            DateTime bookedStart = booking == null ? DateTime.MinValue : Time(booking["startTime"]);
            DateTime bookedEnd = booking == null ? DateTime.MinValue : Time(booking["endTime"]);
            if (booking != null && slot.Start == bookedStart)
            {
                return "BOOKED";
            }

            bool unavailable = IsClosed(meeting) || TeacherBusy(state, meeting, (int)pairing["staffAccountId"], slot.Start, slot.End, booking);
            bool conflicted = ParentBusy(state, customer, slot.Start, slot.End, booking);
            string status = unavailable ? "UNAVAILABLE" : conflicted ? "CONFLICT" : "AVAILABLE";
            if (booking != null && bookedStart < slot.Start && slot.Start < bookedEnd)
            {
                return "CONTINUATION" + status;
            }

            return status == "CONFLICT" ? "CONFLICTED" : status;
        }

        #endregion

        #region Answers

        /// <summary>
        /// The evenings (not yet over) with a pairing for one of the customer's pupils, grouped by school.
        /// </summary>
        private static JArray EligibleMeetings(GatewayState state, JObject customer)
        {
            JArray groups = new JArray();
            foreach (IGrouping<int, JObject> site in state.Area("parentsEvening")["meetings"].Cast<JObject>()
                .Where(m => ParentPairings(state, customer, m).Any() && Sessions(m).Any(s => s.End >= DateTime.Now))
                .GroupBy(m => (int)m["siteID"]))
            {
                groups.Add(new JObject
                {
                    ["groupName"] = UserEndpoints.Site(state, site.Key)?["siteName"],
                    ["itemDetails"] = new JArray(site.Select(m => new JObject
                    {
                        ["siteId"] = m["siteID"],
                        ["parentsEveningMeetingId"] = m["meetingId"],
                        ["name"] = m["name"]
                    }))
                });
            }

            return groups;
        }

        /// <summary>
        /// The app's ParentsEveningMeeting: the pupil, the teacher and the slots per date with their state.
        /// </summary>
        private static JObject PairingJson(GatewayState state, JObject customer, JObject meeting, JObject pairing)
        {
            JObject booking = OwnBooking(state, customer, meeting, pairing);
            JObject teacher = Teacher(meeting, (int)pairing["staffAccountId"]);
            JArray days = new JArray();
            foreach ((DateTime Start, DateTime End) session in Sessions(meeting))
            {
                days.Add(new JObject
                {
                    ["groupName"] = session.Start.ToString(DateFormat, CultureInfo.InvariantCulture),
                    ["itemDetails"] = new JArray(Slots(meeting, pairing, session).Select(slot => new JObject
                    {
                        ["status"] = SlotStatus(state, customer, meeting, pairing, booking, slot),
                        ["meetingPeriod"] = new JObject
                        {
                            ["startTime"] = slot.Start.TimeOfDay.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
                            ["endTime"] = slot.End.TimeOfDay.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                        },
                        ["formattedDisplay"] = slot.Start.ToString("HH:mm", CultureInfo.InvariantCulture)
                    }))
                });
            }

            return new JObject
            {
                ["account"] = new JObject { ["accountId"] = pairing["accountID"], ["displayName"] = PupilName(state, meeting, (int)pairing["accountID"]) },
                ["teacher"] = new JObject { ["accountId"] = teacher["staffAccountId"], ["displayName"] = teacher["displayName"] },
                ["cohortId"] = pairing["cohortId"],
                ["hasBooking"] = booking != null,
                ["hasNotes"] = booking != null && (!string.IsNullOrEmpty((string)booking["parentNote"]) || !string.IsNullOrEmpty((string)booking["teacherNote"])),
                ["slotCount"] = (int?)pairing["slotCount"] ?? 1,
                ["meetingTimeslots"] = days
            };
        }

        /// <summary>
        /// A one-page PDF (PDF 1.4, Helvetica) listing the parent's appointments at the evening.
        /// </summary>
        private static byte[] SchedulePdf(GatewayState state, JObject customer, JObject meeting)
        {
            List<string> lines = new List<string>
            {
                (string)meeting["name"],
                (string)UserEndpoints.Site(state, (int)meeting["siteID"])?["siteName"],
                "Appointments of " + customer["firstName"] + " " + customer["lastName"],
                ""
            };
            List<JObject> bookings = Schedule(state, customer, meeting).ToList();
            foreach (JObject booking in bookings)
            {
                JObject teacher = Teacher(meeting, (int)booking["staffAccountId"]);
                lines.Add(Time(booking["startTime"]).ToString("ddd d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture) + " - " + Time(booking["endTime"]).ToString("HH:mm", CultureInfo.InvariantCulture)
                    + ": " + teacher["displayName"] + " about " + PupilName(state, meeting, (int)booking["accountID"]) + " (" + teacher["location"] + ")");
            }

            if (bookings.Count == 0)
            {
                lines.Add("No appointments are booked.");
            }

            StringBuilder text = new StringBuilder("BT\n/F1 16 Tf\n50 790 Td\n");
            foreach (string line in lines)
            {
                text.Append('(').Append(PdfText(line)).Append(") Tj\n0 -22 Td\n/F1 11 Tf\n");
            }

            text.Append("ET\n");

            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "endstream"
            };

            MemoryStream pdf = new MemoryStream();
            Action<string> write = s =>
            {
                byte[] bytes = Encoding.ASCII.GetBytes(s);
                pdf.Write(bytes, 0, bytes.Length);
            };
            write("%PDF-1.4\n");
            List<long> offsets = new List<long>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Position);
                write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }

            long xref = pdf.Position;
            write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets)
            {
                write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            }

            write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return pdf.ToArray();
        }

        /// <summary>
        /// A PDF string's text: printable ASCII, with \, ( and ) escaped.
        /// </summary>
        private static string PdfText(string text)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (c == '\\' || c == '(' || c == ')')
                {
                    result.Append('\\').Append(c);
                }
                else
                {
                    result.Append(c >= ' ' && c <= '~' ? c : '?');
                }
            }

            return result.ToString();
        }

        #endregion
    }
}
