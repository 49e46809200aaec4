/*
 * Tests the calendar side of DaldaLioHandler through a signed-in handler from the fixture. They
 * cover appointments, calendars made by NewFolder, and events built with NewRecord, SetFieldValue
 * and SaveRecord, then reopened, changed, filtered, deleted and walked. The handler is stateful:
 * GetFirstFolder, GetNextFolder, OpenFolder and NewFolder set the current calendar, and
 * GetFirstRecord, GetNextRecord and GetAllRecords walk events until "END". The event a walk step
 * or OpenRecord returns becomes current for field reads, writes and saves. Filters persist across
 * later walks and counts, and names carry a new Guid so runs against the shared service stay
 * apart.
 */
using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    [Collection("stand-ins")]
    public class CalendarTests
    {
        private readonly StandIns standIns;
        /// <summary>
        /// Every event here is placed a whole or fractional number of hours from this fixed local
        /// time.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2031, 5, 6, 10, 0, 0);

        public CalendarTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>The ids of the walk that starts with first, up to "END".</summary>
        private static List<string> Walk(DaldaLioHandler h, string first)
        {
            List<string> ids = new List<string>();
            // The first id comes from GetFirstRecord or GetAllRecords and the rest from
            // GetNextRecord. A "!!ERROR!!" fails the test instead of being added, so an error is
            // never read as a short walk.
            for (string id = first; id != "END"; id = h.GetNextRecord())
            {
                Assert.NotEqual("!!ERROR!!", id);
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>A new calendar made from the folder list; it is left as the current folder.</summary>
        private static string NewCalendar(DaldaLioHandler h, string name)
        {
            // Listing calendars first puts the handler on calendars before NewFolder. The new
            // calendar is then current, so the id is read from its folder properties.
            Assert.NotEqual("!!ERROR!!", h.GetFirstFolder("calendar"));
            Assert.True(h.NewFolder(name), h.GetLastError());
            return h.GetFolderProperty("id");
        }

        private static string NewEvent(DaldaLioHandler h, string summary, int hour)
        {
            // Start and end are Day plus hour and hour + 1, passed as DateTime.ToString text; hour
            // 5, for example, gives 15:00 to 16:00 on Day. The event goes into the current
            // calendar.
            Assert.True(h.NewRecord("event"), h.GetLastError());
            Assert.True(h.SetFieldValue("summary", summary, ""));
            Assert.True(h.SetFieldValue("start", Day.AddHours(hour).ToString(), ""));
            Assert.True(h.SetFieldValue("end", Day.AddHours(hour + 1).ToString(), ""));
            // Every calendar save here passes "dontsend". The new event's id comes back, or
            // "!!ERROR!!" on failure.
            string id = h.SaveRecord("dontsend");
            Assert.NotEqual("!!ERROR!!", id);
            return id;
        }

        [Fact]
        public void CreateAppointmentLandsInPrimary()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string subject = "Dentist " + Guid.NewGuid();
            // The arguments are start, end, subject, description and location, as the field reads
            // below show. The event goes into the primary calendar.
            string id = h.CreateAppointment(Day.ToString(), Day.AddHours(1).ToString(), subject, "Bring card", "Main St 1", true);
            Assert.NotEqual("!!ERROR!!", id);

            Assert.True(h.OpenFolder("primary", "calendar"), h.GetLastError());
            // Finding the id in the walk confirms the event sits in primary, not just that it can
            // be opened by id.
            Assert.Contains(id, Walk(h, h.GetFirstRecord()));
            Assert.True(h.OpenRecord(id, "event"), h.GetLastError());
            Assert.Equal(subject, h.GetFieldValue("summary", ""));
            Assert.Equal(Day.ToString(), h.GetFieldValue("start", ""));
            Assert.Equal(Day.AddHours(1).ToString(), h.GetFieldValue("end", ""));
            Assert.Equal("Main St 1", h.GetFieldValue("location", ""));
            Assert.Equal("Bring card", h.GetFieldValue("description", ""));

            // An empty start makes CreateAppointment return the marker with code -400.
            Assert.Equal("!!ERROR!!", h.CreateAppointment("", Day.ToString(), subject, "", "", false));
            Assert.Contains("Code: -400", h.GetLastError());
        }

        [Fact]
        public void EventInNewCalendarIsSavedOpenedAndChanged()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // NewFolder after OpenFolder, then the new calendar is the current folder.
            Assert.True(h.OpenFolder("primary", "calendar"), h.GetLastError());
            string name = "Trips " + Guid.NewGuid();
            Assert.True(h.NewFolder(name), h.GetLastError());
            // The new calendar's "summary" property holds the name given to NewFolder.
            Assert.Equal(name, h.GetFolderProperty("summary"));

            // NewRecord accepts "calendar" as well as "event" as the record kind, and both kinds
            // open the same event below.
            Assert.True(h.NewRecord("calendar"), h.GetLastError());
            Assert.True(h.SetFieldValue("summary", "Flight", ""));
            Assert.True(h.SetFieldValue("start", Day.ToString(), ""));
            Assert.True(h.SetFieldValue("end", Day.AddHours(3).ToString(), ""));
            Assert.True(h.SetFieldValue("location", "Gate 4", ""));
            // Attendees are set as one ';'-separated string with "optional" as the third argument,
            // and only one address is checked on read.
            Assert.True(h.SetFieldValue("attendees", "ann@example.com;bob@example.com", "optional"));
            string id = h.SaveRecord("dontsend");
            Assert.NotEqual("!!ERROR!!", id);

            Assert.True(h.OpenRecord(id, "calendar"), h.GetLastError());
            Assert.True(h.SetFieldValue("summary", "Flight home", ""));
            // Saving an opened event updates it and returns the same id instead of making a new
            // event.
            Assert.Equal(id, h.SaveRecord("dontsend"));
            Assert.True(h.OpenRecord(id, "event"), h.GetLastError());
            Assert.Equal("Flight home", h.GetFieldValue("summary", ""));
            // Location and attendees survive a save that set only summary, so untouched fields are
            // kept.
            Assert.Equal("Gate 4", h.GetFieldValue("location", ""));
            Assert.Contains("bob@example.com", h.GetFieldValue("attendees", ""));
            // The calendar is new, so its walk holds exactly this one event.
            Assert.Equal(new List<string> { id }, Walk(h, h.GetFirstRecord()));
        }

        [Fact]
        public void ExtendedPropertiesOfAnOpenedEventTakeNewValues()
        {
            DaldaLioHandler h = standIns.SignedIn();
            NewCalendar(h, "Props " + Guid.NewGuid());
            string id = NewEvent(h, "Props", 1);
            Assert.True(h.OpenRecord(id, "event"), h.GetLastError());
            // Extended properties are written as ';'-separated key=value pairs.
            Assert.True(h.SetFieldValue("privateextendedproperties", "a=1;b=2", ""));
            Assert.True(h.SetFieldValue("sharedextendedproperties", "s=1", ""));
            Assert.Equal(id, h.SaveRecord("dontsend"));

            Assert.True(h.OpenRecord(id, "event"), h.GetLastError());
            // Setting only a=3 changes a and keeps b, so properties merge by key: the read below
            // gives "a=3\nb=2", newline-separated.
            Assert.True(h.SetFieldValue("privateextendedproperties", "a=3", ""), h.GetLastError());
            Assert.True(h.SetFieldValue("sharedextendedproperties", "s=2", ""), h.GetLastError());
            Assert.Equal(id, h.SaveRecord("dontsend"));
            Assert.True(h.OpenRecord(id, "event"), h.GetLastError());
            Assert.Equal("a=3\nb=2", h.GetFieldValue("privateextendedproperties", ""));
            Assert.Equal("s=2", h.GetFieldValue("sharedextendedproperties", ""));
        }

        [Fact]
        public void CountAndPropertiesOnBothCalendars()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string inPrimary = h.CreateAppointment(Day.ToString(), Day.AddHours(1).ToString(), "Primary", "", "", false);
            string calId = NewCalendar(h, "Counted " + Guid.NewGuid());
            // A new calendar has no events, so its walk starts at "END".
            Assert.Equal("END", h.GetFirstRecord());
            NewEvent(h, "One", 1);
            NewEvent(h, "Two", 2);

            // The primary calendar comes first in the list; its events open from there, although
            // another calendar was made last.
            string primaryId = h.GetFirstFolder("calendar");
            Assert.Equal("true", h.GetFolderProperty("primary"));
            Assert.Equal("owner", h.GetFolderProperty("accessrole"));
            Assert.Equal(primaryId, h.GetFolderProperty("id"));
            // Primary may hold events from other tests, so only a lower bound is checked.
            Assert.True(h.GetRecordCount() >= 1, h.GetLastError());
            Assert.True(h.OpenRecord(inPrimary, "calendar"), h.GetLastError());
            Assert.Equal("Primary", h.GetFieldValue("summary", ""));

            // A listed calendar that is not the primary one.
            string next = h.GetNextFolder();
            // The folder walk goes on from primary until it reaches the new calendar. Reaching
            // "END" first fails the Equal below.
            while (next != calId && next != "END")
                next = h.GetNextFolder();
            Assert.Equal(calId, next);
            Assert.Equal("false", h.GetFolderProperty("primary"));
            // Moving to a calendar with GetNextFolder makes counts apply to it: its two events.
            Assert.Equal(2, h.GetRecordCount());

            // The same calendar opened by id.
            Assert.True(h.OpenFolder(calId, "calendar"), h.GetLastError());
            Assert.StartsWith("Counted ", h.GetFolderProperty("summary"));
            Assert.Equal("owner", h.GetFolderProperty("accessrole"));
            Assert.Equal(2, h.GetRecordCount());

            // ClearDeletedRecords is refused for a calendar with code -16006.
            Assert.False(h.ClearDeletedRecords());
            Assert.Contains("Code: -16006", h.GetLastError());
        }

        [Fact]
        public void FiltersByTimeQueryAndLastModified()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string word = Guid.NewGuid().ToString("N");
            NewCalendar(h, "Filtered " + word);
            string early = NewEvent(h, "Early " + word, 1);
            string late = NewEvent(h, "Late", 5);

            // A false last argument replaces the filter. timeMin at hour 3 keeps only late (hour
            // 5), then timeMax at hour 3 keeps only early (hours 1–2), so the earlier timeMin no
            // longer applies.
            Assert.True(h.FilterByField("timeMin", Day.AddHours(3).ToString(), false));
            Assert.Equal(new List<string> { late }, Walk(h, h.GetFirstRecord()));
            Assert.True(h.FilterByField("timeMax", Day.AddHours(3).ToString(), false));
            Assert.Equal(new List<string> { early }, Walk(h, h.GetFirstRecord()));
            Assert.Equal(1, h.GetRecordCount());
            // A timeMin a year ahead matches neither event.
            Assert.True(h.FilterByField("timeMin", Day.AddYears(1).ToString(), false));
            Assert.Equal("END", h.GetFirstRecord());
            // Only the early event's summary holds word.
            Assert.True(h.FilterByField("q", word, false));
            Assert.Equal(new List<string> { early }, Walk(h, h.GetFirstRecord()));

            // FilterByLastModified also replaces the q filter: both events, made within the last
            // hour, come back, not just early. A bound an hour ahead matches none.
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(-1).ToString()));
            Assert.Equal(2, Walk(h, h.GetFirstRecord()).Count);
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(1).ToString()));
            Assert.Equal("END", h.GetFirstRecord());
        }

        [Fact]
        public void FilterPartsNarrowTogether()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string word = Guid.NewGuid().ToString("N");
            NewCalendar(h, "Narrowed " + word);
            string a = NewEvent(h, "A " + word, 0);
            string b = NewEvent(h, "B", 3);
            string c = NewEvent(h, "C " + word, 5);

            // A true last argument adds to the current filter. timeMin at −30 minutes with timeMax
            // at 4.5 hours keeps a (hours 0–1) and b (hours 3–4) but not c, which starts at hour
            // 5.
            Assert.True(h.FilterByField("timeMin", Day.AddMinutes(-30).ToString(), false));
            Assert.True(h.FilterByField("timeMax", Day.AddHours(4.5).ToString(), true));
            Assert.Equal(2, h.GetRecordCount());
            Assert.Equal(new List<string> { a, b }, Walk(h, h.GetFirstRecord()));
            // The false part drops both earlier ones. timeMin at 2.5 hours plus the added q leaves
            // only c, since a starts too early and b lacks word.
            Assert.True(h.FilterByField("timeMin", Day.AddHours(2.5).ToString(), false));
            Assert.True(h.FilterByField("q", word, true));
            Assert.Equal(1, h.GetRecordCount());
            Assert.Equal(new List<string> { c }, Walk(h, h.GetFirstRecord()));
        }

        [Fact]
        public void RefusedCallsLeaveCurrentCalendarUsable()
        {
            DaldaLioHandler h = standIns.SignedIn();
            Assert.NotEqual("!!ERROR!!", h.GetFirstFolder("calendar"));
            // The folder list is walked to its end before NewFolder, the state whose later use
            // this test checks.
            while (h.GetNextFolder() != "END") { }
            Assert.True(h.NewFolder("Kept " + Guid.NewGuid()), h.GetLastError());
            string calId = h.GetFolderProperty("id");
            string id = NewEvent(h, "Kept", 1);

            // The walk ends with the new calendar still current.
            Assert.Equal("END", h.GetNextFolder());
            // After the folder walk has ended, counts still apply to the new calendar's one event.
            Assert.Equal(1, h.GetRecordCount());
            Assert.True(h.OpenFolder(calId, "calendar"), h.GetLastError());
            // Neither the refused OpenFolder nor the refused NewFolder with an empty name moves
            // the current calendar: the count, id, first record and save below still use it.
            Assert.False(h.OpenFolder("no-such-id", "calendar"));
            Assert.False(h.NewFolder(""));

            Assert.Equal(1, h.GetRecordCount());
            Assert.Equal(calId, h.GetFolderProperty("id"));
            Assert.Equal(id, h.GetFirstRecord());
            // GetFirstRecord makes the event current, so SetFieldValue and SaveRecord update it in
            // place.
            Assert.True(h.SetFieldValue("summary", "Still kept", ""));
            Assert.Equal(id, h.SaveRecord("dontsend"));
        }

        [Fact]
        public void DeletedEventLeavesWalkAndShowsAsCancelled()
        {
            DaldaLioHandler h = standIns.SignedIn();
            NewCalendar(h, "Deleting " + Guid.NewGuid());
            string kept = NewEvent(h, "Kept", 1);
            string gone = NewEvent(h, "Gone", 2);

            // A deleted event drops out of both the walk and the count.
            Assert.True(h.DeleteRecord(gone, false), h.GetLastError());
            Assert.Equal(new List<string> { kept }, Walk(h, h.GetFirstRecord()));
            Assert.Equal(1, h.GetRecordCount());

            // Deleted events come back through "showdeleted", set with SetFieldValue rather than a
            // filter call. The status is read after the walk, from gone, the last record it
            // returned.
            Assert.True(h.SetFieldValue("showdeleted", "true", ""));
            Assert.Equal(new List<string> { kept, gone }, Walk(h, h.GetFirstRecord()));
            Assert.Equal("cancelled", h.GetFieldValue("status", ""));

            // Deleting it again is refused with the service's error.
            Assert.False(h.DeleteRecord(gone, false));
            Assert.Contains("Code: -400", h.GetLastError());
        }

        [Fact]
        public void GetAllRecordsWalksBothCalendars()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string word = Guid.NewGuid().ToString("N");
            string inPrimary = h.CreateAppointment(Day.ToString(), Day.AddHours(1).ToString(), "All " + word, "", "", false);
            NewCalendar(h, "All " + word);
            string inOther = NewEvent(h, "All " + word, 1);

            // GetAllRecords starts one walk over every calendar that GetNextRecord continues, and
            // GetRecordCount matches its length.
            List<string> all = Walk(h, h.GetAllRecords("calendar"));
            Assert.Contains(inPrimary, all);
            Assert.Contains(inOther, all);
            Assert.Equal(all.Count, h.GetRecordCount());

            // After the calendars are listed again, q narrows the all-calendar walk to the two
            // events with word, primary's first.
            Assert.NotEqual("!!ERROR!!", h.GetFirstFolder("calendar"));
            Assert.True(h.FilterByField("q", word, false));
            Assert.Equal(new List<string> { inPrimary, inOther }, Walk(h, h.GetAllRecords("calendar")));

            // A record reached this way is saved in the calendar that holds it.
            Assert.Equal(inPrimary, h.GetAllRecords("calendar"));
            Assert.Equal(inOther, h.GetNextRecord());
            Assert.True(h.SetFieldValue("summary", "Saved " + word, ""));
            Assert.Equal(inOther, h.SaveRecord("dontsend"));
            // A fresh Guid as q matches nothing, so the all-calendar walk starts at "END".
            Assert.True(h.FilterByField("q", Guid.NewGuid().ToString("N"), false));
            Assert.Equal("END", h.GetAllRecords("calendar"));
        }
    }
}
