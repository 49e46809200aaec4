/*
 * Wraps the Google Calendar v3 client so that calendars are handled as folders and events as
 * records, reached through string IDs and string field names. SetService must run first, because
 * it builds the CalendarService that every API call in the class uses, and until then the service
 * is null. OpenFolder and NewFolder set a current calendar that OpenRecord falls back on,
 * SaveRecord keeps the server's copy of the last saved event, and a show-deleted flag set by
 * filters or SetFieldData carries into later listing and counting. Events are built locally with
 * NewRecord and SetFieldData, read with GetFieldData, and sent to the server by SaveRecord.
 * Depending on the method, an error is either recorded in lastError with a sentinel return value
 * or rethrown, and StartLog, WriteLog and StopLog send timestamped lines to Trace listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Diagnostics;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Http;
using Google.Apis.Util;
using Google.Apis.Json;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace DaldaLio
{
    /// <summary>
    /// Holds one CalendarService plus the current folder, the current event and the show-deleted
    /// state. Methods that catch errors report them through lastError and return a sentinel (false,
    /// null or "!!ERROR!!"). The listing, counting and folder-property methods let exceptions
    /// escape to the caller instead.
    /// </summary>
    class GMCal
    {
        /// <summary>
        /// Receives the message, code and context of the latest recorded failure. No method here
        /// resets it after a success, so it can still describe an earlier call.
        /// </summary>
        public GMError lastError;
        /// <summary>
        /// Null until SetService receives credentials. Each method that calls the API dereferences
        /// it without a check, so SetService must come first.
        /// </summary>
        private CalendarService service;
        private CalendarListEntry m_currentFolderParent;
        /// <summary>
        /// Set by a successful OpenFolder and by either NewFolder overload. It is read by
        /// GetCurrentFolder and used as the fallback calendar in OpenRecord.
        /// </summary>
        private Google.Apis.Calendar.v3.Data.Calendar m_currentFolder;
        /// <summary>
        /// Replaced by the event the server returns after each successful SaveRecord, so it carries
        /// server-assigned values such as the Id.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Event m_currentEvent;
        private IList<Event> m_currentEvents;
        private string m_strSyncToken;
        /// <summary>
        /// Gates WriteLog. StartLog sets it and StopLog clears it after writing its last line.
        /// </summary>
        public bool m_bLogging;
        /// <summary>
        /// Set by the "showdeleted" filter part in GetRecordList and GetCount and by the
        /// "showdeleted" field in SetFieldData. OpenFolder clears it, and so does any failure in
        /// GetCount. It carries over into later GetRecordList and GetCount calls until one of these
        /// resets it.
        /// </summary>
        private bool m_bShowDeleted;

        /// <summary>
        /// Built once per instance from the current user's desktop folder. StartLog attaches a
        /// trace listener that writes to this path.
        /// </summary>
        private string m_strLogFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\GARNOVIO\\GMANIPULATOR\\LogFile_DaldaLio.txt";

        /// <summary>
        /// Starts with an empty error holder and no service. Logging stays off until StartLog is
        /// called.
        /// </summary>
        public GMCal()
        {
            lastError = new GMError();
            service = null;
        }

        /// <summary>
        /// Turns logging on and adds a file listener with auto-flush, but only when the Trace
        /// listener collection already holds at least one listener and none of them has the
        /// logger's name. The name check keeps repeated calls from adding a second file listener.
        /// </summary>
        public void StartLog()
        {
            m_bLogging = true;
            if (Trace.Listeners.Count > 0)
            {
                bool found = false;
                for (int iCount = 0; iCount < Trace.Listeners.Count; iCount++)
                {
                    // Trace.Listeners is shared by the whole process, so matching by name also
                    // stops other instances of this class from adding their own copy of the
                    // listener.
                    if (Trace.Listeners[iCount].Name == "BRAVAZA Logger")
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // The listener writes to m_strLogFile, and AutoFlush makes each trace line
                    // reach the file as soon as it is written.
                    Trace.Listeners.Add(new TextWriterTraceListener(m_strLogFile, "BRAVAZA Logger"));
                    Trace.AutoFlush = true;
                }
            }
            // Written after the flag is set, so this message passes WriteLog's check.
            WriteLog("Starting Calendar logging");
        }

        public void StopLog()
        {
            // Logged before the flag is cleared; reversing the two lines would drop this message.
            WriteLog("Stopping Calendar logging");
            m_bLogging = false;
        }

        /// <summary>
        /// Does nothing while logging is off. Otherwise it writes one line, prefixed with the local
        /// time, to all Trace listeners, indented one level and flushed at once.
        /// </summary>
        public void WriteLog(string contents)
        {
            if (!m_bLogging)
            {
                return;
            }

            Trace.Indent();
            // The format string ends in CRLF and WriteLine adds its own line end, so each entry is
            // followed by a blank line in the log.
            Trace.WriteLine(String.Format("{0} - {1}\r\n", System.DateTime.Now.ToString(), contents));
            Trace.Unindent();
            Trace.Flush();
        }

        /// <summary>
        /// Builds the CalendarService shared by all API calls from OAuth credentials and an
        /// application name. Exceptions raised while building the service pass to the caller.
        /// </summary>
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                if (credentials == null)
                {
                    // Null credentials drop the current service and still return true, so later
                    // API calls throw until SetService is called again with credentials.
                    service = null;
                    return true;
                }
                service = new CalendarService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName
                });
                if (service == null)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a list of all Folders (i.e., Calendars)
        /// </summary>
        public IList<CalendarListEntry> GetFolderList()
        {
            IList<CalendarListEntry> calendarsList = null;
            try
            {
                // The first page's Items list becomes the result. Items from each later page are
                // appended to that same list.
                CalendarListResource.ListRequest req = service.CalendarList.List();
                CalendarList entries = req.Execute();
                calendarsList = entries.Items;

                if (entries.NextPageToken != null)
                {
                    while (entries.NextPageToken != null)
                    {
                        // The same request object is reused with the server's page token, and the
                        // loop ends once a response carries no further token.
                        req.PageToken = entries.NextPageToken;
                        entries = req.Execute();
                        foreach (var cal in entries.Items)
                        {
                            calendarsList.Add(cal);
                        }
                    }
                }
                // If the first page has a null Items list and there is no next page, null is
                // returned.
                return calendarsList;  
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a list of all events (i.e., records) in a calendar. 
        /// Note: Google supports only one level of "folders"; therefore, no need to loop through each calendarID for events.
        /// </summary>
        public IList<Event> GetRecordList(string calendarId, string filter = "")
        {
            IList<Event> erList = null;
            try
            {
                //Read each of the events (i.e., records) in a calendar
                EventsResource.ListRequest req = service.Events.List(calendarId);
                Events events;
                // A filter is read only in the form "filterstring|" followed by newline-separated
                // name=value statements. Any other filter text is ignored.
                if (filter != "")
                {
                    // For example, "filterstring|q=lunch\nq=team\nshowdeleted=yes" gives the query
                    // "lunch team" and turns show-deleted on.
                    string[] words = filter.Split(new char[] { '|' });
                    if (words[0] == "filterstring")
                    {
                        string filterString = "";
                        string[] stmtParts = words[1].Split(new char[] { '\n' });
                        foreach (string stmtPart in stmtParts)
                        {
                            string[] subparts = stmtPart.Split(new char[] { '=' });
                            // Each q value is appended to the free-text query with a single space
                            // between values. Statements other than q and showdeleted are skipped.
                            if (subparts[0] == "q")
                            {
                                if (filterString != "")
                                {
                                    filterString += " ";
                                }
                                filterString += subparts[1];
                            }
                            else if (subparts[0] == "showdeleted")
                            {
                                // Only "true", "1" and, in any letter case, "y" or "yes" turn the
                                // flag on. Any other value, such as "TRUE" or "no", turns it off.
                                m_bShowDeleted = (subparts[1] == "true" || subparts[1] == "1" || subparts[1].ToLower() == "y" || subparts[1].ToLower() == "yes") ? true : false;
                            }
                        }
                        // Q is set only when the joined text is non-empty, so a filter with no q
                        // text sends no query.
                        if (filterString != "")
                        {
                            req.Q = filterString;
                        }
                    }
                }
                // ShowDeleted is only ever set to true here and is never written as false, so when
                // the flag is off the request property stays unset.
                if (m_bShowDeleted)
                {
                    req.ShowDeleted = true;
                }
                
                events = req.Execute();
                // A null response is recorded as not found and yields null. Callers must tell this
                // apart from an empty list.
                if (events == null)
                {
                    lastError.SetError("Getting record list attempt failed; no data returned.", (int)System.Net.HttpStatusCode.NotFound, "GetRecordList");
                    return null;
                }
                // When the first page has no items, a new empty list is used, so an empty calendar
                // gives an empty list rather than null.
                erList = events.Items ?? new List<Event>();
                // The first page's Items list becomes the result, and later pages are appended to
                // it; a page with no items (null) adds nothing.
                while (events.NextPageToken != null)
                {
                    // Re-executing the same request with the page token keeps the query and
                    // show-deleted settings on every page.
                    req.PageToken = events.NextPageToken;
                    events = req.Execute();
                    if (events.Items != null)
                    {
                        foreach (var e in events.Items)
                        {
                            erList.Add(e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrowing means API failures are not recorded in lastError; only the
                // null-response case above is.
                throw;
            }
            return erList;
        }

        /// <summary>
        /// Quickly returns a count of the number of events in a calendar folder.
        /// </summary>
        public int GetCount(string calendarId, string filter)
        {
            // -1 is only the starting value. Each path that returns sets it to zero or a real
            // count, and failures other than a 404 throw.
            int count = -1;
            try
            {
                //Read each of the events (i.e., records) in a calendar
                EventsResource.ListRequest req = service.Events.List(calendarId);
                // Limiting the response to event IDs and the page token keeps each page small,
                // since only the number of items is used.
                req.Fields = "items(id),nextPageToken"; //this makes it only return the ID
                // The filter's "q" and "showdeleted" parts narrow the count as they narrow
                // GetRecordList.
                if (!String.IsNullOrEmpty(filter) && filter.StartsWith("filterstring|"))
                {
                    // The text after the "filterstring|" prefix is taken whole and split into
                    // newline-separated statements. Statements other than q and showdeleted are
                    // skipped.
                    foreach (string stmtPart in filter.Substring("filterstring|".Length).Split(new char[] { '\n' }))
                    {
                        string[] subparts = stmtPart.Split(new char[] { '=' });
                        if (subparts[0] == "q")
                        {
                            // q values are joined onto req.Q with a space, for example
                            // "filterstring|q=a\nq=b" gives the query "a b".
                            req.Q = (req.Q == null) ? subparts[1] : req.Q + " " + subparts[1];
                        }
                        else if (subparts[0] == "showdeleted")
                        {
                            // Accepts the same values as GetRecordList: "true" and "1" exactly,
                            // and "y" or "yes" in any letter case.
                            m_bShowDeleted = (subparts[1] == "true" || subparts[1] == "1" || subparts[1].ToLower() == "y" || subparts[1].ToLower() == "yes");
                        }
                    }
                }
                if (m_bShowDeleted)
                {
                    req.ShowDeleted = true;
                }

                try
                {
                    Events events = req.Execute();
                    // When the first page has no Items, the count is 0 and no further pages are
                    // fetched. Otherwise each page's item count is added in turn; for example,
                    // pages of 250, 250 and 12 give 512.
                    if (events.Items != null)
                    {
                        count = events.Items.Count;
                        while (events.NextPageToken != null)
                        {
                            req.PageToken = events.NextPageToken;
                            events = req.Execute();
                            if (events.Items != null)
                            {
                                count += events.Items.Count;
                            }
                        }
                    }
                    else
                    {
                        count = 0;
                    }
                }
                catch (Google.GoogleApiException goex)
                {
                    // Any API failure clears the show-deleted flag before it is handled, so a
                    // later call starts without it.
                    m_bShowDeleted = false;
                    // A 404 from the API yields a count of 0 rather than an exception.
                    if (goex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        count = 0;
                    }
                    else
                    {
                        // The rethrown API error goes on to the outer handler, which clears the
                        // flag again and rethrows it to the caller.
                        throw goex;
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }

            }
            catch (Exception ex)
            {
                // Also reached by failures while building the request or parsing the filter, for
                // example a q statement with no "=", which throws when its value is read.
                m_bShowDeleted = false;
                throw;
            }
            return count;
        }

        /// <summary>
        /// Returns one property of a calendar-list entry as a string, read from the passed entry
        /// without any API call. Booleans come back as "true" or "false", with null counted as
        /// false. "id" and "resourcename" both give the Id. String properties that are unset come
        /// back null. An unknown name records gmInvalidPropertyName and returns "!!ERROR!!".
        /// </summary>
        public string GetFolderProperty(CalendarListEntry calendar, string propName)
        {
            string retVal = "";

            try
            {
                // Names are lower-cased before matching, so "TimeZone" and "timezone" select the
                // same case. A null propName throws and is rethrown.
                switch (propName.ToLower())
                {
                    case "etag":
                        retVal = calendar.ETag;
                        break;
                    case "kind":
                        retVal = calendar.Kind;
                        break;
                    case "location":
                        retVal = calendar.Location;
                        break;
                    case "summary":
                        retVal = calendar.Summary;
                        break;
                    case "timezone":
                        retVal = calendar.TimeZone;
                        break;
                    case "colorid":
                        retVal = calendar.ColorId;
                        break;
                    case "backgroundcolor":
                        retVal = calendar.BackgroundColor;
                        break;
                    case "defaultreminders":
                        // Each reminder's minutes go on their own line joined with "\n", so
                        // reminders of 10 and 30 minutes give "10\n30". A null reminder list
                        // throws, and the exception reaches the caller.
                        foreach (var rr in calendar.DefaultReminders)
                        {
                            if (retVal != "")
                            {
                                retVal = string.Format("{0}\n{1}", retVal, rr.Minutes);
                            }
                            else
                            {
                                retVal = string.Format("{0}", rr.Minutes);
                            }
                        }
                        break;
                    case "deleted":
                        retVal = (calendar.Deleted == true) ? "true" : "false";
                        break;
                    case "description":
                        retVal = calendar.Description;
                        break;
                    case "foregroundcolor":
                        retVal = calendar.ForegroundColor;
                        break;
                    case "hidden":
                        retVal = (calendar.Hidden == true) ? "true" : "false";
                        break;
                    case "id":
                    case "resourcename":
                        retVal = calendar.Id;
                        break;
                    case "notificationsettings":
                        // Each notification becomes a "Method: ..., Type: ..." line joined with
                        // "\n". A null NotificationSettings throws and is rethrown.
                        foreach (var n in calendar.NotificationSettings.Notifications)
                        {
                            if (retVal == "")
                            {
                                retVal = string.Format("Method: {0}, Type: {1}", n.Method, n.Type);
                            }
                            else
                            {
                                retVal = string.Format("{0}\nMethod: {1}, Type: {2}", retVal, n.Method, n.Type);
                            }
                        }
                        break;
                    case "primary":
                        retVal = (calendar.Primary == true) ? "true" : "false";
                        break;
                    case "selected":
                        retVal = (calendar.Selected == true) ? "true" : "false";
                        break;
                    case "summaryoverride":
                        retVal = calendar.SummaryOverride;
                        break;
                    case "accessrole":
                        retVal = calendar.AccessRole;
                        break;
                    default:
                        lastError.SetError("Invalid property name specified.", (int)GMConstants.gmInvalidPropertyName, propName);
                        retVal = "!!ERROR!!";
                        break;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Takes a Calendar resource but reads its properties from the matching calendar-list
        /// entry, found by paging through the user's calendar list until an entry with the same Id
        /// appears. Property names and results follow the other overload, except that multi-line
        /// values are joined with "\r\n".
        /// </summary>
        public string GetFolderProperty(Google.Apis.Calendar.v3.Data.Calendar origCalendar, string propName)
        {
            string retVal = "";

            try
            {
                //get the additional properties of origCalendar from the CalendarListEntry record, using the origCalendar.Id as the key

                CalendarListEntry calendar = null;
                // Each call costs at least one list request, plus one more for each further page
                // read before the match is found.
                CalendarListResource.ListRequest listReq = service.CalendarList.List();
                CalendarList folderList = listReq.Execute();
                if (folderList.Items != null)
                {
                    // The loop stops at the page holding the match or when there is no next page.
                    // A later page whose Items is null also ends it.
                    do
                    {
                        foreach (var f in folderList.Items)
                        {
                            if (f.Id == origCalendar.Id)
                            {
                                calendar = f;
                                // This leaves only the foreach; the check below then sees calendar
                                // set and breaks out of the do loop.
                                break;
                            }
                        }
                        if (calendar == null && folderList.NextPageToken != null)
                        {
                            listReq.PageToken = folderList.NextPageToken;
                            folderList = listReq.Execute();
                        }
                        else
                        {
                            break;
                        }
                    }
                    while (folderList.Items != null);
                }
                // Returns "" here rather than "!!ERROR!!", so a caller that ignores lastError sees
                // the same result as for an empty property.
                if (calendar == null)
                {
                    lastError.SetError("Calendar does not exist.", (int)GMConstants.gmGenericError, "");
                    return "";
                }

                switch (propName.ToLower())
                {
                    case "etag":
                        retVal = calendar.ETag;
                        break;
                    case "kind":
                        retVal = calendar.Kind;
                        break;
                    case "location":
                        retVal = calendar.Location;
                        break;
                    case "summary":
                        retVal = calendar.Summary;
                        break;
                    case "timezone":
                        retVal = calendar.TimeZone;
                        break;
                    case "colorid":
                        retVal = calendar.ColorId;
                        break;
                    case "backgroundcolor":
                        retVal = calendar.BackgroundColor;
                        break;
                    case "defaultreminders":
                        foreach (var rr in calendar.DefaultReminders)
                        {
                            if (retVal != "")
                            {
                                // Gives "10\r\n30" for reminders of 10 and 30 minutes, where the
                                // list-entry overload gives "10\n30".
                                retVal = string.Format("{0}\r\n{1}", retVal, rr.Minutes);
                            }
                            else
                            {
                                retVal = string.Format("{0}", rr.Minutes);
                            }
                        }
                        break;
                    case "deleted":
                        retVal = (calendar.Deleted == true) ? "true" : "false";
                        break;
                    case "description":
                        retVal = calendar.Description;
                        break;
                    case "foregroundcolor":
                        retVal = calendar.ForegroundColor;
                        break;
                    case "hidden":
                        retVal = (calendar.Hidden == true) ? "true" : "false";
                        break;
                    case "id":
                    case "resourcename":
                        retVal = calendar.Id;
                        break;
                    case "notificationsettings":
                        foreach (var n in calendar.NotificationSettings.Notifications)
                        {
                            if (retVal == "")
                            {
                                retVal = string.Format("Method: {0}, Type: {1}", n.Method, n.Type);
                            }
                            else
                            {
                                retVal = string.Format("{0}\r\nMethod: {1}, Type: {2}", retVal, n.Method, n.Type);
                            }
                        }
                        break;
                    case "primary":
                        retVal = (calendar.Primary == true) ? "true" : "false";
                        break;
                    case "selected":
                        retVal = (calendar.Selected == true) ? "true" : "false";
                        break;
                    case "summaryoverride":
                        retVal = calendar.SummaryOverride;
                        break;
                    case "accessrole":
                        retVal = calendar.AccessRole;
                        break;
                    default:
                        lastError.SetError("Invalid property name specified.", (int)GMConstants.gmInvalidPropertyName, propName);
                        retVal = "!!ERROR!!";
                        break;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Opens a Folder (ie., a Calendar) object for purpose of getting data about that calendar.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Calendar OpenFolder(string folderID)
        {
            // On 404, records gmNotFound and returns null. Any other API error is recorded as
            // gmGenericError and also returns null; a non-API exception is rethrown. On success
            // the calendar becomes the current folder and the show-deleted flag is reset.
            Google.Apis.Calendar.v3.Data.Calendar calendar = null;
            try
            {
                calendar = service.Calendars.Get(folderID).Execute();
                // Replacing the current folder changes where OpenRecord looks for events when it
                // is given no calendar ID.
                m_currentFolder = calendar;
                m_bShowDeleted = false;
            }
            catch (Google.GoogleApiException goex)
            {
                if (goex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    lastError.SetError("Folder not found", (int)GMConstants.gmNotFound, goex.Message);
                    calendar = null;
                }
                else
                {
                    lastError.SetError("Exception opening the folder", (int)GMConstants.gmGenericError, goex.Message);
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return calendar;
        }

        /// <summary>
        /// Clears deleted records parmanently from calendar
        /// </summary>
        public bool ClearDeletedRecords()
        {
            // Always records gmNotImplemented and returns false; no API request is made.
            bool retVal = false;
            try
            {
                //Unclear what this means for Google Calendar...no such thing as a deleted record.

                lastError.SetError("Clearing deleted records is not supported for Calendar folders.", (int)GMConstants.gmNotImplemented, "");

            }
            catch (Exception ex)
            {
                lastError.SetError("Exception clearing deleted records.", (int)GMConstants.gmGenericError, ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Creates a new calendar (e.g., a FOLDER). folder param is the parent of the new calendar. No parent folders in Google Calendar.
        /// </summary>
        public bool NewFolder(Google.Apis.Calendar.v3.Data.CalendarListEntry folder, string folderName)
        {
            // Creates a calendar whose summary is folderName. On success it returns true, and the
            // created calendar becomes the current folder. Any failure is recorded as
            // gmGenericError and returns false, leaving the current folder as it was.
            bool retVal = false;

            try
            {
                Google.Apis.Calendar.v3.Data.Calendar calendar = new Google.Apis.Calendar.v3.Data.Calendar();
                calendar.Summary = folderName;

                CalendarsResource.InsertRequest req = service.Calendars.Insert(calendar);
                // The server's copy, not the local object, becomes current, so its server-assigned
                // Id is available to OpenRecord.
                m_currentFolder = req.Execute();

                retVal = true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new folder", (int)GMConstants.gmGenericError, ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Creates a new calendar (e.g., a FOLDER). folder param is the parent of the new calendar. No parent folders in Google Calendar.
        /// </summary>
        public bool NewFolder(Google.Apis.Calendar.v3.Data.Calendar folder, string folderName)
        {
            // Follows the same steps as the CalendarListEntry overload; only the parameter type
            // differs.
            bool retVal = false;

            try
            {
                Google.Apis.Calendar.v3.Data.Calendar calendar = new Google.Apis.Calendar.v3.Data.Calendar();
                calendar.Summary = folderName;

                CalendarsResource.InsertRequest req = service.Calendars.Insert(calendar);
                m_currentFolder = req.Execute();

                retVal = true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new folder", (int)GMConstants.gmGenericError, ex.Message);
            }
            return retVal;
        }

        public Google.Apis.Calendar.v3.Data.Calendar GetCurrentFolder()
        {
            // Records an error and returns null until OpenFolder or NewFolder has succeeded once.
            // A failed OpenFolder leaves the previous folder current.
            if (m_currentFolder == null)
            {
                lastError.SetError("No current calendar in memory.", (int)GMConstants.gmGenericError, "");
                return null;
            }
            return m_currentFolder;
        }

        /// <summary>
        /// Opens a Record (i.e., an Event) object for purpose of getting data about that event, or updating it.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Event OpenRecord(string eventID, string calendarID = null)
        {
            Google.Apis.Calendar.v3.Data.Event theEvent = null;
            try
            {
                // Events are looked up in the given calendar, else in the current folder, which
                // only OpenFolder or NewFolder set.
                if (calendarID == null && m_currentFolder == null)
                {
                    lastError.SetError("No current calendar opened", (int)GMConstants.gmGenericError, "");
                    return null;
                }

                // An explicit calendarID takes precedence over the current folder. The fetched
                // event is returned but not stored in m_currentEvent.
                Google.Apis.Calendar.v3.Data.Event ev = service.Events.Get(calendarID ?? m_currentFolder.Id, eventID).Execute();
                if (ev == null)
                {
                    lastError.SetError("No event found with that record ID", (int)GMConstants.gmGenericError, "");
                }
                else
                {
                    theEvent = ev;
                }
            }
            catch(Exception ex)
            {
                // Every exception, API errors included, is recorded as gmGenericError and returns
                // null, so the return value alone does not show why no event came back.
                lastError.SetError("Exception opening the record", (int)GMConstants.gmGenericError, ex.Message);
            }
            return theEvent;
        }

        /// <summary>
        /// Create a new Event object, which always starts life with an empty ID, so has no ID until saved.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Event NewRecord()
        {
            // Only builds a local Event; nothing is sent to the server until SaveRecord is called
            // with newRecord true.
            Google.Apis.Calendar.v3.Data.Event theEvent = null;
            try
            {
                theEvent = new Google.Apis.Calendar.v3.Data.Event();

            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new record", (int)GMConstants.gmGenericError, ex.Message);
                return null;
            }
            return theEvent;
        }

        /// <summary>
        /// Tests whether a given recordID exists somewhere in any Folder (calendar)
        /// </summary>
        public bool RecordExists(string recordID)
        {
            // Looks for the ID by sending one get request for each calendar on the first page of
            // the user's calendar list. The search stops at the first calendar that returns an
            // event with exactly that Id.
            bool retVal = false;

            try
            {
                CalendarList folders = service.CalendarList.List().Execute();
                if (folders != null)
                {
                    foreach (CalendarListEntry folder in folders.Items)
                    {

                        EventsResource.GetRequest req = service.Events.Get(folder.Id, recordID);
                        Event rec = null;
                        try
                        {
                            // Only an exact Id match ends the search. A failed get for one
                            // calendar is swallowed, and the loop moves on to the next calendar.
                            rec = req.Execute();
                            if (rec != null && rec.Id == recordID)
                            {
                                retVal = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            //search all folders looking for the correct folder to locate this event
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a failure outside the per-calendar probes lands here, such as listing the
                // calendars. It returns false, the same result as an ID found in no calendar.
                lastError.SetError("Exception while testing for record existence", (int)GMConstants.gmGenericError, ex.Message);
                return false;
            }

            return retVal;
        }

        /// <summary>
        /// Deletes an existing Event from the calendar that holds it
        /// </summary>
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            // Deletes only after finding the event's calendar, probing each calendar on the first
            // page of the calendar list with a get request. Returns false without recording an
            // error when no calendar holds the ID. Returns false with gmGenericError when listing
            // or deleting throws.
            bool retVal = false;
            try
            {
                //must find the parent calendar before can delete the event.
                CalendarListEntry parent = null;
                CalendarList folders = service.CalendarList.List().Execute();
                if (folders != null)
                {
                    foreach (CalendarListEntry folder in folders.Items)
                    {

                        EventsResource.GetRequest req = service.Events.Get(folder.Id, recordID);
                        Event rec = null;
                        try
                        {
                            rec = req.Execute();
                            if (rec != null && rec.Id == recordID)
                            {
                                parent = folder;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            //search all folders looking for the correct folder to locate this event
                        }
                    }
                }

                // A null parent means no probe matched, so retVal stays false and lastError is
                // left as it was.
                if (parent != null)
                {
                    //if we get here, we found the associated Calendar (i.e., the parent Folder) for the event. Now can go delete the event/record.

                    EventsResource.DeleteRequest delreq = service.Events.Delete(parent.Id, recordID);

                    // The delete runs against the calendar where the probe found the event, since
                    // the delete request needs both the calendar ID and the event ID.
                    delreq.Execute();

                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Excepiton deleting a record", (int)GMConstants.gmGenericError, ex.Message);
            }
            return retVal;
        }
        /// <summary>
        /// Inserts theEvent into calendar parentID when newRecord is true, or otherwise updates the
        /// event with theEvent.Id there. Returns the Id of the server's copy, which also becomes
        /// m_currentEvent. Failures return "!!ERROR!!" with the reason in lastError.
        /// </summary>
        public string SaveRecord(Google.Apis.Calendar.v3.Data.Event theEvent, string parentID, string optParams, bool newRecord)
        {
            string retVal = "!!ERROR!!";

            try
            {
                // A non-empty optParams sends notifications unless it equals "dontsend" in any
                // letter case. With no optParams, notifications go out only when the event has at
                // least one attendee. For example, "DontSend" suppresses them, while "x" sends
                // them even with no attendees.
                bool notifyGuests = false;
                if (optParams != null && optParams != "")
                {
                    if (optParams.ToLower() == "dontsend")
                    {
                        notifyGuests = false;
                    }
                    else
                    {
                        notifyGuests = true;
                    }
                }
                else if (theEvent.Attendees != null && theEvent.Attendees.Count > 0)
                {
                    notifyGuests = true;
                }

                Google.Apis.Calendar.v3.Data.Event theOutputEvent = null;
                if (newRecord == true)
                {
                    EventsResource.InsertRequest req = service.Events.Insert(theEvent, parentID);
                    // SendNotifications is set only when notifications are wanted; otherwise the
                    // property is left unset on the request.
                    if (notifyGuests == true)
                    {
                        req.SendNotifications = true;
                    }
                    theOutputEvent = req.Execute();
                }
                else //updating an existing event
                {
                    // The event to update is chosen by theEvent.Id, so an update needs an event
                    // that already carries the Id of a saved event.
                    EventsResource.UpdateRequest req = service.Events.Update(theEvent, parentID, theEvent.Id);
                    if (notifyGuests == true)
                    {
                        req.SendNotifications = true;
                    }
                    theOutputEvent = req.Execute();
                }
                if (theOutputEvent != null)
                {
                    retVal = theOutputEvent.Id;
                    m_currentEvent = theOutputEvent;
                }
                else
                {
                    lastError.SetError("Failed to create or update event", (int)GMConstants.gmSaveFailed, "");
                    retVal = "!!ERROR!!";
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves retVal at "!!ERROR!!", the same sentinel as a null response
                // but with gmGenericError as the code.
                lastError.SetError("Exception saving the record", (int)GMConstants.gmGenericError, ex.Message);
            }
            return retVal;
        }
        /// <summary>
        /// *** In the Calendar API v3, all fields are accessed through simple dot-notation of the object itself *** 
        /// Sets the value of a data record field that exists in an Event.
        /// 
        /// For multivalue fields that are split onto multiple lines, Get that value, parse it, modify it, then Concatenate to string it again and Set it again.
        /// 
        /// </summary>
        public bool SetFieldData(Google.Apis.Calendar.v3.Data.Event theEvent, string field, string value, string type)
        {
            // Applies one string value to the named property of the local Event only; nothing
            // reaches the server until SaveRecord. Field names are matched in any letter case.
            // Read-only names record gmReadOnlyField, and unknown names record gmInvalidFieldName;
            // both return false without changing the event.
            bool retVal = true;
            try
            {
                switch (field.ToLower())
                {
                    case "anyonecanaddself":
                        {
                            // Booleans become true only for "true" in any letter case. Any other
                            // text, including "1" or "yes", sets false.
                            theEvent.AnyoneCanAddSelf = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "attachments":
                        {
                            // Each call adds one attachment with the value as its file URL.
                            // Earlier attachments stay, and an empty value adds nothing.
                            if (value != "")
                            {
                                Google.Apis.Calendar.v3.Data.EventAttachment att = new EventAttachment();
                                att.FileUrl = value;
                                if (theEvent.Attachments == null)
                                {
                                    theEvent.Attachments = new List<EventAttachment>();
                                }
                                theEvent.Attachments.Add(att);
                            }
                            break;
                        }
                    case "attendees":
                        {
                            if (value != "")
                            {
                                // Addresses are split on ";", and each becomes a new attendee
                                // added after those already on the event, so two calls with the
                                // same list add duplicates. The type applies to every address:
                                // "resource" marks the attendees as resources, while "optional"
                                // and any other type mark them optional. A null type throws and is
                                // reported by the catch below.
                                string[] atts = value.Split(new char[] { ';' });
                                for (int icount = 0; icount < atts.Length; icount++)
                                {
                                    string att = atts[icount];
                                    EventAttendee attendee = new EventAttendee();
                                    attendee.Email = att;
                                    switch (type.ToLower())
                                    {
                                        case "organizer":
                                            {
                                                attendee.Organizer = true;
                                                Event.OrganizerData organizer = new Event.OrganizerData();
                                                // The organizer is set from this one address. With
                                                // "a@x;b@y" and type "organizer", both attendees
                                                // are flagged as organizer, and the last address,
                                                // "b@y", becomes the event's organizer.
                                                organizer.DisplayName = att;
                                                organizer.Email = att;
                                                theEvent.Organizer = organizer;
                                                break;
                                            }
                                        case "resource":
                                            {
                                                attendee.Resource = true;
                                                break;
                                            }
                                        case "optional":
                                            {
                                                attendee.Optional = true;
                                                break;
                                            }
                                        default:
                                            {
                                                attendee.Optional = true;
                                                break;
                                            }
                                    }
                                    if (theEvent.Attendees == null)
                                    {
                                        theEvent.Attendees = new List<EventAttendee>();
                                    }
                                    theEvent.Attendees.Add(attendee);
                                }
                            }
                            break;
                        }
                    case "attendeesomitted":
                        {
                            theEvent.AttendeesOmitted = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "colorid":
                        {
                            // Plain text fields like this are stored as given, including an empty
                            // string.
                            theEvent.ColorId = value;
                            break;
                        }
                    case "created":
                        {
                            if (value != "")
                            {
                                // Convert.ToDateTime parses with the current culture, so the same
                                // text can give different dates under different regional settings.
                                // Unparsable text throws and is reported by the catch below,
                                // returning false.
                                theEvent.Created = Convert.ToDateTime(value);
                            }
                            break;
                        }
                    case "createdraw":
                        {
                            // Read-only names record the error and return false, leaving the event
                            // unchanged.
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "creator":
                        {
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "description":
                    // "body" is an alias for description here, as "title" is for summary below.
                    case "body":
                        {
                            theEvent.Description = value;
                            break;
                        }
                    case "end":
                        {
                            if (value != "")
                            {
                                // Only DateTime is filled, so the end is always a timed value and
                                // never an all-day Date. An empty value leaves the existing end
                                // unchanged.
                                Google.Apis.Calendar.v3.Data.EventDateTime ev = new EventDateTime();
                                ev.DateTime = Convert.ToDateTime(value);
                                theEvent.End = ev;
                            }
                            break;
                        }
                    case "endtimeunspecified":
                        {
                            theEvent.EndTimeUnspecified = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "etag":
                        {
                            theEvent.ETag = value;
                            break;
                        }
                    case "privateextendedproperties":
                        {
                            if (value != "")
                            {
                                // The value holds ";"-separated key=value pairs, for example
                                // "a=1;b=2". A key that already exists on the event takes the new
                                // value. A pair without "=" throws; pairs set before the failing
                                // one stay on the event.
                                string[] stringParts = value.Split(new char[] { ';' });
                                if (stringParts != null)
                                {
                                    if (theEvent.ExtendedProperties == null)
                                    {
                                        theEvent.ExtendedProperties = new Event.ExtendedPropertiesData();
                                    }
                                    if (theEvent.ExtendedProperties.Private__ == null)
                                    {
                                        theEvent.ExtendedProperties.Private__ = new Dictionary<string, string>();
                                    }
                                    for (int iCount = 0; iCount < stringParts.Length; iCount++)
                                    {
                                        string[] keyVal = stringParts[iCount].Split(new char[] { '=' });
                                        theEvent.ExtendedProperties.Private__[keyVal[0]] = keyVal[1];
                                    }
                                }
                            }
                            break;
                        }
                    case "sharedextendedproperties":
                        {
                            if (value != "")
                            {
                                // Parses the value the same way as the private properties above,
                                // but into the shared dictionary; for example "k=v;k=w" leaves k
                                // set to "w".
                                string[] stringParts = value.Split(new char[] { ';' });
                                if (stringParts != null)
                                {
                                    if (theEvent.ExtendedProperties == null)
                                    {
                                        theEvent.ExtendedProperties = new Event.ExtendedPropertiesData();
                                    }
                                    if (theEvent.ExtendedProperties.Shared == null)
                                    {
                                        theEvent.ExtendedProperties.Shared = new Dictionary<string, string>();
                                    }
                                    for (int iCount = 0; iCount < stringParts.Length; iCount++)
                                    {
                                        string[] keyVal = stringParts[iCount].Split(new char[] { '=' });
                                        theEvent.ExtendedProperties.Shared[keyVal[0]] = keyVal[1];
                                    }
                                }
                            }
                            break;
                        }
                    case "gadgetlink":
                        {
                            if (value != "")
                            {
                                // Each gadget field creates the gadget object on first use and
                                // sets only its own property, so the four gadget fields can be set
                                // in any order.
                                if (theEvent.Gadget == null)
                                {
                                    theEvent.Gadget = new Event.GadgetData();
                                }
                                theEvent.Gadget.Link = value;
                            }
                            break;
                        }
                    case "gadgettype":
                        {
                            if (value != "")
                            {
                                if (theEvent.Gadget == null)
                                {
                                    theEvent.Gadget = new Event.GadgetData();
                                }
                                theEvent.Gadget.Type = value;
                            }
                            break;
                        }
                    case "gadgettitle":
                        {
                            if (value != "")
                            {
                                if (theEvent.Gadget == null)
                                {
                                    theEvent.Gadget = new Event.GadgetData();
                                }
                                theEvent.Gadget.Title = value;
                            }
                            break;
                        }
                    case "gadgetdisplay":
                        {
                            if (value != "")
                            {
                                if (theEvent.Gadget == null)
                                {
                                    theEvent.Gadget = new Event.GadgetData();
                                }
                                // "icon" in any letter case gives "icon"; every other non-empty
                                // value, such as "Chip" or "banner", gives "chip".
                                theEvent.Gadget.Display = (value.ToLower() == "icon") ? "icon" : "chip";
                            }
                            break;
                        }
                    case "guestscaninviteothers":
                        {
                            theEvent.GuestsCanInviteOthers = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "guestscanmodify":
                        {
                            theEvent.GuestsCanModify = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "guestscanseeotherguests":
                        {
                            theEvent.GuestsCanSeeOtherGuests = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "hangoutlink":
                        {
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "htmllink":
                        {
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "icaluid":
                        {
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "id":
                        {
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "kind":
                        {
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "location":
                        {
                            theEvent.Location = value;
                            break;
                        }
                    case "locked":
                        {
                            lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                            retVal = false;
                            break;
                        }
                    case "organizer":
                        {
                            if (value != "")
                            {
                                // Sets both the display name and the email to the same text and
                                // leaves attendees as they are. A later "attendees" call with type
                                // "organizer" replaces this organizer.
                                Event.OrganizerData organizer = new Event.OrganizerData();
                                organizer.DisplayName = value;
                                organizer.Email = value;
                                theEvent.Organizer = organizer;
                            }
                            break;
                        }
                    case "originalstarttime":
                        {
                            if (value != "")
                            {
                                Google.Apis.Calendar.v3.Data.EventDateTime ev = new EventDateTime();
                                ev.DateTime = Convert.ToDateTime(value);
                                theEvent.OriginalStartTime = ev;
                            }
                            break;
                        }
                    case "privatecopy":
                        {
                            theEvent.PrivateCopy = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "recurrence":
                        {
                            // Unsupported names record gmFunctionNotSupported here, while
                            // GetFieldData records gmNotImplemented for the same names.
                            lastError.SetError("This field is not supported.", (int)GMConstants.gmFunctionNotSupported, field);
                            retVal = false;

                            break;
                        }
                    case "recurringeventid":
                        {
                            lastError.SetError("This field is not supported.", (int)GMConstants.gmFunctionNotSupported, field);
                            retVal = false;

                            break;
                        }
                    case "reminders":
                        {
                            lastError.SetError("This field is not supported.", (int)GMConstants.gmFunctionNotSupported, field);
                            retVal = false;

                            break;
                        }
                    case "sequence":
                        {
                            if (value != "")
                            {
                                // Convert.ToInt32 throws on text that is not a whole number or
                                // that falls outside the Int32 range, and the catch turns that
                                // into false.
                                theEvent.Sequence = Convert.ToInt32(value);
                            }
                            break;
                        }
                    case "showdeleted":
                        {
                            // Changes no event property. It sets the flag used by later
                            // GetRecordList and GetCount calls, and here only "true" in any letter
                            // case turns it on, unlike the filter form, which also accepts "1",
                            // "y" and "yes".
                            m_bShowDeleted = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "source":
                        {
                            if (value != "")
                            {
                                if (theEvent.Source == null)
                                {
                                    theEvent.Source = new Event.SourceData();
                                }
                                // Only the source URL is set; an existing source object keeps its
                                // other values.
                                theEvent.Source.Url = value;
                            }
                            break;
                        }
                    case "start":
                        {
                            if (value != "")
                            {
                                Google.Apis.Calendar.v3.Data.EventDateTime ev = new EventDateTime();
                                ev.DateTime = Convert.ToDateTime(value);
                                theEvent.Start = ev;
                            }
                            break;
                        }
                    case "status":
                        {
                            // Status must be "confirmed", "tentative" or "cancelled" in any letter
                            // case and is stored lower-case. Anything else records
                            // gmInvalidFieldValue, returns false and leaves the status unchanged.
                            switch (value.ToLower())
                            {
                                case "confirmed":
                                    theEvent.Status = "confirmed";
                                    break;
                                case "tentative":
                                    theEvent.Status = "tentative";
                                    break;
                                case "cancelled":
                                    theEvent.Status = "cancelled";
                                    break;
                                default:
                                    lastError.SetError("Invalid value specified for field", (int)GMConstants.gmInvalidFieldValue, field);
                                    retVal = false;
                                    break;
                            }
                            break;
                        }
                    case "summary":
                    case "title":
                        {
                            theEvent.Summary = value;
                            break;
                        }
                    case "transparency":
                        {
                            // Accepts "opaque" or "transparent" in any letter case. Every other
                            // value, including an empty one, becomes "opaque" without an error.
                            if (value.ToLower() == "opaque")
                            {
                                theEvent.Transparency = "opaque";
                                break;
                            }
                            if (value.ToLower() == "transparent")
                            {
                                theEvent.Transparency = "transparent";
                                break;
                            }
                            theEvent.Transparency = "opaque";
                            break;
                        }
                    case "updated":
                        {
                            if (value != "")
                            {
                                theEvent.Updated = Convert.ToDateTime(value);
                            }
                            break;
                        }
                    case "updatedraw":
                        {
                            if (value != "")
                            {
                                // The raw text is stored without parsing, so no format check
                                // happens here.
                                theEvent.UpdatedRaw = value;
                            }
                            break;
                        }
                    case "visibility":
                        {
                            // Visibility is stored lower-case. An unknown value falls back to
                            // "default" instead of failing; for example, "Secret" gives "default".
                            switch (value.ToLower())
                            {
                                case "public":
                                    theEvent.Visibility = "public";
                                    break;
                                case "private":
                                    theEvent.Visibility = "private";
                                    break;
                                case "confidential":
                                    theEvent.Visibility = "confidential";
                                    break;
                                case "default":
                                    theEvent.Visibility = "default";
                                    break;
                                default:
                                    theEvent.Visibility = "default";
                                    break;
                            }
                            break;
                        }
                    default:
                        lastError.SetError("Invalid field name specified", (int)GMConstants.gmInvalidFieldName, field);
                        retVal = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catches failures in any case above, such as a null field or value, a bad date or
                // number, or a key=value pair without "=". Changes the call made before the
                // failure stay on the event.
                lastError.SetError("Exception setting field data", (int)GMConstants.gmGenericError, ex.Message);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Reads the named Event property as a string, matching names in any letter case, and gives
        /// "" for unset values. Some booleans come back as "True"/"False" through String.Format and
        /// others as "true"/"false". Dates are formatted with the current culture. Exceptions give
        /// "!!ERROR!!" and gmGenericError.
        /// </summary>
        public string GetFieldData(Google.Apis.Calendar.v3.Data.Event theEvent, string field, string type)
        {
            string retVal = "";
            try
            {
                switch (field.ToLower())
                {
                    case "anyonecanaddself":
                        {
                            // String.Format on a bool gives "True" or "False", which SetFieldData
                            // accepts back because it lower-cases the value.
                            retVal = (theEvent.AnyoneCanAddSelf != null) ? String.Format("{0}", theEvent.AnyoneCanAddSelf) : "";
                            break;
                        }
                    case "attachments":
                        {
                            if (theEvent.Attachments != null)
                            {
                                // File URLs are joined with "\n", while SetFieldData adds one URL
                                // per call, so a multi-line value read here must be split before
                                // it is set again.
                                foreach (EventAttachment a in theEvent.Attachments)
                                {
                                    string attStr = a.FileUrl;
                                    if (retVal == "")
                                    {
                                        retVal = attStr;
                                    }
                                    else
                                    {
                                        retVal = string.Format("{0}\n{1}", retVal, attStr);
                                    }
                                }
                            }
                            break;
                        }
                    case "attendees":
                        {
                            if (theEvent.Attendees != null)
                            {
                                // "organizer", "resource" and "optional" return only attendees
                                // whose matching flag is true; any other type returns all
                                // attendees. Emails are joined with ";", the separator
                                // SetFieldData splits on. A null type throws only when at least
                                // one attendee exists.
                                foreach (EventAttendee att in theEvent.Attendees)
                                {
                                    if (type.ToLower() == "organizer")
                                    {
                                        if (att.Organizer != null && (bool)att.Organizer)
                                        {
                                            if (retVal == "")
                                            {
                                                retVal = String.Format("{0}", att.Email);
                                            }
                                            else
                                            {
                                                retVal = String.Format("{0};{1}", retVal, att.Email);
                                            }
                                        }
                                    }
                                    else if (type.ToLower() == "resource")
                                    {
                                        if (att.Resource != null && (bool)att.Resource)
                                        {
                                            if (retVal == "")
                                            {
                                                retVal = String.Format("{0}", att.Email);
                                            }
                                            else
                                            {
                                                retVal = String.Format("{0};{1}", retVal, att.Email);
                                            }
                                        }
                                    }
                                    else if (type.ToLower() == "optional")
                                    {
                                        if (att.Optional != null && (bool)att.Optional)
                                        {
                                            if (retVal == "")
                                            {
                                                retVal = String.Format("{0}", att.Email);
                                            }
                                            else
                                            {
                                                retVal = String.Format("{0};{1}", retVal, att.Email);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (retVal == "")
                                        {
                                            retVal = String.Format("{0}", att.Email);
                                        }
                                        else
                                        {
                                            retVal = String.Format("{0};{1}", retVal, att.Email);
                                        }
                                    }

                                }
                            }
                            break;
                        }
                    case "attendeesomitted":
                        {
                            retVal = (theEvent.AttendeesOmitted != null) ? String.Format("{0}", theEvent.AttendeesOmitted) : "";
                            break;
                        }
                    case "colorid":
                        {
                            if (theEvent.ColorId != null)
                            {
                                retVal = theEvent.ColorId;
                            }
                            break;
                        }
                    case "created":
                        {
                            // Formatted with the current culture, the same culture SetFieldData
                            // uses to parse dates back.
                            retVal = (theEvent.Created != null) ? Convert.ToString((DateTime)theEvent.Created) : "";
                            break;
                        }
                    case "createdraw":
                        {
                            if (theEvent.CreatedRaw != null)
                            {
                                retVal = theEvent.CreatedRaw;
                            }
                            break;
                        }
                    case "creator":
                        {
                            if (theEvent.Creator != null && theEvent.Creator.Email != null)
                            {
                                retVal = theEvent.Creator.Email;
                            }
                            break;
                        }
                    case "description":
                    case "body":
                        {
                            if (theEvent.Description != null)
                            {
                                retVal = theEvent.Description;
                            }
                            break;
                        }
                    case "end":
                        {
                            if (theEvent.End != null)
                            {
                                // A timed end is used first. An all-day end has only a Date
                                // string, which is parsed and returned as a full date-time at
                                // midnight.
                                if (theEvent.End.DateTime != null)
                                {
                                    retVal = Convert.ToString((DateTime)theEvent.End.DateTime);
                                }
                                else if (theEvent.End.Date != null)
                                {
                                    DateTime dt = Convert.ToDateTime(theEvent.End.Date);
                                    retVal = dt.ToString();
                                }
                                else
                                {
                                    retVal = "";
                                }
                            }
                            break;
                        }
                    case "endtimeunspecified":
                        {
                            if (theEvent.EndTimeUnspecified != null)
                            {
                                retVal = ((bool)theEvent.EndTimeUnspecified) ? "true" : "false";
                            }
                            break;
                        }
                    case "etag":
                        {
                            // ETag, id and kind are returned as stored, so they can be null rather
                            // than "".
                            retVal = theEvent.ETag;
                            break;
                        }
                    case "privateextendedproperties":
                        {
                            if (theEvent.ExtendedProperties != null && theEvent.ExtendedProperties.Private__ != null)
                            {
                                // Pairs come out as key=value joined with "\n" in the dictionary's
                                // enumeration order, so {a:1, b:2} reads as "a=1\nb=2".
                                // SetFieldData expects ";" between pairs, so the separator must
                                // change before the text is written back.
                                for (int iCount = 0; iCount < theEvent.ExtendedProperties.Private__.Count; iCount++)
                                {
                                    if (iCount == 0)
                                    {
                                        retVal = theEvent.ExtendedProperties.Private__.ElementAt(iCount).Key + "=" + theEvent.ExtendedProperties.Private__.ElementAt(iCount).Value;
                                    }
                                    else
                                    {
                                        retVal = retVal + "\n" + theEvent.ExtendedProperties.Private__.ElementAt(iCount).Key + "=" + theEvent.ExtendedProperties.Private__.ElementAt(iCount).Value;
                                    }
                                }
                            }
                            break;
                        }
                    case "sharedextendedproperties":
                        {
                            if (theEvent.ExtendedProperties != null && theEvent.ExtendedProperties.Shared != null)
                            {
                                for (int iCount = 0; iCount < theEvent.ExtendedProperties.Shared.Count; iCount++)
                                {
                                    if (iCount == 0)
                                    {
                                        retVal = theEvent.ExtendedProperties.Shared.ElementAt(iCount).Key + "=" + theEvent.ExtendedProperties.Shared.ElementAt(iCount).Value;
                                    }
                                    else
                                    {
                                        retVal = retVal + "\n" + theEvent.ExtendedProperties.Shared.ElementAt(iCount).Key + "=" + theEvent.ExtendedProperties.Shared.ElementAt(iCount).Value;
                                    }
                                }
                            }
                            break;
                        }
                    case "gadgetlink":
                        {
                            if (theEvent.Gadget != null && theEvent.Gadget.Link != null)
                            {
                                retVal = theEvent.Gadget.Link;
                            }
                            break;
                        }
                    case "gadgettype":
                        {
                            if (theEvent.Gadget != null && theEvent.Gadget.Type != null)
                            {
                                retVal = theEvent.Gadget.Type;
                            }
                            break;
                        }
                    case "gadgettitle":
                        {
                            if (theEvent.Gadget != null && theEvent.Gadget.Title != null)
                            {
                                retVal = theEvent.Gadget.Title;
                            }
                            break;
                        }
                    case "gadgetdisplay":
                        {
                            if (theEvent.Gadget != null && theEvent.Gadget.Display != null)
                            {
                                retVal = theEvent.Gadget.Display;
                            }
                            break;
                        }
                    case "guestscaninviteothers":
                        {
                            retVal = (theEvent.GuestsCanInviteOthers != null) ? String.Format("{0}", theEvent.GuestsCanInviteOthers) : "";
                            break;
                        }
                    case "guestscanmodify":
                        {
                            retVal = (theEvent.GuestsCanModify != null) ? String.Format("{0}", theEvent.GuestsCanModify) : "";
                            break;
                        }
                    case "guestscanseeotherguests":
                        {
                            retVal = (theEvent.GuestsCanSeeOtherGuests != null) ? String.Format("{0}", theEvent.GuestsCanSeeOtherGuests) : "";
                            break;
                        }
                    case "hangoutlink":
                        {
                            if (theEvent.HangoutLink != null)
                            {
                                retVal = theEvent.HangoutLink;
                            }
                            break;
                        }
                    case "htmllink":
                        {
                            if (theEvent.HtmlLink != null)
                            {
                                retVal = theEvent.HtmlLink;
                            }
                            break;
                        }
                    case "icaluid":
                        {
                            if (theEvent.ICalUID != null)
                            {
                                retVal = theEvent.ICalUID;
                            }
                            break;
                        }
                    case "id":
                    case "resourcename":
                        {
                            retVal = theEvent.Id;
                            break;
                        }
                    case "kind":
                        {
                            retVal = theEvent.Kind;
                            break;
                        }
                    case "location":
                        {
                            if (theEvent.Location != null)
                            {
                                retVal = theEvent.Location;
                            }
                            break;
                        }
                    case "locked":
                        {
                            if (theEvent.Locked != null)
                            {
                                retVal = ((bool)theEvent.Locked) ? "true" : "false";
                            }
                            break;
                        }
                    case "organizer":
                        {
                            if (theEvent.Organizer != null && theEvent.Organizer.Email != null)
                            {
                                retVal = theEvent.Organizer.Email;
                            }
                            break;
                        }
                    case "originalstarttime":
                        {
                            if (theEvent.OriginalStartTime != null)
                            {
                                // DateTime here is nullable, so an all-day original start, which
                                // has only a Date, reads as an empty string.
                                retVal = theEvent.OriginalStartTime.DateTime.ToString();
                            }
                            break;
                        }
                    case "privatecopy":
                        {
                            retVal = (theEvent.PrivateCopy != null) ? String.Format("{0}", theEvent.PrivateCopy) : "";
                            break;
                        }
                    case "recurrence":
                        {
                            // Unsupported fields record an error but still return "" rather than
                            // "!!ERROR!!".
                            lastError.SetError("This field is not supported.", (int)GMConstants.gmNotImplemented, field);
                            break;
                        }
                    case "recurringeventid":
                        {
                            lastError.SetError("This field is not supported.", (int)GMConstants.gmNotImplemented, field);
                            break;
                        }
                    case "reminders":
                        {
                            lastError.SetError("This field is not supported.", (int)GMConstants.gmNotImplemented, field);
                            break;
                        }
                    case "sequence":
                        {
                            if (theEvent.Sequence != null)
                            {
                                retVal = Convert.ToString((int)theEvent.Sequence);
                            }
                            break;
                        }
                    case "source":
                        {
                            if (theEvent.Source != null && theEvent.Source.Url != null)
                            {
                                retVal = theEvent.Source.Url;
                            }
                            break;
                        }
                    case "start":
                        {
                            if (theEvent.Start != null)
                            {
                                if (theEvent.Start.DateTime != null)
                                {
                                    retVal = Convert.ToString((DateTime)theEvent.Start.DateTime);
                                }
                                else if (theEvent.Start.Date != null)
                                {
                                    DateTime dt = Convert.ToDateTime(theEvent.Start.Date);
                                    retVal = dt.ToString();
                                }
                                else
                                {
                                    retVal = "";
                                }
                            }
                            break;
                        }
                    case "status":
                        {
                            if (theEvent.Status != null)
                            {
                                retVal = theEvent.Status;
                            }
                            break;
                        }
                    case "summary":
                    case "title":
                        {
                            if (theEvent.Summary != null)
                            {
                                retVal = theEvent.Summary;
                            }
                            break;
                        }
                    case "transparency":
                        {
                            if (theEvent.Transparency != null)
                            {
                                retVal = theEvent.Transparency;
                            }
                            else
                            {
                                // An unset transparency reads as "opaque", the same value
                                // SetFieldData falls back to.
                                retVal = "opaque";
                            }
                            break;
                        }
                    case "updated":
                        {
                            retVal = (theEvent.Updated != null) ? Convert.ToString((DateTime)theEvent.Updated) : "";
                            break;
                        }
                    case "updatedraw":
                        {
                            if (theEvent.UpdatedRaw != null)
                            {
                                retVal = theEvent.UpdatedRaw;
                            }
                            break;
                        }
                    case "visibility":
                        {
                            if (theEvent.Visibility != null)
                            {
                                retVal = theEvent.Visibility;
                            }
                            else
                            {
                                // An unset visibility reads as "default", matching SetFieldData's
                                // fallback.
                                retVal = "default";
                            }
                            break;
                        }
                    default:
                        // Unknown field names return "" with no error recorded, unlike
                        // SetFieldData, which records gmInvalidFieldName.
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception getting field data", (int)GMConstants.gmGenericError, ex.Message);
                // Any exception, for example a null field name, gives "!!ERROR!!" with the
                // exception message in lastError.
                retVal = "!!ERROR!!";
            }
            return retVal;
        }
    }
}
