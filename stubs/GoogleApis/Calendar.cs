// Stand-in for the Google.Apis.Calendar.v3 client library, which no registry here serves. It runs
// in-process: one process-wide store of calendars and events is shared by every CalendarService
// instance. "primary" is an alias of the signed-in user's calendar, whose id is that user's
// address (the first user of the Directory stand-in's users file). Results are copies of what the
// store holds; missing calendars and events throw GoogleApiException with 404, invalid input 400.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    /// <summary>
    /// Unlike the library's CalendarService, this one neither derives from BaseClientService nor
    /// implements IDisposable. It offers only the CalendarList, Calendars and Events resources,
    /// with none of the library's Acl, Colors, Freebusy, Settings or Channels resources.
    /// </summary>
    public class CalendarService
    {
        public CalendarService(BaseClientService.Initializer initializer)
        {
            // The initializer is ignored, so no credentials, application name or HTTP client are
            // set up. The library's service, by contrast, sends every request over HTTP using the
            // initializer's credentials.
            CalendarList = new CalendarListResource();
            Calendars = new CalendarsResource();
            Events = new EventsResource();
        }

        public CalendarListResource CalendarList { get; }

        public CalendarsResource Calendars { get; }

        public EventsResource Events { get; }

        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }
    }

    /// <summary>The process-wide store: every calendar with its events, in creation order.</summary>
    internal static class CalendarStore
    {
        internal const int EventsPageSize = 250;
        internal const int CalendarListPageSize = 100;

        internal class StoredCalendar
        {
            public CalendarListEntry Entry;
            public List<Event> Events = new List<Event>();
        }

        internal static readonly object Lock = new object();

        // Calendars made by Calendars.Insert, in creation order, and the primary calendars by id.
        private static readonly List<StoredCalendar> s_created = new List<StoredCalendar>();
        private static readonly Dictionary<string, StoredCalendar> s_primaries = new Dictionary<string, StoredCalendar>();

        private static readonly JsonSerializerSettings s_copySettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>A deep copy, so callers never hold the stored objects.</summary>
        internal static T Copy<T>(T value) where T : class
        {
            if (value == null)
                return null;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, s_copySettings), s_copySettings);
        }

        internal static GoogleApiException Error(HttpStatusCode status, string message)
        {
            return new GoogleApiException("calendar", message) { HttpStatusCode = status };
        }

        internal static string NewETag()
        {
            return "\"" + DateTime.UtcNow.Ticks.ToString() + Guid.NewGuid().ToString("N").Substring(0, 4) + "\"";
        }

        internal static string Rfc3339(DateTime value)
        {
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        /// <summary>The signed-in user's primary calendar, made on first use.</summary>
        internal static StoredCalendar Primary()
        {
            string email = DirectoryService.SignedInEmail;
            StoredCalendar cal;
            if (!s_primaries.TryGetValue(email, out cal))
            {
                cal = new StoredCalendar
                {
                    Entry = new CalendarListEntry
                    {
                        Id = email,
                        Kind = "calendar#calendarListEntry",
                        ETag = NewETag(),
                        Summary = email,
                        TimeZone = TimeZoneInfo.Local.Id,
                        ColorId = "14",
                        BackgroundColor = "#9fe1e7",
                        ForegroundColor = "#000000",
                        Selected = true,
                        Primary = true,
                        AccessRole = "owner",
                        DefaultReminders = new List<EventReminder>
                        {
                            new EventReminder { Method = "popup", Minutes = 30 }
                        },
                        NotificationSettings = new CalendarListEntry.NotificationSettingsData
                        {
                            Notifications = new List<CalendarNotification>
                            {
                                new CalendarNotification { Method = "email", Type = "eventCreation" },
                                new CalendarNotification { Method = "email", Type = "eventChange" },
                                new CalendarNotification { Method = "email", Type = "eventCancellation" },
                                new CalendarNotification { Method = "email", Type = "eventResponse" }
                            }
                        }
                    }
                };
                s_primaries[email] = cal;
            }
            return cal;
        }

        /// <summary>The signed-in user's calendars: the primary one first, then those inserted.</summary>
        internal static List<StoredCalendar> Listed()
        {
            List<StoredCalendar> all = new List<StoredCalendar> { Primary() };
            all.AddRange(s_created);
            return all;
        }

        /// <summary>Finds a calendar by id ("primary" is the signed-in user's); 404 if none.</summary>
        internal static StoredCalendar Find(string calendarId)
        {
            if (String.IsNullOrEmpty(calendarId))
                throw Error(HttpStatusCode.BadRequest, "Missing calendar id.");
            StoredCalendar primary = Primary();
            if (calendarId == "primary" || calendarId == primary.Entry.Id)
                return primary;
            StoredCalendar cal = s_created.FirstOrDefault(c => c.Entry.Id == calendarId);
            if (cal == null)
                throw Error(HttpStatusCode.NotFound, "Calendar not found: " + calendarId);
            return cal;
        }

        internal static StoredCalendar Create(string summary)
        {
            if (String.IsNullOrWhiteSpace(summary))
                throw Error(HttpStatusCode.BadRequest, "Missing title.");
            StoredCalendar cal = new StoredCalendar
            {
                Entry = new CalendarListEntry
                {
                    Id = Guid.NewGuid().ToString("N") + "@group.calendar.google.com",
                    Kind = "calendar#calendarListEntry",
                    ETag = NewETag(),
                    Summary = summary,
                    TimeZone = Primary().Entry.TimeZone,
                    ColorId = "1",
                    BackgroundColor = "#ac725e",
                    ForegroundColor = "#1d1d1d",
                    Selected = true,
                    AccessRole = "owner",
                    DefaultReminders = new List<EventReminder>(),
                    NotificationSettings = new CalendarListEntry.NotificationSettingsData
                    {
                        Notifications = new List<CalendarNotification>()
                    }
                }
            };
            s_created.Add(cal);
            return cal;
        }

        internal static Event FindEvent(StoredCalendar cal, string eventId)
        {
            Event ev = String.IsNullOrEmpty(eventId) ? null : cal.Events.FirstOrDefault(e => e.Id == eventId);
            if (ev == null)
                throw Error(HttpStatusCode.NotFound, "Event not found: " + eventId);
            return ev;
        }

        /// <summary>
        /// A date-time the way the client library hands it out: local time. Unspecified kinds are
        /// taken as local.
        /// </summary>
        private static DateTime? ToLocal(DateTime? value)
        {
            if (value == null)
                return null;
            DateTime dt = value.Value;
            if (dt.Kind == DateTimeKind.Utc)
                return dt.ToLocalTime();
            if (dt.Kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(dt, DateTimeKind.Local);
            return dt;
        }

        private static EventDateTime CheckTime(EventDateTime value, string name)
        {
            if (value == null || (value.DateTime == null && String.IsNullOrEmpty(value.Date)))
                throw Error(HttpStatusCode.BadRequest, "Missing " + name + " time.");
            EventDateTime result = new EventDateTime { DateTime = ToLocal(value.DateTime) };
            if (result.DateTime == null)
            {
                DateTime day;
                if (!DateTime.TryParseExact(value.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out day))
                {
                    throw Error(HttpStatusCode.BadRequest, "Invalid " + name + " date: " + value.Date);
                }
                result.Date = value.Date;
            }
            return result;
        }

        private static DateTime StartOf(EventDateTime value)
        {
            return value.DateTime ?? DateTime.ParseExact(value.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the event to store from the caller's body: the body's writable fields, checked
        /// start and end, and the server-kept fields taken from the previous version if any.
        /// </summary>
        internal static Event Prepare(Event body, StoredCalendar cal, Event previous)
        {
            if (body == null)
                throw Error(HttpStatusCode.BadRequest, "Missing event body.");
            Event ev = Copy(body);
            ev.Start = CheckTime(body.Start, "start");
            ev.End = CheckTime(body.End, "end");
            if ((ev.Start.DateTime == null) != (ev.End.DateTime == null))
                throw Error(HttpStatusCode.BadRequest, "Start and end times must either both be date or both be dateTime.");
            if (StartOf(ev.End) < StartOf(ev.Start))
                throw Error(HttpStatusCode.BadRequest, "The specified time range is empty.");
            if (body.OriginalStartTime != null)
                ev.OriginalStartTime = new EventDateTime { DateTime = ToLocal(body.OriginalStartTime.DateTime), Date = body.OriginalStartTime.Date };
            if (ev.Status != null && ev.Status != "confirmed" && ev.Status != "tentative" && ev.Status != "cancelled")
                throw Error(HttpStatusCode.BadRequest, "Invalid status: " + ev.Status);

            DateTime now = DateTime.Now;
            string owner = DirectoryService.SignedInEmail;
            if (previous == null)
            {
                ev.Id = Guid.NewGuid().ToString("N");
                ev.Created = now;
                ev.CreatedRaw = Rfc3339(now);
                ev.ICalUID = ev.Id + "@google.com";
                ev.Creator = new Event.CreatorData { Email = owner };
                ev.Sequence = body.Sequence ?? 0;
            }
            else
            {
                ev.Id = previous.Id;
                ev.Created = previous.Created;
                ev.CreatedRaw = previous.CreatedRaw;
                ev.ICalUID = previous.ICalUID;
                ev.Creator = Copy(previous.Creator);
                ev.Sequence = body.Sequence ?? previous.Sequence;
            }
            ev.Kind = "calendar#event";
            ev.Status = ev.Status ?? "confirmed";
            ev.Updated = now;
            ev.UpdatedRaw = Rfc3339(now);
            ev.ETag = NewETag();
            ev.HtmlLink = "https://www.google.com/calendar/event?eid="
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(ev.Id + " " + cal.Entry.Id)).TrimEnd('=');
            if (ev.Organizer == null)
                ev.Organizer = new Event.OrganizerData { Email = cal.Entry.Id, DisplayName = cal.Entry.Summary };
            if (ev.Reminders == null)
                ev.Reminders = new Event.RemindersData { UseDefault = true };
            return ev;
        }

        /// <summary>True when every term of q appears in the summary, description or location.</summary>
        internal static bool Matches(Event ev, string q)
        {
            string text = String.Join("\n", new[] { ev.Summary, ev.Description, ev.Location }.Where(s => s != null));
            foreach (string term in Terms(q))
            {
                if (text.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>Splits a query into words, keeping "quoted phrases" whole.</summary>
        private static IEnumerable<string> Terms(string q)
        {
            List<string> terms = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in q)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (Char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0)
                        terms.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.Length > 0)
                terms.Add(current.ToString());
            return terms;
        }

        /// <summary>One page of items from a page token (an offset that this store handed out).</summary>
        internal static List<T> Page<T>(List<T> all, string pageToken, int pageSize, out string nextPageToken)
        {
            int start = 0;
            if (!String.IsNullOrEmpty(pageToken))
            {
                if (!Int32.TryParse(pageToken, out start) || start < 0 || start > all.Count)
                    throw Error(HttpStatusCode.BadRequest, "Invalid page token.");
            }
            List<T> page = all.Skip(start).Take(pageSize).ToList();
            nextPageToken = (start + page.Count < all.Count) ? (start + page.Count).ToString() : null;
            return page;
        }
    }

    public class CalendarListResource
    {
        public ListRequest List() => new ListRequest();

        /// <summary>
        /// Only PageToken can be set on this request, while the library's calendar-list request
        /// also takes MaxResults, ShowHidden, ShowDeleted and MinAccessRole. As with every request
        /// class in this stub, there is only a blocking Execute, whereas the library's requests
        /// also have ExecuteAsync.
        /// </summary>
        public class ListRequest
        {
            public string PageToken { get; set; }

            public Data.CalendarList Execute()
            {
                lock (CalendarStore.Lock)
                {
                    List<CalendarListEntry> all = CalendarStore.Listed().Select(c => CalendarStore.Copy(c.Entry)).ToList();
                    string next;
                    List<CalendarListEntry> page = CalendarStore.Page(all, PageToken, CalendarStore.CalendarListPageSize, out next);
                    return new Data.CalendarList { Items = page, NextPageToken = next };
                }
            }
        }
    }

    public class CalendarsResource
    {
        public GetRequest Get(string calendarId) => new GetRequest(calendarId);

        public InsertRequest Insert(Data.Calendar body) => new InsertRequest(body);

        public class GetRequest
        {
            private readonly string m_calendarId;

            internal GetRequest(string calendarId)
            {
                m_calendarId = calendarId;
            }

            public Data.Calendar Execute()
            {
                lock (CalendarStore.Lock)
                {
                    CalendarListEntry entry = CalendarStore.Find(m_calendarId).Entry;
                    // Only the id and summary come back, because this stub's Calendar class has
                    // just those two properties. The library's Calendar also carries fields such
                    // as Description, TimeZone, Location and ETag.
                    return new Data.Calendar { Id = entry.Id, Summary = entry.Summary };
                }
            }
        }

        public class InsertRequest
        {
            private readonly Data.Calendar m_body;

            internal InsertRequest(Data.Calendar body)
            {
                m_body = body;
            }

            public Data.Calendar Execute()
            {
                lock (CalendarStore.Lock)
                {
                    CalendarListEntry entry = CalendarStore.Create(m_body?.Summary).Entry;
                    return new Data.Calendar { Id = entry.Id, Summary = entry.Summary };
                }
            }
        }
    }

    public class EventsResource
    {
        public ListRequest List(string calendarId) => new ListRequest(calendarId);

        public GetRequest Get(string calendarId, string eventId) => new GetRequest(calendarId, eventId);

        public InsertRequest Insert(Event body, string calendarId) => new InsertRequest(body, calendarId);

        public UpdateRequest Update(Event body, string calendarId, string eventId) => new UpdateRequest(body, calendarId, eventId);

        public DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest(calendarId, eventId);

        /// <summary>
        /// This request lacks several parameters of the library's events list request, such as
        /// TimeMin, TimeMax, MaxResults, SingleEvents and OrderBy. So callers cannot filter by time
        /// or choose a page size here: every page holds up to EventsPageSize events.
        /// </summary>
        public class ListRequest
        {
            private readonly string m_calendarId;

            internal ListRequest(string calendarId)
            {
                m_calendarId = calendarId;
            }

            /// <summary>Free text: every word must appear in the summary, description or location.</summary>
            public string Q { get; set; }

            /// <summary>Whether cancelled (deleted) events are listed too.</summary>
            public bool? ShowDeleted { get; set; }

            public string PageToken { get; set; }

            /// <summary>Partial-response selector; accepted, and the full events are returned.</summary>
            public string Fields { get; set; }

            public Events Execute()
            {
                lock (CalendarStore.Lock)
                {
                    CalendarStore.StoredCalendar cal = CalendarStore.Find(m_calendarId);
                    List<Event> all = cal.Events
                        .Where(e => ShowDeleted == true || e.Status != "cancelled")
                        .Where(e => String.IsNullOrWhiteSpace(Q) || CalendarStore.Matches(e, Q))
                        .ToList();
                    string next;
                    List<Event> page = CalendarStore.Page(all, PageToken, CalendarStore.EventsPageSize, out next);
                    return new Events { Items = page.Select(e => CalendarStore.Copy(e)).ToList(), NextPageToken = next };
                }
            }
        }

        public class GetRequest
        {
            private readonly string m_calendarId;
            private readonly string m_eventId;

            internal GetRequest(string calendarId, string eventId)
            {
                m_calendarId = calendarId;
                m_eventId = eventId;
            }

            /// <summary>Cancelled events are returned too, with status "cancelled".</summary>
            public Event Execute()
            {
                lock (CalendarStore.Lock)
                {
                    return CalendarStore.Copy(CalendarStore.FindEvent(CalendarStore.Find(m_calendarId), m_eventId));
                }
            }
        }

        public class InsertRequest
        {
            private readonly Event m_body;
            private readonly string m_calendarId;

            internal InsertRequest(Event body, string calendarId)
            {
                m_body = body;
                m_calendarId = calendarId;
            }

            /// <summary>Accepted; nobody is notified in-process.</summary>
            public bool? SendNotifications { get; set; }

            public Event Execute()
            {
                lock (CalendarStore.Lock)
                {
                    CalendarStore.StoredCalendar cal = CalendarStore.Find(m_calendarId);
                    Event ev = CalendarStore.Prepare(m_body, cal, null);
                    cal.Events.Add(ev);
                    return CalendarStore.Copy(ev);
                }
            }
        }

        public class UpdateRequest
        {
            private readonly Event m_body;
            private readonly string m_calendarId;
            private readonly string m_eventId;

            internal UpdateRequest(Event body, string calendarId, string eventId)
            {
                m_body = body;
                m_calendarId = calendarId;
                m_eventId = eventId;
            }

            /// <summary>Accepted; nobody is notified in-process.</summary>
            public bool? SendNotifications { get; set; }

            /// <summary>Replaces the whole event; server-kept fields (id, created, creator) stay.</summary>
            public Event Execute()
            {
                lock (CalendarStore.Lock)
                {
                    CalendarStore.StoredCalendar cal = CalendarStore.Find(m_calendarId);
                    Event previous = CalendarStore.FindEvent(cal, m_eventId);
                    Event ev = CalendarStore.Prepare(m_body, cal, previous);
                    cal.Events[cal.Events.IndexOf(previous)] = ev;
                    return CalendarStore.Copy(ev);
                }
            }
        }

        public class DeleteRequest
        {
            private readonly string m_calendarId;
            private readonly string m_eventId;

            internal DeleteRequest(string calendarId, string eventId)
            {
                m_calendarId = calendarId;
                m_eventId = eventId;
            }

            /// <summary>Marks the event cancelled; deleting it again answers 410 Gone.</summary>
            public string Execute()
            {
                lock (CalendarStore.Lock)
                {
                    Event ev = CalendarStore.FindEvent(CalendarStore.Find(m_calendarId), m_eventId);
                    if (ev.Status == "cancelled")
                        throw CalendarStore.Error(HttpStatusCode.Gone, "Resource has been deleted.");
                    DateTime now = DateTime.Now;
                    ev.Status = "cancelled";
                    ev.Updated = now;
                    ev.UpdatedRaw = CalendarStore.Rfc3339(now);
                    ev.ETag = CalendarStore.NewETag();
                    return "";
                }
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Calendar
    {
        public string Id { get; set; }
        public string Summary { get; set; }
    }

    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class CalendarListEntry
    {
        public string AccessRole { get; set; }
        public string BackgroundColor { get; set; }
        public string ColorId { get; set; }
        public IList<EventReminder> DefaultReminders { get; set; }
        public bool? Deleted { get; set; }
        public string Description { get; set; }
        public string ETag { get; set; }
        public string ForegroundColor { get; set; }
        public bool? Hidden { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Location { get; set; }
        public NotificationSettingsData NotificationSettings { get; set; }
        public bool? Primary { get; set; }
        public bool? Selected { get; set; }
        public string Summary { get; set; }
        public string SummaryOverride { get; set; }
        public string TimeZone { get; set; }

        public class NotificationSettingsData
        {
            public IList<CalendarNotification> Notifications { get; set; }
        }
    }

    public class CalendarNotification
    {
        public string Method { get; set; }
        public string Type { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        public bool? AnyoneCanAddSelf { get; set; }
        public IList<EventAttachment> Attachments { get; set; }
        public IList<EventAttendee> Attendees { get; set; }
        public bool? AttendeesOmitted { get; set; }
        public string ColorId { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedRaw { get; set; }
        public CreatorData Creator { get; set; }
        public string Description { get; set; }
        public EventDateTime End { get; set; }
        public bool? EndTimeUnspecified { get; set; }
        public string ETag { get; set; }
        public ExtendedPropertiesData ExtendedProperties { get; set; }
        public GadgetData Gadget { get; set; }
        public bool? GuestsCanInviteOthers { get; set; }
        public bool? GuestsCanModify { get; set; }
        public bool? GuestsCanSeeOtherGuests { get; set; }
        public string HangoutLink { get; set; }
        public string HtmlLink { get; set; }
        public string ICalUID { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Location { get; set; }
        public bool? Locked { get; set; }
        public OrganizerData Organizer { get; set; }
        public EventDateTime OriginalStartTime { get; set; }
        public bool? PrivateCopy { get; set; }
        public RemindersData Reminders { get; set; }
        public int? Sequence { get; set; }
        public SourceData Source { get; set; }
        public EventDateTime Start { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public string Transparency { get; set; }
        public DateTime? Updated { get; set; }
        public string UpdatedRaw { get; set; }
        public string Visibility { get; set; }

        public class CreatorData
        {
            public string Email { get; set; }
        }

        public class ExtendedPropertiesData
        {
            public IDictionary<string, string> Private__ { get; set; }
            public IDictionary<string, string> Shared { get; set; }
        }

        public class GadgetData
        {
            public string Display { get; set; }
            public string Link { get; set; }
            public string Title { get; set; }
            public string Type { get; set; }
        }

        public class OrganizerData
        {
            public string DisplayName { get; set; }
            public string Email { get; set; }
        }

        public class RemindersData
        {
            public IList<EventReminder> Overrides { get; set; }
            public bool? UseDefault { get; set; }
        }

        public class SourceData
        {
            public string Url { get; set; }
        }
    }

    /// <summary>
    /// Attachments carry only FileUrl, while the library's EventAttachment also has FileId, Title,
    /// MimeType and IconLink.
    /// </summary>
    public class EventAttachment
    {
        public string FileUrl { get; set; }
    }

    /// <summary>
    /// Attendees carry only these four flags and the address. The library's EventAttendee also has
    /// fields such as DisplayName, ResponseStatus, Comment and AdditionalGuests.
    /// </summary>
    public class EventAttendee
    {
        public string Email { get; set; }
        public bool? Optional { get; set; }
        public bool? Organizer { get; set; }
        public bool? Resource { get; set; }
    }

    /// <summary>
    /// This class holds only Date and DateTime, but the library's EventDateTime also has a TimeZone
    /// property. As a result, no time zone can be given per event time here.
    /// </summary>
    public class EventDateTime
    {
        public string Date { get; set; }
        public DateTime? DateTime { get; set; }
    }

    public class EventReminder
    {
        public string Method { get; set; }
        public int? Minutes { get; set; }
    }
}
