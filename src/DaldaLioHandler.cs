/*
 * Drives Google Directory, Gmail, Calendar, People, Tasks and Drive through one stateful,
 * string-based interface that walks accounts, folders and records by position. Failure is
 * signalled with "!!ERROR!!", false or -1, and the details are kept in lastError. Authorize or
 * LoadSession gives the credentials to the five record handlers, and the folder and record walking
 * calls refuse to run without them. GetFirstFolder, OpenFolder or GetAllRecords then fix a folder
 * type, and the type strings choose the handler and the casts for the later record, field and
 * filter calls. Filters belong after the folder choice, because GetFirstFolder, GetNextFolder and
 * OpenFolder clear them.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Tasks.v1;
using Google.Apis.Tasks.v1.Data;
using MimeKit;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Event = Google.Apis.Calendar.v3.Data.Event;
using Label = Google.Apis.Gmail.v1.Data.Label;
using User = Google.Apis.Admin.Directory.directory_v1.Data.User;

namespace DaldaLio
{
    /// <summary>
    /// The whole walk position lives in fields: one current account, folder and record, the lists
    /// they came from, and an index into each list. Folder and record objects are held as Object
    /// and cast according to m_strFolderType and m_strRecordType, so each type string must match
    /// what its object really is. A mismatch surfaces as an InvalidCastException, which the calling
    /// method's catch turns into a "!!ERROR!!", false or -1 result with the exception message in
    /// lastError.
    /// </summary>
    public class DaldaLioHandler
    {
        /// <summary>
        /// Used as the application name for every service initializer built in this class and for
        /// each handler's SetService call. It is a mutable static, so a change made after Authorize
        /// still reaches the services that GetFirstAccount, SendMail, CreateAppointment,
        /// CreateContact and CreateTask build fresh on each call.
        /// </summary>
        public static string AppName = "gManipulator";

        /// <summary>
        /// Holds the credentials. IsAuthenticated and every service setup here read
        /// authHandler.Credentials, and its lastError is copied into this class's error when an
        /// authentication call reports failure.
        /// </summary>
        private GMAuth      authHandler;                                //!< Authentication handler
        /// <summary>
        /// The five record handlers receive the credentials through SetService in Authorize and
        /// LoadSession, and null in Disconnect. The type strings decide which handler a call
        /// reaches, and when a handler reports failure its lastError is copied into this class's
        /// lastError.
        /// </summary>
        private GMCal       calHandler;                                 //!< Calendar handler
        private GMMail      mailHandler;                                //!< Mail handler
        private GMContact   cntctHandler;                               //!< Contacts handler
        private GMTask      taskHandler;                                //!< Tasks handler
        private GMDrive     driveHandler;                               //!< Google Drive handler

        /// <summary>
        /// Most public calls clear this at their start and set it on failure, so GetLastError
        /// describes only the most recent call. A later call wipes an earlier error even when the
        /// later call succeeds.
        /// </summary>
        private GMError     lastError;                                  //!< Stores last error information

        /// <summary>
        /// Filled only by GetFirstAccount, with the users from every page. It stays null until
        /// then; OpenAccount treats that null as the cue to load the list, while GetNextAccount
        /// reads Count on it and so fails through its catch if the list was never loaded.
        /// </summary>
        private IList<User> m_listAccts;                                //!< List of hosted domain accounts being managed
        /// <summary>
        /// Only the list for the current folder type holds data at any time, because GetFirstFolder
        /// runs ResetLists before each fetch. GetNextFolder treats a null list for its type as
        /// meaning GetFirstFolder has not run for that type.
        /// </summary>
        private IList<CalendarListEntry>    m_foldersCalendar;          //!< List of calendar folders for current account
        private IList<Label>                m_foldersMail;              //!< List of mail folders for current account
        private IList<ContactGroup>         m_foldersContact;           //!< List of contact folders for current account
        private IList<TaskList>             m_foldersTask;              //!< List of task folders for current account
        private IList<Google.Apis.Drive.v3.Data.File>     m_foldersDrive;   //!< List of Google Drive folders for current account

        /// <summary>
        /// Filled by GetFirstRecord or GetAllRecords and walked by GetNextRecord using
        /// m_intRecordIdx. Mail entries are used only for their Id: at each step the full message
        /// is reopened through the mail handler, and that message becomes the current record.
        /// </summary>
        private IList<Event>    m_recordsCalendar;                      //!< List of calendar events for current account
        private IList<Message>  m_recordsMail;                          //!< List of mail messages for current account
        private IList<Person>   m_recordsContact;                       //!< List of contacts for current account
        private IList<Task>     m_recordsTask;                          //!< List of tasks for current account
        private IList<Google.Apis.Drive.v3.Data.File>     m_recordsDrive;   //!< List of Google Drive records for current account

        /// <summary>
        /// Each index points at the current item of its matching list and starts at 0. The get-next
        /// calls move an index by one only when another item exists, so it never passes Count - 1
        /// of a non-empty list.
        /// </summary>
        private int         m_intAcctIdx;                               //!< Current index into accounts
        private int         m_intFolderIdx;                             //!< Current index into folders
        private int         m_intRecordIdx;                             //!< Current index into records

        /// <summary>
        /// Holds one of the lower-case names "mail", "calendar", "contact", "task" or "drive". It
        /// picks the handler and the casts in folder calls, and the filter syntax that
        /// FilterByField builds. It stays null until GetFirstFolder, OpenFolder or GetAllRecords
        /// sets it, and calls that run ToLower on it before then fail through their catch.
        /// </summary>
        private String      m_strFolderType;                            //!< Type of opened folder
        /// <summary>
        /// Set by GetAllRecords, GetFirstRecord, OpenRecord and NewRecord. This string, not the
        /// folder type, picks the handler in record, field and attachment calls, so a record opened
        /// with OpenRecord can be of a different type than the open folder.
        /// </summary>
        private String      m_strRecordType;                            //!< Type of opened record
        /// <summary>
        /// Holds the cutoff from FilterByLastModified: DateTime.ToString() text for mail and
        /// calendar folders, and RFC 3339 text for task folders. ApplyCalendarFilter reads the
        /// calendar form back with Convert.ToDateTime, so writing and reading depend on the same
        /// current culture.
        /// </summary>
        private String      m_strFilterLastMod;                         //!< Last modified filter value
        /// <summary>
        /// Its syntax depends on the folder type at the time FilterByField ran. Mail gets Gmail
        /// search terms joined by spaces. Calendar, task and contact get name=value entries joined
        /// by '\n', which the Apply*Filter methods split at '\n' and then at '='.
        /// </summary>
        private String      m_strFilterString;                          //!< Filter string composed of multiple filter elements

        /// <summary>
        /// Chosen by GetFirstAccount, GetNextAccount or OpenAccount from m_listAccts, always
        /// together with m_intAcctIdx, so the index and the object name the same entry.
        /// </summary>
        private User        m_objCurrentAccount;                        //!< Pointer to current account object
        /// <summary>
        /// Handled as a MailMessage while a mail made by NewRecord is being built. Once a mail is
        /// opened it is a Message. For the other types it is an Event, Person, Task or Drive File,
        /// matching the casts keyed on m_strRecordType. SaveRecord replaces it with the handler's
        /// own current object after a save.
        /// </summary>
        private Object      m_objCurrentRecord;                         //!< Pointer to current record object
        /// <summary>
        /// Holds the folder object a handler returned, cast as a Label, CalendarListEntry or
        /// Calendar, ContactGroup, TaskList or Drive File. GetAllRecords sets it to null. That null
        /// switches GetRecordCount to counting the fetched lists and makes GetFirstRecord,
        /// NewRecord and NewFolder refuse.
        /// </summary>
        private Object      m_objCurrentFolder;                         //!< Pointer to current folder object

        /// <summary>
        /// True from NewRecord until a successful SaveRecord, OpenRecord, GetFirstRecord or
        /// GetAllRecords, or a ResetStateFlags call. It is passed to each handler's SaveRecord,
        /// chooses the MailMessage overload for mail, and is required by the file-path
        /// AddAttachment.
        /// </summary>
        private bool        m_bNewRecord;                               //!< Are we working with a new record
        /// <summary>
        /// FilterByField clears the last-modified filter on success, FilterByLastModified clears
        /// the string filter on success, and ResetStateFlags clears both. When both flags are true,
        /// every filter step here uses only the last-modified filter, because it is tested first.
        /// </summary>
        private bool        m_bFilterByLastMod;                         //!< Get records by last modified
        private bool        m_bFilterByString;                          //!< Filtering using a large string filter
        private bool        m_bLogging;                                 //!< Is logging enabled?

        //!< DaldaLioHandler constructor
        //
        public DaldaLioHandler()
        {
            // Every handler and the error holder are created here and never reassigned, so no
            // handler field is ever null. Handlers receive credentials only when Authorize or
            // LoadSession calls SetService.
            authHandler = new GMAuth();
            calHandler  = new GMCal();
            mailHandler = new GMMail();
            cntctHandler= new GMContact();
            taskHandler = new GMTask();
            driveHandler= new GMDrive();
            lastError   = new GMError();
            
            // The object starts with no lists, no current objects and no filters. Folder and
            // record calls have nothing to walk until an account, folder or GetAllRecords call
            // fills the lists.
            ResetLists();
            ResetObjects();
            ResetStateFlags();
        }

        //!< Resets record lists to null to free memory
        //
        #region RESET PRIVATE CLASS VARIABLES
        //
        private void ResetLists()
        {
            // Drops every folder and record list at once and rewinds all three indexes, so a new
            // GetFirstFolder never sees a list or position left from an earlier type. The account
            // index is rewound as well, while m_listAccts and m_objCurrentAccount are kept.
            m_foldersCalendar   = null;
            m_foldersContact    = null;
            m_foldersMail       = null;
            m_foldersTask       = null;
            m_foldersDrive      = null;

            m_recordsCalendar   = null;
            m_recordsContact    = null;
            m_recordsDrive      = null;
            m_recordsMail       = null;
            m_recordsTask       = null;

            m_intAcctIdx        = 0;
            m_intFolderIdx      = 0;
            m_intRecordIdx      = 0;
        }

        //!< Resets object pointers to null to prepare to get a new object
        //
        private void ResetObjects()
        {
            // In this class only the constructor calls this. Folder and record calls replace these
            // objects directly instead of clearing them first.
            m_objCurrentAccount = null;
            m_objCurrentFolder  = null;
            m_objCurrentRecord  = null;
        }

        //!< Resets state flags to false when acquiring a new record
        //
        private void ResetStateFlags()
        {
            // Clears the new-record mark, both filter flags and the logging flag, but leaves
            // m_strFilterString and m_strFilterLastMod as they are. Every folder-changing call
            // runs this, so a filter set before GetFirstFolder, GetNextFolder, OpenFolder or
            // NewFolder no longer applies afterwards.
            m_bNewRecord        = false;
            m_bFilterByLastMod  = false;
            m_bFilterByString   = false;
            m_bLogging          = false;
        }

        //!< Resets error codes for new operation
        //
        private void ClearError()
        {
            lastError.ClearError();
        }
        #endregion

        #region PUBLIC METHODS CONNECTING GMANIPULATOR TO DALDALIO
        //!< Enable/Disable logging -- Logging must be enabled before authorizing connection to Google
        //
        public void SetLogger(bool logging)
        {
            // Switches logging on or off for the auth, calendar, contact, mail and task handlers
            // together. The Drive handler is not called in either direction.
            if (logging)
            {
                m_bLogging = true;
                authHandler.StartLog();
                calHandler.StartLog();
                cntctHandler.StartLog();
                mailHandler.StartLog();
                taskHandler.StartLog();
            }
            else
            {
                m_bLogging = false;
                authHandler.StopLog();
                calHandler.StopLog();
                cntctHandler.StopLog();
                mailHandler.StopLog();
                taskHandler.StopLog();

                // Only the off path removes the named listener from the shared Trace.Listeners
                // collection; the on path adds nothing to that collection here.
                Trace.Listeners.Remove("BRAVAZA Logger");
            }
        }

        //!< Begin authentication process with Google
        //
        public bool Authorize(bool clientless = false, string tokenResponse = "")
        {
            bool retVal = false;
            ClearError();

            try
            {
                // clientless and tokenResponse are passed to the auth handler unchanged. A false
                // result copies the auth handler's error and leaves the record handlers untouched.
                // A thrown exception is reported with the catch-all code and also returns false.
                retVal = authHandler.Authenticate(clientless, tokenResponse);

                if (!retVal)
                {
                    lastError.SetError(authHandler.lastError);
                }
                else
                {
                    ResetStateFlags();

                    // The same credential object goes to all five record handlers, together with
                    // AppName. The record handlers are given credentials only here and in
                    // LoadSession, and Disconnect clears them.
                    calHandler.SetService(authHandler.Credentials, AppName);
                    mailHandler.SetService(authHandler.Credentials, AppName);
                    cntctHandler.SetService(authHandler.Credentials, AppName);
                    taskHandler.SetService(authHandler.Credentials, AppName);
                    driveHandler.SetService(authHandler.Credentials, AppName);
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "Authorize");
                return false;
            }

            return retVal;
        }

        //!< Begin browser session to connect to Google manage mailboxes
        //
        public string BeginSession()
        {
            string retVal = "";
            ClearError();

            try
            {
                // The auth handler's string is returned as it is. Only its "!!ERROR!!" sentinel
                // counts as failure, and any other text passes through to the caller.
                retVal = authHandler.BeginSession();

                if (retVal == "!!ERROR!!")
                {
                    lastError.SetError(authHandler.lastError);
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "BeginSession");
                return "!!ERROR!!";
            }

            return retVal;
        }

        //!< Disconnect from Google
        //
        public bool Disconnect()
        {
            bool retVal = false;
            ClearError();

            try
            {
                // A successful disconnect gives each handler null credentials and clears the
                // filter flags. Lists, indexes and current objects are left in place.
                retVal = authHandler.Disconnect();

                if (!retVal)
                {
                    lastError.SetError(authHandler.lastError);
                }
                else
                {
                    ResetStateFlags();

                    calHandler.SetService(null, AppName);
                    mailHandler.SetService(null, AppName);
                    cntctHandler.SetService(null, AppName);
                    taskHandler.SetService(null, AppName);
                    driveHandler.SetService(null, AppName);
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "Disconnect");
                return false;
            }

            return retVal;
        }

        //!< Saves current authorization data to JSON encoded string to save authorization session
        //
        public string SaveSession()
        {
            string retVal = "";
            ClearError();

            try
            {
                // This refuses with code -16001 before the auth handler is touched when no
                // credential object exists.
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "SaveSession");

                    return "!!ERROR!!";
                }

                // The returned text is what LoadSession takes back later. Its content comes
                // entirely from the auth handler.
                retVal = authHandler.SaveSession();

                if (retVal == "!!ERROR!!")
                {
                    lastError.SetError(authHandler.lastError);
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "SaveSession");
                return "!!ERROR!!";
            }

            return retVal;
        }

        //!< Loads session data generated by the SaveSession method
        //
        public bool LoadSession(string sessionData)
        {
            bool retVal = false;
            ClearError();

            try
            {
                // Only the empty string is rejected here. A null sessionData is not equal to "",
                // so it goes on to the auth handler.
                if (sessionData == "")
                {
                    lastError.SetError("Session Data parameter cannot be empty.", -16008, "LoadSession");
                    return retVal;
                }

                retVal = authHandler.LoadSession(sessionData);

                // A successful load repeats Authorize's setup, so a loaded session can be used
                // without calling Authorize.
                if (retVal)
                {
                    ResetStateFlags();

                    calHandler.SetService(authHandler.Credentials, AppName);
                    mailHandler.SetService(authHandler.Credentials, AppName);
                    cntctHandler.SetService(authHandler.Credentials, AppName);
                    taskHandler.SetService(authHandler.Credentials, AppName);
                    driveHandler.SetService(authHandler.Credentials, AppName);
                }
                else
                {
                    lastError.SetError(authHandler.lastError);
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "LoadSession");
                return false;
            }

            return retVal;
        }

        //!< Gets first account from Google managed mailbox list
        //
        public string GetFirstAccount()
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return "!!ERROR!!";
                }

                //-- Create the service
                DirectoryService service = new DirectoryService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });

                // Clears the filter flags and the new-record mark even though no folder changes
                // here.
                ResetStateFlags();

                //-- Get list of accounts of the signed-in user's own customer, page by page
                var request = service.Users.List();
                // "my_customer" is the Directory API's alias for the customer of the signed-in
                // account, so the list covers that organisation's users.
                request.Customer = "my_customer";
                List<User> accts = new List<User>();
                Users page;
                // Each page's token is fed into the next request until a page comes back without
                // one. With three pages the loop runs three times, and accts holds the users of
                // all three pages in page order.
                do
                {
                    page = request.Execute();
                    accts.AddRange(page.UsersValue);
                    request.PageToken = page.NextPageToken;
                } while (page.NextPageToken != null);

                //-- If at least one account returned, save information to retrieve individual folders
                m_objCurrentAccount = accts[0];

                // The new list replaces any earlier one, and the index restarts at 0, so
                // GetNextAccount walks from the first account again.
                m_listAccts = accts;

                //-- Set return value to account ID
                retVal = m_objCurrentAccount.Id;
                m_intAcctIdx = 0;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "GetFirstAccount");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets next managed mailbox account from managed mailbox list
        //
        public string GetNextAccount()
        {
            string retVal = "";
            ClearError();

            if (!IsAuthenticated())
            {
                lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                return "!!ERROR!!";
            }

            try
            {
                // The index moves only when an account exists past it. With three accounts and the
                // index at 2, 2 + 1 >= 3 gives "END" and the index stays at 2, so repeated calls
                // keep answering "END".
                if (m_intAcctIdx + 1 >= m_listAccts.Count)
                {
                    retVal = "END";
                }
                else
                {
                    // The pre-increment moves the index before the read, so the current account
                    // and m_intAcctIdx change together.
                    m_objCurrentAccount = m_listAccts[++m_intAcctIdx];
                    retVal = m_objCurrentAccount.Id;
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "GetNextAccount");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Opens an account in the managed mailbox list given the user account ID
        //
        public bool OpenAccount(string acctId)
        {
            bool retVal = false;
            ClearError();

            // Makes the account with this ID current, loading the account list as GetFirstAccount
            // does when it is not loaded yet. An ID not in the list answers false with an error.
            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // Loading through GetFirstAccount also makes the first account current; the loop
                // below replaces it when an Id matches. If the load fails, the error that
                // GetFirstAccount set stays in lastError and false is returned.
                if (m_listAccts == null && GetFirstAccount() == "!!ERROR!!")
                {
                    return retVal;
                }

                // This is a linear search by Id. If Ids repeat, the first match wins, and an Id
                // that matches nothing leaves the current account as it was before the search.
                for (int i = 0; i < m_listAccts.Count; i++)
                {
                    if (m_listAccts[i].Id == acctId)
                    {
                        m_objCurrentAccount = m_listAccts[i];
                        m_intAcctIdx = i;
                        return true;
                    }
                }

                lastError.SetError("Invalid account ID specified.", -16003, "OpenAccount");
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "OpenAccount");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets first record folder of a specified type from a managed mailbox account
        //
        public string GetFirstFolder(string folderType)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetFirstFolder");

                    return "!!ERROR!!";
                }

                ResetStateFlags();

                // folderType is compared in lower case, so "Mail" and "MAIL" both pick the mail
                // branch. Each valid branch runs ResetLists first, which sets m_intFolderIdx to 0.
                // Index 0 and m_intFolderIdx therefore name the same first folder.
                switch (folderType.ToLower())
                {
                    case "mail":
                        ResetLists();

                        // Each branch returns the first folder's Id and keeps that folder as the
                        // current folder. The contact branch returns the group's ResourceName
                        // instead, because People API groups are identified by resource names.
                        m_foldersMail = mailHandler.GetFolderList();

                        retVal = m_foldersMail[0].Id;

                        m_objCurrentFolder = m_foldersMail[m_intFolderIdx];

                        m_strFolderType = "mail";
                        
                        break;

                    case "calendar":
                        ResetLists();

                        m_foldersCalendar = calHandler.GetFolderList();

                        retVal = m_foldersCalendar[0].Id;

                        m_objCurrentFolder = m_foldersCalendar[m_intFolderIdx];
                        m_strFolderType = "calendar";

                        break;

                    case "contact":
                        ResetLists();

                        m_foldersContact = cntctHandler.GetFolderList();

                        retVal = m_foldersContact[0].ResourceName;

                        m_objCurrentFolder = m_foldersContact[m_intFolderIdx];

                        m_strFolderType = "contact";

                        break;

                    case "task":
                        ResetLists();

                        m_foldersTask = taskHandler.GetFolderList();

                        retVal = m_foldersTask[0].Id;

                        m_objCurrentFolder = m_foldersTask[m_intFolderIdx];
                        // The task handler is also told which list is open. GetNextFolder does the
                        // same at each step, so the handler's open list follows the walk.
                        taskHandler.OpenFolder(retVal);

                        m_strFolderType = "task";

                        break;

                    case "drive":
                        ResetLists();

                        m_foldersDrive = driveHandler.GetFolderList();

                        // A Drive with no folder ends the walk at once, as an empty record walk.
                        if (m_foldersDrive.Count == 0)
                        {
                            m_objCurrentFolder = null;
                            m_strFolderType = "drive";
                            retVal = "END";
                            break;
                        }

                        retVal = m_foldersDrive[0].Id;

                        m_objCurrentFolder = m_foldersDrive[m_intFolderIdx];

                        m_strFolderType = "drive";

                        break;

                    // An unknown type leaves the lists, the current folder and the folder type
                    // unchanged; only the state flags were cleared above.
                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, "GetFirstFolder");
                        retVal = "!!ERROR!!";
                        break;
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "GetFirstFolder");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets next record folder of the same type as the previously retrieved type
        //
        public string GetNextFolder()
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetNextFolder");

                    return "!!ERROR!!";
                }

                ResetStateFlags();

                // This walks the list that GetFirstFolder filled for the stored type. The filter
                // flags are cleared at each step, so a filter has to be set again for every folder
                // it should apply to.
                switch (m_strFolderType.ToLower())
                {
                    case "mail":
                        // Only the mail branch sets an error message when its list is missing. The
                        // other types return "!!ERROR!!" with lastError still cleared from the
                        // start of the call.
                        if (m_foldersMail == null)
                        {
                            lastError.SetError("No folders acquired or GetFirstFolder not called.", -16007, "GetNextFolder");
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            // With four labels and the index at 3, 3 + 1 >= 4 answers "END"
                            // without moving. With the index at 1, it moves to 2 and returns that
                            // label's Id.
                            if (m_intFolderIdx + 1 >= m_foldersMail.Count)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intFolderIdx++;
                                m_objCurrentFolder = m_foldersMail[m_intFolderIdx];
                                retVal = ((Label)m_objCurrentFolder).Id;
                            }
                        }
                        break;

                    case "calendar":
                        if (m_foldersCalendar == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intFolderIdx + 1 >= m_foldersCalendar.Count)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intFolderIdx++;
                                m_objCurrentFolder = m_foldersCalendar[m_intFolderIdx];
                                retVal = ((CalendarListEntry)m_objCurrentFolder).Id;
                            }
                        }
                        break;

                    case "contact":
                        if (m_foldersContact == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intFolderIdx + 1 >= m_foldersContact.Count)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intFolderIdx++;
                                m_objCurrentFolder = m_foldersContact[m_intFolderIdx];
                                retVal = ((ContactGroup)m_objCurrentFolder).ResourceName;
                            }
                        }
                        break;

                    case "task":
                        if (m_foldersTask == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intFolderIdx + 1 >= m_foldersTask.Count)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intFolderIdx++;
                                m_objCurrentFolder = m_foldersTask[m_intFolderIdx];
                                retVal = ((TaskList)m_objCurrentFolder).Id;
                                // This keeps the task handler's open list in step with the walk,
                                // as GetFirstFolder does for the first list.
                                taskHandler.OpenFolder(retVal);
                            }
                        }
                        break;

                    case "drive":
                        if (m_foldersDrive == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intFolderIdx + 1 >= m_foldersDrive.Count)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intFolderIdx++;
                                m_objCurrentFolder = m_foldersDrive[m_intFolderIdx];
                                retVal = ((Google.Apis.Drive.v3.Data.File)m_objCurrentFolder).Id;
                            }
                        }
                        break;

                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "GetNextFolder");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Open a record folder of a certain type and identifier
        //
        public bool OpenFolder(string folderID, string type)
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "OpenFolder");

                    return retVal;
                }

                // Only the type is validated here. folderID goes to the handler unchecked, and the
                // handler's null answer is what marks an unknown ID.
                if ((type == null) || (type == ""))
                {
                    lastError.SetError("Folder type cannot be empty or blank.", -16004, "OpenFolder");
                    return false;
                }

                // Filters are dropped even when the open then fails.
                ResetStateFlags();

                Object obj = null;
                bool bSuccess = false;

                // A type outside the five names matches no case and leaves bSuccess false. It then
                // takes the same error path as an unknown ID.
                switch (type.ToLower())
                {
                    case "calendar":
                        obj = calHandler.OpenFolder(folderID);

                        // The handler returns null for an unknown ID, and only then is the folder
                        // type left unchanged.
                        if (obj != null)
                        {
                            m_strFolderType = "calendar";
                            // OpenFolder holds a Calendar object, not a list entry; later casts
                            // go by the object's own type.
                            bSuccess = true;
                        }
                        break;

                    case "mail":
                        obj = mailHandler.OpenFolder(folderID);

                        if (obj != null)
                        {
                            m_strFolderType = "mail";
                            bSuccess = true;
                        }
                        break;

                    case "contact":
                        obj = cntctHandler.OpenFolder(folderID);

                        if (obj != null)
                        {
                            m_strFolderType = "contact";
                            bSuccess = true;
                        }
                        break;

                    case "task":
                        obj = taskHandler.OpenFolder(folderID);

                        if (obj != null)
                        {
                            m_strFolderType = "task";
                            bSuccess = true;
                        }
                        break;

                    case "drive":
                        obj = driveHandler.OpenFolder(folderID);

                        if (obj != null)
                        {
                            m_strFolderType = "drive";
                            bSuccess = true;
                        }
                        break;
                }

                // A failed open leaves the previous folder object and folder type in place, so
                // later calls keep working on that folder.
                if (!bSuccess)
                {
                    lastError.SetError("Invalid folder ID or type specified.", -16003, "OpenFolder");
                    return retVal;
                }

                // The folder lists and m_intFolderIdx are not touched here, so OpenFolder does not
                // start a GetNextFolder walk.
                m_objCurrentFolder = obj;
                
                retVal = true;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "OpenFolder");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets the number of records in the currently opened folder
        //
        public int GetRecordCount()
        {
            // -1 marks every failure, including an unknown folder type. A count of 0 means the
            // folder is empty or the filter kept nothing.
            int retVal = -1;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetRecordCount");

                    return -1;
                }

                //-- Special case - to call this without a folder being open, call GetAllRecords first
                if (m_objCurrentFolder == null)
                {
                    // The type strings are compared exactly here, not lower-cased; this works
                    // because GetAllRecords stores them in lower case. Drive has no branch,
                    // because GetAllRecords does not fetch Drive records.
                    if ((m_strFolderType == "mail") && (m_recordsMail != null))
                    {
                        retVal = m_recordsMail.Count;
                    }
                    else if ((m_strFolderType == "calendar") && (m_recordsCalendar != null))
                    {
                        retVal = m_recordsCalendar.Count;
                    }
                    else if ((m_strFolderType == "contact") && (m_recordsContact != null))
                    {
                        retVal = m_recordsContact.Count;
                    }
                    else if ((m_strFolderType == "task") && (m_recordsTask != null))
                    {
                        retVal = m_recordsTask.Count;
                    }
                    else
                    {
                        lastError.SetError("No folder currently opened.", -16007, "GetRecordCount");
                        retVal = -1;
                    }

                    return retVal;
                }

                //-- No special case, folder is open, but we have filter restrictions to apply
                string strFilter = "";

                // Handlers receive either "lastmod|" followed by the cutoff or "filterstring|"
                // followed by the filter string, with last-modified taking precedence. With no
                // filter the text is empty.
                if (m_bFilterByLastMod)
                {
                    strFilter = "lastmod" + "|" + m_strFilterLastMod;
                }
                else if (m_bFilterByString)
                {
                    strFilter = "filterstring" + "|" + m_strFilterString;
                }

                IList<Event> events;

                switch (m_strFolderType.ToLower())
                {
                    case "mail":
                        // Mail and task counts come from the handler's GetCount with the filter
                        // text. A negative answer copies that handler's error.
                        retVal = mailHandler.GetCount((Label)m_objCurrentFolder, strFilter);

                        if (retVal < 0)
                        {
                            lastError.SetError(mailHandler.lastError);
                        }
                        break;

                    case "calendar":
                        // The object's own type tells which is held as the folder.
                        // GetFirstFolder and GetNextFolder store CalendarListEntry, while
                        // OpenFolder stores a Calendar. A cast to the wrong type throws.
                        if (m_objCurrentFolder is CalendarListEntry)
                        {
                            events = calHandler.GetRecordList(((CalendarListEntry)m_objCurrentFolder).Id, strFilter);
                        }
                        else
                        {
                            events = calHandler.GetRecordList(((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder).Id, strFilter);
                        }
                        // Calendar counts fetch the events the handler returns and count them
                        // here. The local timeMin, timeMax and updatedMin tests therefore apply on
                        // top of whatever filtering the handler did.
                        retVal = ApplyCalendarFilterCount(events);
                        break;

                    case "contact":
                        // Contacts are fetched without the filter text and filtered only locally
                        // by ApplyContactFilterCount. A null list counts as 0.
                        var contacts = cntctHandler.GetRecordList((ContactGroup)m_objCurrentFolder);

                        retVal = (contacts == null) ? 0 : ApplyContactFilterCount(contacts);
                        break;

                    case "task":
                        retVal = taskHandler.GetCount((TaskList)m_objCurrentFolder, strFilter);

                        if (retVal < 0)
                        {
                            lastError.SetError(taskHandler.lastError);
                        }
                        break;

                    case "drive":
                        // Drive counts ignore both filters, because GetCount receives only the
                        // folder.
                        retVal = driveHandler.GetCount((Google.Apis.Drive.v3.Data.File)m_objCurrentFolder);

                        if (retVal < 0)
                        {
                            lastError.SetError(driveHandler.lastError);
                        }
                        break;

                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "GetRecordCount");
                retVal = -1;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets one of the folder properties for the currently opened folder
        //
        public string GetFolderProperty(string propName)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return "!!ERROR!!";
                }

                // With no folder open, "!!ERROR!!" is returned while lastError stays cleared from
                // the start of the call.
                if (m_objCurrentFolder == null)
                {
                    retVal = "!!ERROR!!";
                    return retVal;
                }

                // propName goes to the handler unchanged; each handler decides which property
                // names it answers.
                switch (m_strFolderType.ToLower())
                {
                    case "mail":
                        retVal = mailHandler.GetFolderProperty((Label)m_objCurrentFolder, propName);
                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(mailHandler.lastError);
                            retVal = "!!ERROR!!";
                        }
                        break;

                    case "calendar":
                        if (m_objCurrentFolder is CalendarListEntry)
                        {
                            retVal = calHandler.GetFolderProperty((CalendarListEntry)m_objCurrentFolder, propName);
                        }
                        else
                        {
                            retVal = calHandler.GetFolderProperty((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder, propName);
                        }
                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(calHandler.lastError);
                            retVal = "!!ERROR!!";
                        }
                        break;

                    case "contact":
                        retVal = cntctHandler.GetFolderProperty((ContactGroup)m_objCurrentFolder, propName);
                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(cntctHandler.lastError);
                            retVal = "!!ERROR!!";
                        }
                        break;

                    case "task":
                        retVal = taskHandler.GetFolderProperty((TaskList)m_objCurrentFolder, propName);
                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(taskHandler.lastError);
                            retVal = "!!ERROR!!";
                        }
                        break;

                    case "drive":
                        retVal = driveHandler.GetFolderProperty((Google.Apis.Drive.v3.Data.File)m_objCurrentFolder, propName);
                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(driveHandler.lastError);
                            retVal = "!!ERROR!!";
                        }
                        break;

                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "GetFolderProperty");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Removes deleted records from the currently opened folder
        //
        public bool ClearDeletedRecords()
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // This uses only the folder type, not an open folder object, so it also runs after
                // GetAllRecords has left the folder null. Each handler's ClearDeletedRecords
                // decides what it clears.
                switch (m_strFolderType.ToLower())
                {
                    case "mail":
                        retVal = mailHandler.ClearDeletedRecords();

                        if (!retVal)
                        {
                            lastError.SetError(mailHandler.lastError);
                        }
                        break;

                    case "calendar":
                        retVal = calHandler.ClearDeletedRecords();

                        if (!retVal)
                        {
                            lastError.SetError(calHandler.lastError);
                        }
                        break;

                    case "contact":
                        retVal = cntctHandler.ClearDeletedRecords();

                        if (!retVal)
                        {
                            lastError.SetError(cntctHandler.lastError);
                        }
                        break;

                    case "task":
                        retVal = taskHandler.ClearDeletedRecords();

                        if (!retVal)
                        {
                            lastError.SetError(taskHandler.lastError);
                        }
                        break;

                    case "drive":
                        retVal = driveHandler.ClearDeletedRecords();

                        if (!retVal)
                        {
                            lastError.SetError(driveHandler.lastError);
                        }
                        break;

                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "ClearDeletedRecords");
                retVal = false;
            }

            return retVal;
        }

        //!< Creates a new folder of the current type
        //
        public bool NewFolder(string folderName)
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // An open folder is required. Its object is handed to the handler along with the
                // new name. Without an open folder, false is returned with no error set.
                if (m_objCurrentFolder == null)
                {
                    retVal = false;
                    return retVal;
                }

                // The filter flags are cleared before the call, as in the other folder-changing
                // calls. This happens even when creation then fails.
                ResetStateFlags();

                switch (m_strFolderType.ToLower())
                {
                    case "mail":
                        // On success the handler's new folder becomes current, but the folder
                        // lists and m_intFolderIdx stay as they were.
                        retVal = mailHandler.NewFolder((Label)m_objCurrentFolder, folderName);

                        if (!retVal)
                        {
                            lastError.SetError(mailHandler.lastError);
                        }
                        else
                        {
                            // After creation, the handler's new folder becomes the current folder.
                            m_objCurrentFolder = mailHandler.GetCurrentFolder();
                        }
                        break;

                    case "calendar":
                        // The object's own type tells a list entry from an opened Calendar.
                        if (m_objCurrentFolder is CalendarListEntry)
                        {
                            retVal = calHandler.NewFolder((CalendarListEntry)m_objCurrentFolder, folderName);
                        }
                        else
                        {
                            retVal = calHandler.NewFolder((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder, folderName);
                        }

                        if (!retVal)
                        {
                            lastError.SetError(calHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentFolder = calHandler.GetCurrentFolder();
                        }
                        break;

                    case "contact":
                        retVal = cntctHandler.NewFolder((ContactGroup)m_objCurrentFolder, folderName);

                        if (!retVal)
                        {
                            lastError.SetError(cntctHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentFolder = cntctHandler.GetCurrentFolder();
                        }
                        break;

                    case "task":
                        retVal = taskHandler.NewFolder((TaskList)m_objCurrentFolder, folderName);

                        if (!retVal)
                        {
                            lastError.SetError(taskHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentFolder = taskHandler.GetCurrentFolder();
                        }
                        break;

                    case "drive":
                        retVal = driveHandler.NewFolder((Google.Apis.Drive.v3.Data.File)m_objCurrentFolder, folderName);

                        if (!retVal)
                        {
                            lastError.SetError(driveHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentFolder = driveHandler.GetCurrentFolder();
                        }
                        break;

                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "NewFolder");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets all records of a specific type across all service providers
        //
        public string GetAllRecords(string type)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetAllRecords");

                    return "!!ERROR!!";
                }

                // Unlike the folder calls, GetAllRecords does not clear the filter flags, so a
                // filter set beforehand applies here. The filter text uses the same two forms as
                // GetRecordCount.
                string filter = "";

                if (m_bFilterByLastMod)
                {
                    filter = "lastmod" + "|" + m_strFilterLastMod;
                }
                else if (m_bFilterByString)
                {
                    filter = "filterstring" + "|" + m_strFilterString;
                }

                // The type is matched in lower case. Each valid branch leaves m_objCurrentFolder
                // null, which makes GetRecordCount count the fetched list and makes GetFirstRecord
                // and NewRecord refuse until a folder is opened again.
                switch (type.ToLower())
                {
                    case "mail":
                        // The mail handler receives no label. The first message is reopened in
                        // full by Id, as GetFirstRecord does.
                        m_recordsMail = mailHandler.GetRecordList(null, filter);

                        if ((m_recordsMail == null) || (m_recordsMail.Count == 0))
                        {
                            m_objCurrentRecord = null;
                            m_objCurrentFolder = null;
                            m_strRecordType = "mail";
                            m_strFolderType = "mail";
                            m_intRecordIdx = 0;
                            
                            retVal = "END";
                        }
                        else
                        {
                            m_objCurrentRecord = mailHandler.OpenRecord(m_recordsMail[0].Id);
                            m_objCurrentFolder = null;
                            m_intRecordIdx = 0;
                            m_strRecordType = "mail";
                            m_strFolderType = "mail";

                            retVal = ((Message)m_objCurrentRecord).Id;
                        }
                        break;

                    case "calendar":
                        // Events from every calendar in the list are joined into one list in
                        // calendar-list order. For example, calendars holding 2 and 3 matching
                        // events give a list of 5, which GetNextRecord walks from index 0.
                        IList<CalendarListEntry> foldersCalendar = calHandler.GetFolderList();

                        if (m_recordsCalendar == null)
                        {
                            m_recordsCalendar = new List<Event>();
                        }
                        // The list is cleared and refilled in place rather than replaced, so it
                        // never carries events from an earlier call.
                        m_recordsCalendar.Clear();

                        for (int i = 0; i < foldersCalendar.Count; i++)
                        {
                            CalendarListEntry folder = foldersCalendar.ElementAt(i);
                            IList<Event> tempList = calHandler.GetRecordList(folder.Id, filter);

                            for (int j = 0; j < tempList.Count; j++)
                            {
                                m_recordsCalendar.Add(tempList[j]);
                            }
                        }

                        // The local pass runs once over the joined list, and only when some filter
                        // text exists, matching GetFirstRecord.
                        if (filter != "")
                        {
                            m_recordsCalendar = ApplyCalendarFilter(m_recordsCalendar);
                        }

                        if (m_recordsCalendar.Count == 0)
                        {
                            m_objCurrentRecord = null;
                            m_objCurrentFolder = null;
                            m_strRecordType = "calendar";
                            m_strFolderType = "calendar";
                            m_intRecordIdx = 0;
                            retVal = "END";
                            break;
                        }
                        m_objCurrentRecord = m_recordsCalendar[0];
                        m_objCurrentFolder = null;
                        m_intRecordIdx = 0;
                        m_strRecordType = "calendar";
                        m_strFolderType = "calendar";

                        retVal = ((Event)m_objCurrentRecord).Id;
                        break;

                    case "contact":
                        // The contact handler's GetAllRecords takes no filter, so contact filters
                        // apply only here through ApplyContactFilter.
                        m_recordsContact = cntctHandler.GetAllRecords();

                        if ((m_recordsContact != null) && (filter != ""))
                        {
                            m_recordsContact = ApplyContactFilter(m_recordsContact);
                        }
                        if ((m_recordsContact == null) || (m_recordsContact.Count == 0))
                        {
                            m_objCurrentRecord = null;
                            m_objCurrentFolder = null;
                            m_strRecordType = "contact";
                            m_strFolderType = "contact";
                            m_intRecordIdx = 0;

                            retVal = "END";
                        }
                        else
                        {
                            m_objCurrentRecord = m_recordsContact[0];
                            m_objCurrentFolder = null;
                            m_intRecordIdx = 0;
                            m_strRecordType = "contact";
                            m_strFolderType = "contact";

                            retVal = ((Person)m_objCurrentRecord).ResourceName;
                        }
                        break;

                    case "task":
                        // The task walk covers only the "@default" list. The handler is pointed at
                        // that list before the list call, which passes no TaskList object.
                        taskHandler.OpenFolder("@default");
                        // The handler answers null for an empty list, which counts 0.
                        m_recordsTask = taskHandler.GetRecordList(null, filter) ?? new List<Task>();

                        if (m_recordsTask.Count == 0)
                        {
                            m_objCurrentRecord = null;
                            m_objCurrentFolder = null;
                            m_strRecordType = "task";
                            m_strFolderType = "task";
                            m_intRecordIdx = 0;

                            retVal = "END";
                        }
                        else
                        {
                            m_objCurrentRecord = m_recordsTask[0];
                            m_objCurrentFolder = null;
                            m_intRecordIdx = 0;
                            m_strRecordType = "task";
                            m_strFolderType = "task";

                            retVal = ((Task)m_objCurrentRecord).Id;
                        }
                        break;

                    // Drive and any other type end here without changing any stored list, folder
                    // or type string.
                    default:
                        lastError.SetError("Invalid record type specified.", -16011, type);
                        retVal = "!!ERROR!!";
                        break;
                }

                // A valid call ends any pending new record, including a call that found nothing
                // and answered "END".
                if (retVal != "!!ERROR!!")
                {
                    m_bNewRecord = false;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "GetAllREcords");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Opens the first record in the currently opened folder
        //
        public string GetFirstRecord()
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetFirstRecord");

                    return "!!ERROR!!";
                }

                // After GetAllRecords the folder is null, so this refuses; that walk continues
                // with GetNextRecord instead.
                if (m_objCurrentFolder == null)
                {
                    lastError.SetError("No folder currently opened.", -16007, "GetFirstRecord");
                    return "!!ERROR!!";
                }

                //-- Create filter based on state flags
                string strFilter = "";

                if (m_bFilterByLastMod)
                {
                    strFilter = "lastmod" + "|" + m_strFilterLastMod;
                }
                else if (m_bFilterByString)
                {
                    strFilter = "filterstring" + "|" + m_strFilterString;
                }

                //-- Get first record list, and the item from that list, which the class remembers as current from now on
                switch (m_strFolderType.ToLower())
                {
                    case "mail":
                        m_recordsMail = mailHandler.GetRecordList((Label)m_objCurrentFolder, strFilter);

                        if ((m_recordsMail == null) || (m_recordsMail.Count == 0))
                        {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            retVal = "END";
                        }
                        else
                        {
                            // The list entry supplies only the Id. The current record is the
                            // message the mail handler opens for that Id.
                            m_objCurrentRecord = mailHandler.OpenRecord(m_recordsMail[0].Id);
                            m_intRecordIdx = 0;
                            m_strRecordType = m_strFolderType.ToLower();

                            retVal = ((Message)m_objCurrentRecord).Id;
                        }
                        break;

                    case "calendar":
                        // The Id comes from whichever calendar type is held, a list entry or an
                        // opened Calendar, as in GetRecordCount.
                        if (m_objCurrentFolder is CalendarListEntry)
                        {
                            m_recordsCalendar = calHandler.GetRecordList(((CalendarListEntry)m_objCurrentFolder).Id, strFilter);
                        }
                        else
                        {
                            m_recordsCalendar = calHandler.GetRecordList(((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder).Id, strFilter);
                        }

                        if ((m_recordsCalendar == null) || (m_recordsCalendar.Count == 0))
                        {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            retVal = "END";
                        }
                        else
                        {
                            // The local filter is applied only when a filter string exists and the
                            // folder returned records. A filter that keeps none gives "END".
                            if (strFilter != "")
                            {
                                m_recordsCalendar = ApplyCalendarFilter(m_recordsCalendar);
                            }
                            if (m_recordsCalendar.Count == 0)
                            {
                                m_objCurrentRecord = null;
                                m_intRecordIdx = 0;
                                retVal = "END";
                                break;
                            }
                            m_objCurrentRecord = m_recordsCalendar[0];
                            m_intRecordIdx = 0;
                            m_strRecordType = m_strFolderType.ToLower();

                            retVal = ((Event)m_objCurrentRecord).Id;
                        }
                        break;

                    case "contact":
                        // The contact handler receives the group without the filter text. Contacts
                        // are filtered only locally, when some filter text exists.
                        m_recordsContact = cntctHandler.GetRecordList((ContactGroup)m_objCurrentFolder);

                        if ((m_recordsContact != null) && (strFilter != ""))
                        {
                            m_recordsContact = ApplyContactFilter(m_recordsContact);
                        }
                        if ((m_recordsContact == null) || (m_recordsContact.Count == 0))
                        {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            retVal = "END";
                        }
                        else
                        {
                            m_objCurrentRecord = m_recordsContact[0];
                            m_intRecordIdx = 0;
                            m_strRecordType = m_strFolderType.ToLower();

                            retVal = ((Person)m_objCurrentRecord).ResourceName;
                        }
                        break;

                    case "task":
                        // The task handler receives the TaskList and the filter text, and there is
                        // no local filtering of tasks here.
                        m_recordsTask = taskHandler.GetRecordList((TaskList)m_objCurrentFolder, strFilter);

                        if ((m_recordsTask == null) || (m_recordsTask.Count == 0))
                        {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            retVal = "END";
                        }
                        else
                        {
                            m_objCurrentRecord = m_recordsTask[0];
                            m_intRecordIdx = 0;
                            m_strRecordType = m_strFolderType.ToLower();

                            retVal = ((Task)m_objCurrentRecord).Id;
                        }
                        break;

                    case "drive":
                        // Drive records ignore both filters, because the handler receives only the
                        // folder.
                        m_recordsDrive = driveHandler.GetRecordList((Google.Apis.Drive.v3.Data.File)m_objCurrentFolder);

                        if ((m_recordsDrive == null) || (m_recordsDrive.Count == 0))
                        {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            retVal = "END";
                        }
                        else
                        {
                            m_objCurrentRecord = m_recordsDrive[0];
                            m_intRecordIdx = 0;
                            m_strRecordType = m_strFolderType.ToLower();

                            retVal = ((Google.Apis.Drive.v3.Data.File)m_objCurrentRecord).Id;
                        }
                        break;

                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        retVal = "!!ERROR!!";
                        break;
                }

                if (retVal != "!!ERROR!!")
                {
                    m_bNewRecord = false;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "GetFirstRecord");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Applies the contact filters to the passed contactList and returns the resulting filtered list
        //
        public IList<Person> ApplyContactFilter(IList<Person> contactList)
        {
            // A contact is kept when any one filter entry matches, because the inner loop stops at
            // the first match. For example, with "givenname=an" and "familyname=lee", a person
            // whose given name contains "AN" in any case is kept at the first entry, and one whose
            // family name contains "Lee" is kept at the second.
            IList<Person> filtered = new List<Person>();

            // Contacts carry no last-modified test, so with that flag the list comes back
            // unfiltered. The same happens when no string filter is set or the filter string is
            // empty.
            if (m_bFilterByLastMod)
            {
                return contactList;
            }
            else
            {
                if (m_bFilterByString)
                {
                    if (m_strFilterString != "")
                    {
                        // Entries are split at '\n', and each entry at '='. The name must equal
                        // one of the five lower-case keys exactly; an entry with any other name
                        // matches nothing.
                        string[] filters = m_strFilterString.Split('\n');

                        foreach (Person p in contactList)
                        {
                            bool include = false;

                            foreach (string s in filters)
                            {
                                string[] splitPair = s.Split('=');

                                switch (splitPair[0])
                                {
                                    case "givenname":
                                        if (p.Names != null)
                                        {
                                            // Any one of the person's names is enough. A missing
                                            // GivenName counts as empty text, which only an empty
                                            // filter value matches, because every string contains
                                            // "".
                                            include = (p.Names.FirstOrDefault(x => (x.GivenName ?? "").ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;

                                    case "familyname":
                                        if (p.Names != null)
                                        {
                                            include = (p.Names.FirstOrDefault(x => (x.FamilyName ?? "").ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;

                                    case "displayname":
                                        if (p.Names != null)
                                        {
                                            include = (p.Names.FirstOrDefault(x => x.DisplayName.ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;

                                    case "organizationname":
                                        if (p.Organizations != null)
                                        {
                                            include = (p.Organizations.FirstOrDefault(x => (x.Name ?? "").ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;

                                    case "userdefined":
                                        if (p.UserDefined != null)
                                        {
                                            include = (p.UserDefined.FirstOrDefault(x => x.Value.ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;
                                }
                                if (include)
                                {
                                    break;
                                }
                            }
                            if (include)
                            {
                                filtered.Add(p);
                            }
                        }
                    }
                    else
                    {
                        return contactList;
                    }
                }
                else
                {
                    return contactList;
                }
            }

            return filtered;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Applies the contact filters to the passed contactList and counts the resulting filtered list
        //
        public int ApplyContactFilterCount(IList<Person> contactList)
        {
            // This applies the same tests as ApplyContactFilter but counts the kept contacts
            // instead of collecting them. The two must change together for GetRecordCount to match
            // the length of the contact walk.
            int count = 0;

            if (m_bFilterByLastMod)
            {
                return contactList.Count;
            }
            else // Filters by string
            {
                if (m_bFilterByString)
                {
                    if (m_strFilterString != "")
                    {
                        string[] filters = m_strFilterString.Split('\n');

                        foreach (Person p in contactList)
                        {
                            bool include = false;

                            foreach (string s in filters)
                            {
                                string[] splitPair = s.Split('=');

                                switch (splitPair[0])
                                {
                                    case "givenname":
                                        if (p.Names != null)
                                        {
                                            include = (p.Names.FirstOrDefault(x => (x.GivenName ?? "").ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;

                                    case "familyname":
                                        if (p.Names != null)
                                        {
                                            include = (p.Names.FirstOrDefault(x => (x.FamilyName ?? "").ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;

                                    case "displayname":
                                        if (p.Names != null)
                                        {
                                            include = (p.Names.FirstOrDefault(x => x.DisplayName.ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;

                                    case "organizationname":
                                        if (p.Organizations != null)
                                        {
                                            include = (p.Organizations.FirstOrDefault(x => (x.Name ?? "").ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;
                                        
                                    case "userdefined":
                                        if (p.UserDefined != null)
                                        {
                                            include = (p.UserDefined.FirstOrDefault(x => x.Value.ToLower().Contains(splitPair[1].ToLower())) != null);
                                        }
                                        break;
                                }
                                if (include)
                                {
                                    break;
                                }
                            }
                            if (include)
                            {
                                count++;
                            }
                        }
                    }
                    else
                    {
                        return contactList.Count;
                    }
                }
                else
                {
                    return contactList.Count;
                }
            }

            return count;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Applies the calendar filters to the passed eventList and returns the resulting filtered list
        //
        public IList<Event> ApplyCalendarFilter(IList<Event> eventList)
        {
            // There are two modes. With the last-modified flag, events updated at or after the
            // cutoff are kept. Otherwise every entry must hold: with "timeMin=A" and "timeMax=B",
            // an event is kept only when it starts after A and ends before B, and one starting
            // exactly at A is dropped.
            IList<Event> filtered = new List<Event>();

            if (m_bFilterByLastMod)
            {
                if (m_strFilterLastMod != "")
                {
                    // The cutoff is parsed back from m_strFilterLastMod. Events with no Updated
                    // value are dropped. This comparison is inclusive, while the updatedMin entry
                    // below uses a strict comparison.
                    DateTime dtLowUpdated = Convert.ToDateTime(m_strFilterLastMod);

                    foreach (Event e in eventList)
                    {
                        if (e.Updated != null)
                        {
                            if (e.Updated >= dtLowUpdated)
                            {
                                filtered.Add(e);
                            }
                        }
                    }
                }
            }
            else // Filtering using the filter string
            {
                if (m_bFilterByString)
                {
                    if (m_strFilterString != "")
                    {
                        // Names are matched case-sensitively against the casing that
                        // ToCalFilterString writes, and values are parsed with Convert.ToDateTime
                        // in the current culture.
                        string[] filters = m_strFilterString.Split('\n');

                        foreach (Event e in eventList)
                        {
                            bool include = true;

                            foreach (string s in filters)
                            {
                                string[] splitPair = s.Split('=');

                                switch (splitPair[0])
                                {
                                    case "timeMin":
                                        // Timed events compare Start.DateTime. All-day events fall
                                        // back to the Start.Date text parsed as a date. An event
                                        // with neither value fails this entry.
                                        if (e.Start.DateTime != null)
                                        {
                                            include = (e.Start.DateTime > Convert.ToDateTime(splitPair[1]));
                                        }
                                        else
                                        {
                                            include = (e.Start.Date != null) && (Convert.ToDateTime(e.Start.Date) > Convert.ToDateTime(splitPair[1]));
                                        }
                                        break;

                                    // timeMax keeps events whose end is strictly before the value.
                                    case "timeMax":
                                        if (e.End.DateTime != null)
                                        {
                                            include = (e.End.DateTime < Convert.ToDateTime(splitPair[1]));
                                        }
                                        else
                                        {
                                            include = (e.End.Date != null) && (Convert.ToDateTime(e.End.Date) < Convert.ToDateTime(splitPair[1]));
                                        }
                                        break;

                                    case "updatedMin":
                                        // An event with no Updated value fails this entry, because
                                        // the fallback branch tests Updated again and yields
                                        // false.
                                        if (e.Updated != null)
                                        {
                                            include = (e.Updated > Convert.ToDateTime(splitPair[1]));
                                        }
                                        else
                                        {
                                            include = (e.Updated != null) && (Convert.ToDateTime(e.Updated) > Convert.ToDateTime(splitPair[1]));
                                        }
                                        break;

                                    // These names, and any name without a case, leave include
                                    // unchanged, so they pass every event in this local pass.
                                    case "q":
                                    case "querystring":
                                    case "showdeleted":
                                        break;
                                }
                                // Every part must hold: the first that fails drops the event.
                                if (!include)
                                {
                                    break;
                                }
                            }
                            if (include)
                            {
                                filtered.Add(e);
                            }
                        }
                    }
                    else
                    {
                        return eventList;
                    }
                }
                else
                {
                    return eventList;
                }
            }

            return filtered;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Applies the calendar filters to the passed eventList and counts the resulting filtered list
        //
        public int ApplyCalendarFilterCount(IList<Event> eventList)
        {
            // This applies the same rules as ApplyCalendarFilter but counts instead of collecting.
            // GetRecordCount relies on it, so the two must change together.
            int count = 0;

            if (m_bFilterByLastMod)
            {
                if (m_strFilterLastMod != "")
                {
                    // The cutoff is inclusive and events without Updated are skipped, as in
                    // ApplyCalendarFilter.
                    DateTime dtLowUpdated = Convert.ToDateTime(m_strFilterLastMod);

                    foreach (Event e in eventList)
                    {
                        if (e.Updated != null)
                        {
                            if (e.Updated >= dtLowUpdated)
                            {
                                count++;
                            }
                        }
                    }
                }
            }
            else // Filtering using the filter string
            {
                if (m_bFilterByString)
                {
                    if (m_strFilterString != "")
                    {
                        string[] filters = m_strFilterString.Split('\n');

                        foreach (Event e in eventList)
                        {
                            bool include = true;

                            foreach (string s in filters)
                            {
                                string[] splitPair = s.Split('=');

                                switch (splitPair[0])
                                {
                                    case "timeMin":
                                        if (e.Start.DateTime != null)
                                        {
                                            include = (e.Start.DateTime > Convert.ToDateTime(splitPair[1]));
                                        }
                                        else
                                        {
                                            include = (e.Start.Date != null) && (Convert.ToDateTime(e.Start.Date) > Convert.ToDateTime(splitPair[1]));
                                        }
                                        break;

                                    case "timeMax":
                                        if (e.End.DateTime != null)
                                        {
                                            include = (e.End.DateTime < Convert.ToDateTime(splitPair[1]));
                                        }
                                        else
                                        {
                                            include = (e.End.Date != null) && (Convert.ToDateTime(e.End.Date) < Convert.ToDateTime(splitPair[1]));
                                        }
                                        break;

                                    case "updatedMin":
                                        if (e.Updated != null)
                                        {
                                            include = (e.Updated > Convert.ToDateTime(splitPair[1]));
                                        }
                                        else
                                        {
                                            include = (e.Updated != null) && (Convert.ToDateTime(e.Updated) > Convert.ToDateTime(splitPair[1]));
                                        }
                                        break;

                                    case "q":
                                    case "querystring":
                                    case "showdeleted":
                                        break;
                                }
                                // Every part must hold: the first that fails drops the event.
                                if (!include)
                                {
                                    break;
                                }
                            }
                            if (include)
                            {
                                count++;
                            }
                        }
                    }
                    else
                    {
                        return eventList.Count;
                    }
                }
                else
                {
                    return eventList.Count;
                }
            }

            return count;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets the record in the current list and identifies it as the current record
        //
        public string GetNextRecord()
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return "!!ERROR!!";
                }

                // The record type decides which list continues. After GetFirstRecord or
                // GetAllRecords this is the list just built, with or without an open folder. An
                // earlier OpenRecord or NewRecord of another type switches the walk to that type's
                // list.
                switch (m_strRecordType.ToLower())
                {
                    case "mail":
                        if (m_recordsMail == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            // With three records and the index at 2, 2 >= 3 - 1 answers "END". An
                            // empty list gives 0 >= -1, which also answers "END". The index never
                            // moves past the last entry.
                            if (m_intRecordIdx >= m_recordsMail.Count - 1)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intRecordIdx++;
                                // As in GetFirstRecord, the list supplies only the Id, and the
                                // mail handler's opened message becomes current.
                                m_objCurrentRecord = mailHandler.OpenRecord(m_recordsMail[m_intRecordIdx].Id);
                                retVal = ((Message)m_objCurrentRecord).Id;
                            }
                        }
                        break;

                    case "calendar":
                        if (m_recordsCalendar == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intRecordIdx >= m_recordsCalendar.Count - 1)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intRecordIdx++;
                                m_objCurrentRecord = m_recordsCalendar[m_intRecordIdx];
                                retVal = ((Event)m_objCurrentRecord).Id;
                            }
                        }
                        break;

                    case "contact":
                        if (m_recordsContact == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intRecordIdx >= m_recordsContact.Count - 1)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intRecordIdx++;
                                m_objCurrentRecord = m_recordsContact[m_intRecordIdx];
                                retVal = ((Person)m_objCurrentRecord).ResourceName;
                            }
                        }
                        break;

                    case "task":
                        if (m_recordsTask == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intRecordIdx >= m_recordsTask.Count - 1)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intRecordIdx++;
                                m_objCurrentRecord = m_recordsTask[m_intRecordIdx];
                                retVal = ((Task)m_objCurrentRecord).Id;
                            }
                        }
                        break;

                    case "drive":
                        if (m_recordsDrive == null)
                        {
                            retVal = "!!ERROR!!";
                        }
                        else
                        {
                            if (m_intRecordIdx >= m_recordsDrive.Count - 1)
                            {
                                retVal = "END";
                            }
                            else
                            {
                                m_intRecordIdx++;
                                m_objCurrentRecord = m_recordsDrive[m_intRecordIdx];
                                retVal = ((Google.Apis.Drive.v3.Data.File)m_objCurrentRecord).Id;
                            }
                        }
                        break;

                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "GetNextRecord");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Open a record of a certain type and identifier
        //
        public bool OpenRecord(string recordID, string recordType)
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                Object obj = null;
                bool bSuccess = false;

                // recordType is lower-cased, and "event" is accepted as another name for calendar.
                // A branch marks the record as existing rather than new only when its handler
                // found the record.
                switch (recordType.ToLower())
                {
                    case "calendar":
                    case "event":
                        // A folder from the list is a CalendarListEntry, which GMCal does not
                        // hold as its current folder, so its id is passed along.
                        obj = calHandler.OpenRecord(recordID, (m_objCurrentFolder as CalendarListEntry)?.Id);

                        if (obj != null)
                        {
                            m_strRecordType = "calendar";
                            m_bNewRecord = false;
                            bSuccess = true;
                        }
                        break;

                    case "mail":
                        obj = mailHandler.OpenRecord(recordID);

                        if (obj != null)
                        {
                            m_strRecordType = "mail";
                            m_bNewRecord = false;
                            bSuccess = true;
                        }
                        break;

                    case "contact":
                        obj = cntctHandler.OpenRecord(recordID);

                        if (obj != null)
                        {
                            m_strRecordType = "contact";
                            m_bNewRecord = false;
                            bSuccess = true;
                        }
                        break;

                    case "task":
                        obj = taskHandler.OpenRecord(recordID);

                        if (obj != null)
                        {
                            m_strRecordType = "task";
                            m_bNewRecord = false;
                            bSuccess = true;
                        }
                        break;

                    case "drive":
                        obj = driveHandler.OpenRecord(recordID);

                        if (obj != null)
                        {
                            m_strRecordType = "drive";
                            m_bNewRecord = false;
                            bSuccess = true;
                        }
                        break;
                }

                // On failure the current record and record type stay as they were. The error's
                // source tag names OpenFolder.
                if (!bSuccess)
                {
                    lastError.SetError("Invalid record ID or type specified.", -16003, "OpenFolder");
                    return retVal;
                }

                // The opened record becomes current without touching m_intRecordIdx, so a
                // following GetNextRecord moves on from the list position rather than from this
                // record.
                m_objCurrentRecord = obj;

                retVal = true;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "OpenRecord");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Create a new record in the currently opened folder
        // Note that the record has not been submitted to the server at this point -- it has been created in memory and must
        // be saved to the server to reside in the folder.
        //
        public bool NewRecord(string module)
        {
            // Starts true, so paths that do not set it report success.
            bool retVal = true;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return false;
                }

                // An open folder is required, so NewRecord refuses after GetAllRecords, which
                // leaves no folder open.
                if (m_objCurrentFolder == null)
                {
                    lastError.SetError("No folder currently opened.", -16007, "");
                    retVal = false;
                    return retVal;
                }

                string strRecordType = "";

                // The module name picks the type, with "event" meaning calendar. Any other name,
                // including an empty one, falls back to the open folder's type, so NewRecord("")
                // in an open task folder makes a task.
                switch (module.ToLower())
                {
                    case "mail":
                        strRecordType = "mail";
                        break;

                    case "calendar":
                    case "event":
                        strRecordType = "calendar";
                        break;

                    case "contact":
                        strRecordType = "contact";
                        break;

                    case "task":
                        strRecordType = "task";
                        break;

                    case "drive":
                        strRecordType = "drive";
                        break;

                    default:
                        strRecordType = m_strFolderType;
                        break;
                }

                // The record type is stored before the handler call, so it changes even when
                // creation fails.
                m_strRecordType = strRecordType;

                switch (strRecordType.ToLower())
                {
                    case "mail":
                        // A new mail comes from NewNetRecord. SetFieldValue, AddAttachment and
                        // SaveRecord later pass it to their MailMessage overloads.
                        m_objCurrentRecord = mailHandler.NewNetRecord();

                        if (m_objCurrentRecord == null)
                        {
                            lastError.SetError(mailHandler.lastError);
                            retVal = false;
                        }
                        // The new-record flag is set even when the handler returned null.
                        // SaveRecord then stops at its no-record check.
                        m_bNewRecord = true;
                        break;

                    case "calendar":
                    case "event":
                        m_objCurrentRecord = calHandler.NewRecord();

                        if (m_objCurrentRecord == null)
                        {
                            lastError.SetError(calHandler.lastError);
                            retVal = false;
                        }
                        m_bNewRecord = true;
                        break;

                    case "contact":
                        m_objCurrentRecord = cntctHandler.NewRecord();

                        if (m_objCurrentRecord == null)
                        {
                            lastError.SetError(cntctHandler.lastError);
                            retVal = false;
                        }
                        m_bNewRecord = true;
                        break;

                    case "task":
                        m_objCurrentRecord = taskHandler.NewRecord();

                        if (m_objCurrentRecord == null)
                        {
                            lastError.SetError(taskHandler.lastError);
                            retVal = false;
                        }
                        m_bNewRecord = true;
                        break;

                    case "drive":
                        m_objCurrentRecord = driveHandler.NewRecord();

                        if (m_objCurrentRecord == null)
                        {
                            lastError.SetError(driveHandler.lastError);
                            retVal = false;
                        }
                        m_bNewRecord = true;
                        break;

                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        retVal = false;
                        break;
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "NewRecord");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Deletes a record from Gmail, Calendar, Contacts, Tasks or Drive
        //
        public bool DeleteRecord(string recordId, bool permanent)
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // The ID alone decides the service. It is tried with RecordExists against mail,
                // calendar, contact, task and Drive in that order, and only the first service that
                // recognises it deletes. A Drive ID is checked against the other four first. The
                // open folder and type strings play no part, and permanent goes to that handler
                // unchanged.
                bool checkType = false;

                if (!checkType)
                {
                    checkType = mailHandler.RecordExists(recordId);

                    if (checkType)
                    {
                        retVal = mailHandler.DeleteRecord(recordId, permanent);
                        if (!retVal)
                            lastError.SetError(mailHandler.lastError);
                    }
                }

                if (!checkType)
                {
                    checkType = calHandler.RecordExists(recordId);

                    if (checkType)
                    {
                        retVal = calHandler.DeleteRecord(recordId, permanent);
                        if (!retVal)
                            lastError.SetError(calHandler.lastError);
                    }
                }

                if (!checkType)
                {
                    checkType = cntctHandler.RecordExists(recordId);

                    if (checkType)
                    {
                        retVal = cntctHandler.DeleteRecord(recordId, permanent);
                        if (!retVal)
                            lastError.SetError(cntctHandler.lastError);
                    }
                }

                if (!checkType)
                {
                    checkType = taskHandler.RecordExists(recordId);

                    if (checkType)
                    {
                        retVal = taskHandler.DeleteRecord(recordId, permanent);
                        if (!retVal)
                            lastError.SetError(taskHandler.lastError);
                    }
                }

                if (!checkType)
                {
                    checkType = driveHandler.RecordExists(recordId);

                    if (checkType)
                    {
                        retVal = driveHandler.DeleteRecord(recordId, permanent);
                        if (!retVal)
                            lastError.SetError(driveHandler.lastError);
                    }
                }

                // The service that recognises the ID answers for the delete, its error included.
                if (!checkType)
                    {
                    lastError.SetError("Invalid record ID specified.", -16003, "DeleteRecord");
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception: " + ex.Message, GMError.GF_Error_400Misc, "DeleteRecord");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Saves the current record to the service provider
        //
        public string SaveRecord(string optParam)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return "!!ERROR!!";
                }

                // A record must be current. The record type, not the folder type, picks the
                // handler, and optParam goes through unchanged.
                if (m_objCurrentRecord == null)
                {
                    lastError.SetError("No record currently opened.", -16007, "SaveRecord");
                    retVal = "!!ERROR!!";
                    return retVal;
                }

                switch (m_strRecordType.ToLower())
                {
                    case "mail":
                        // A new mail goes through the MailMessage overload. An existing mail is a
                        // Message saved with the open label's Id, or with a null Id when no folder
                        // is open, as after GetAllRecords.
                        if (m_bNewRecord)
                            retVal = mailHandler.SaveRecord((MailMessage)m_objCurrentRecord, optParam, m_bNewRecord);
                        else
                            retVal = mailHandler.SaveRecord((Message)m_objCurrentRecord, ((Label)m_objCurrentFolder)?.Id, optParam, m_bNewRecord);

                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(mailHandler.lastError);
                        }
                        else
                        {
                            // After a save the current record is replaced by the handler's own
                            // current object, so field reads afterwards see what the handler now
                            // holds.
                            m_objCurrentRecord = mailHandler.m_currentMessage;
                        }
                        break;

                    case "calendar":
                        // Without an open folder, the calendar list is probed with OpenRecord one
                        // calendar at a time until one holds the event. If none does, First
                        // throws, and the catch turns that into "!!ERROR!!".
                        if (m_objCurrentFolder is CalendarListEntry)
                            retVal = calHandler.SaveRecord((Event)m_objCurrentRecord, ((CalendarListEntry)m_objCurrentFolder).Id, optParam, m_bNewRecord);
                        else if (m_objCurrentFolder != null)
                            retVal = calHandler.SaveRecord((Event)m_objCurrentRecord, ((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder).Id, optParam, m_bNewRecord);
                        else // reached through GetAllRecords, which leaves no folder open: saved in the calendar that holds it
                            retVal = calHandler.SaveRecord((Event)m_objCurrentRecord, calHandler.GetFolderList().First(f => calHandler.OpenRecord(((Event)m_objCurrentRecord).Id, f.Id) != null).Id, optParam, m_bNewRecord);

                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(calHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentRecord = calHandler.m_currentEvent;
                        }
                        break;

                    case "contact":
                        // The open group, or null after GetAllRecords, goes to the contact handler
                        // together with the person.
                        retVal = cntctHandler.SaveRecord((Person)m_objCurrentRecord, (ContactGroup)m_objCurrentFolder, optParam, m_bNewRecord);

                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(cntctHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentRecord = cntctHandler.m_currentPerson;
                        }
                        break;

                    case "task":
                        retVal = taskHandler.SaveRecord((Task)m_objCurrentRecord, optParam, m_bNewRecord);
                        
                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(taskHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentRecord = taskHandler.m_currentTask;
                        }
                        break;

                    case "drive":
                        // Drive saves need an open folder, because the folder's Id is read to tell
                        // the handler where the file goes.
                        retVal = driveHandler.SaveRecord((Google.Apis.Drive.v3.Data.File)m_objCurrentRecord, ((Google.Apis.Drive.v3.Data.File)m_objCurrentFolder).Id, optParam, m_bNewRecord);

                        if (retVal == "!!ERROR!!")
                        {
                            lastError.SetError(driveHandler.lastError);
                        }
                        else
                        {
                            m_objCurrentRecord = driveHandler.m_currentFile;
                        }
                        break;

                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        break;
                }

                // Once a save succeeds, the record is stored and no longer new.
                if (retVal != "!!ERROR!!")
                    m_bNewRecord = false;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "SaveRecord");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Sets a record field value
        //
        public bool SetFieldValue(string name, string value, string optType)
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // With no current record, only a "showdeleted" value in a calendar folder is
                // accepted; it is handed to the calendar handler with a null event. Any other name
                // returns false with no error set.
                if (m_objCurrentRecord == null)
                {
                    if (((name.ToLower() == "showdeleted") && (m_strFolderType == "calendar")))
                    {
                        calHandler.SetFieldData(null, name, value, optType);
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }

                    return retVal;
                }

                switch (m_strRecordType.ToLower())
                {
                    case "mail":
                        // The runtime type picks the overload: a mail built by NewRecord is a
                        // MailMessage, and an opened mail is a Message.
                        if (m_objCurrentRecord.GetType() == typeof(MailMessage))
                        {
                            retVal = mailHandler.SetFieldData((MailMessage)m_objCurrentRecord, name, value);

                            if (!retVal)
                            {
                                lastError.SetError(mailHandler.lastError);
                            }
                        }
                        else
                        {
                            retVal = mailHandler.SetFieldData((Message)m_objCurrentRecord, name, value);

                            if (!retVal)
                            {
                                lastError.SetError(mailHandler.lastError);
                            }
                        }
                        break;

                    case "calendar":
                        // optType goes only to the calendar and contact handlers. The mail, task
                        // and Drive handlers are called without it.
                        retVal = calHandler.SetFieldData((Event)m_objCurrentRecord, name, value, optType);

                        if (!retVal)
                        {
                            lastError.SetError(calHandler.lastError);
                        }
                        break;

                    case "contact":
                        retVal = cntctHandler.SetFieldData((Person)m_objCurrentRecord, name, value, optType);

                        if (!retVal)
                        {
                            lastError.SetError(cntctHandler.lastError);
                        }
                        break;

                    case "task":
                        retVal = taskHandler.SetFieldData((Task)m_objCurrentRecord, name, value);

                        if (!retVal)
                        {
                            lastError.SetError(taskHandler.lastError);
                        }
                        break;

                    case "drive":
                        retVal = driveHandler.SetFieldData((Google.Apis.Drive.v3.Data.File)m_objCurrentRecord, name, value);

                        if (!retVal)
                        {
                            lastError.SetError(driveHandler.lastError);
                        }
                        break;

                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        retVal = false;
                        break;
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "SetFieldValue");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Gets Current record field value
        //
        public string GetFieldValue(string name, string optType)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // A missing record is an error here. A handler's "!!ERROR!!" copies that handler's
                // error, and any other text, including an empty string, is returned as the field's
                // value.
                if (m_objCurrentRecord == null)
                {
                    lastError.SetError("No record currently opened.", -16007, "");
                    retVal = "!!ERROR!!";
                }
                else
                {
                    switch (m_strRecordType.ToLower())
                    {
                        case "mail":
                            retVal = mailHandler.GetFieldData((Message)m_objCurrentRecord, name);

                            if (retVal == "!!ERROR!!")
                            {
                                lastError.SetError(mailHandler.lastError);
                            }
                            break;

                        case "calendar":
                            retVal = calHandler.GetFieldData((Event)m_objCurrentRecord, name, optType);

                            if (retVal == "!!ERROR!!")
                            {
                                lastError.SetError(calHandler.lastError);
                            }
                            break;

                        case "contact":
                            retVal = cntctHandler.GetFieldData((Person)m_objCurrentRecord, name, optType);

                            if (retVal == "!!ERROR!!")
                            {
                                lastError.SetError(cntctHandler.lastError);
                            }
                            break;

                        case "task":
                            retVal = taskHandler.GetFieldData((Task)m_objCurrentRecord, name);

                            if (retVal == "!!ERROR!!")
                            {
                                lastError.SetError(taskHandler.lastError);
                            }
                            break;

                        case "drive":
                            retVal = driveHandler.GetFieldData((Google.Apis.Drive.v3.Data.File)m_objCurrentRecord, name);

                            if (retVal == "!!ERROR!!")
                            {
                                lastError.SetError(driveHandler.lastError);
                            }
                            break;

                        default:
                            lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                            retVal = "!!ERROR!!";
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "GetFieldValue");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Converts a datetime to the raw timestamp number
        //
        private string FilterTSToUnixTS(string filterVal)
        {
            // The text is parsed, converted to UTC and counted in seconds since the start of 1970;
            // input with no zone is treated as local time. In UTC, a moment exactly one day past
            // that start gives 86400. Text that does not parse is returned unchanged, so it
            // reaches the query as typed.
            string retVal = "";

            try
            {
                DateTime dt = Convert.ToDateTime(filterVal);
                long unixTime = dt.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks;
                // Integer division drops any fraction of a second.
                unixTime /= TimeSpan.TicksPerSecond;

                retVal = unixTime.ToString();
            }
            catch (Exception)
            {
                retVal = filterVal;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Converts Gmail superstar names to the appropriate filter value terms
        //
        private string ConvertSuperStarToFilterValue(string filterVal)
        {
            string retVal = "";

            // Maps the twelve star and icon names FilterByField detects to fixed tokens, which it
            // joins to an "l:" prefix. Any other name comes back unchanged.
            switch (filterVal)
            {
                case "yellow-star":
                    retVal = "^ss_sy";
                    break;
                case "blue-star":
                    retVal = "^ss_sb";
                    break;
                case "red-star":
                    retVal = "^ss_sr";
                    break;
                case "orange-star":
                    retVal = "^ss_so";
                    break;
                case "green-star":
                    retVal = "^ss_sg";
                    break;
                case "purple-star":
                    retVal = "^ss_sp";
                    break;
                case "red-bang":
                    retVal = "^ss_cr";
                    break;
                case "yellow-bang":
                    retVal = "^ss_cy";
                    break;
                case "blue-info":
                    retVal = "^ss_cb";
                    break;
                case "orange-guillemet":
                    retVal = "^ss_co";
                    break;
                case "green-check":
                    retVal = "^ss_cg";
                    break;
                case "purple-question":
                    retVal = "^ss_cp";
                    break;
                default:
                    retVal = filterVal;
                    break;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Filtering records by string
        //
        public bool FilterByField(string name, string val, bool appendToFilter)
        {
            bool retVal = true;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "FilterByField");

                    return false;
                }

                // With appendToFilter false a new filter string starts. With true, the new part is
                // added to whatever string is stored, even one built for another folder type or
                // left after a folder change, because ResetStateFlags clears only the flags.
                if (!appendToFilter)
                {
                    m_strFilterString = "";
                }

                // The folder type is matched exactly. A null type falls to the default branch and
                // its error, and Drive folders cannot be filtered.
                switch (m_strFolderType)
                {
                    case "mail":
                        m_bFilterByString = true;
                        string qName = ToMailQFilterName(name);
                        string qVal = "";

                        // Values for date-style operators become seconds since 1970 through
                        // FilterTSToUnixTS; other values are used as given.
                        if (qName.Equals("before:") || qName.Equals("after:") || qName.Equals("older:") || qName.Equals("newer:"))
                        {
                            qVal = FilterTSToUnixTS(val);
                        }
                        else if (qName.Equals("has:"))
                        {
                            // Star and icon names become an "l:" term with that name's token. For
                            // example, "has" with "yellow-star" becomes "l:" plus its token, while
                            // "has" with "attachment" stays "has:attachment".
                            if (val.Contains("-star") || val.Contains("-bang") || val.Contains("-info") || val.Contains("-check")
                                || val.Contains("-question") || val.Contains("-guillemet"))
                            {
                                qName = "l:";
                                qVal = ConvertSuperStarToFilterValue(val.ToLower());
                            }
                            else
                            {
                                qVal = val;
                            }
                        }
                        else
                        {
                            qVal = val;
                        }

                        // Terms are joined with single spaces. ("subject", "report") followed by
                        // an appended ("is", "unread") gives "subject:report is:unread". An
                        // unknown name adds its value with no operator, as free search text.
                        if (m_strFilterString != "")
                        {
                            m_strFilterString = string.Format("{0} {1}{2}", m_strFilterString, qName, qVal);
                        }
                        else
                        {
                            m_strFilterString = string.Format("{0}{1}", qName, qVal);
                        }
                        break;

                    case "calendar":
                        m_bFilterByString = true;

                        // Each part is one name=value entry from ToCalFilterString, and an unknown
                        // name becomes a "q=" entry.
                        if (m_strFilterString != "")
                        {
                            m_strFilterString = string.Format("{0}\n{1}", m_strFilterString, ToCalFilterString(name, val));
                        }
                        else
                        {
                            m_strFilterString = string.Format("{0}", ToCalFilterString(name, val));
                        }
                        break;

                    case "task":
                        m_bFilterByString = true;

                        // Unknown names give an empty part, which is skipped. The call still
                        // succeeds and still sets the string-filter flag.
                        string filterStr = ToTaskFilterString(name, val);

                        if (filterStr != "")
                        {
                            if (m_strFilterString != "")
                            {
                                m_strFilterString = string.Format("{0}\n{1}", m_strFilterString, filterStr);
                            }
                            else
                            {
                                m_strFilterString = string.Format("{0}", filterStr);
                            }
                        }
                        break;

                    case "contact":
                        m_bFilterByString = true;

                        // The name is lower-cased to match the keys ApplyContactFilter switches
                        // on. The value keeps its case, because matching there is
                        // case-insensitive.
                        if (m_strFilterString != "")
                        {
                            m_strFilterString = string.Format("{0}\n{1}={2}", m_strFilterString, name.ToLower(), val);
                        }
                        else
                        {
                            m_strFilterString = string.Format("{0}={1}", name.ToLower(), val);
                        }
                        break;

                    default:
                        retVal = false;
                        lastError.SetError("Cannot apply filter for this folder type.", 0, "FilterByField");
                        break;
                }

                // On success the last-modified filter is dropped, so only the string filter
                // applies from now on.
                if (retVal)
                {
                    m_bFilterByLastMod = false;
                    m_strFilterLastMod = "";
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "FilterByField");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Filtering records by last modified timestamp
        //
        public bool FilterByLastModified(string timestamp)
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // The timestamp is parsed first, so text that does not parse fails through the
                // catch before any filter changes.
                DateTime dtLastMod = Convert.ToDateTime(timestamp);

                // Contacts carry no last-modified time to filter on, so their folders take the
                // default branch's error.
                switch (m_strFolderType)
                {
                    case "mail":
                    case "calendar":
                        m_bFilterByLastMod = true;
                        // Mail and calendar keep the parsed time as culture-formatted DateTime
                        // text, which ApplyCalendarFilter parses back.
                        m_strFilterLastMod = dtLastMod.ToString();
                        retVal = true;
                        break;

                    case "task":
                        // Tasks keep the cutoff as RFC 3339 text with the local offset, as the
                        // Tasks API takes for its timestamp parameters.
                        m_bFilterByLastMod = true;
                        m_strFilterLastMod = ToRfc3339String(dtLastMod);
                        retVal = true;
                        break;

                    default:
                        retVal = false;
                        lastError.SetError("Cannot apply filter for this folder type.", 0, "FilterByLastModified");
                        break;
                }

                if (retVal)
                {
                    m_bFilterByString = false;
                    m_strFilterString = "";
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "FilterByLastModified");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        #region USER CONSUMING FILTER CONVERSIONS TO TRANSLATE INDIVIDUAL FILTER PARTS
        //!< Convert human-readable filter names to the associated Gmail filter names
        //
        public static string ToMailQFilterName(string filterName)
        {
            string retVal = "";

            // The name is lower-cased, and the matching Gmail search operator is returned with its
            // colon so the value can follow directly. For example, "From" gives "from:".
            switch (filterName.ToLower())
            {
                case "from":
                    retVal = "from:";
                    break;

                case "to":
                    retVal = "to:";
                    break;

                case "cc":
                    retVal = "cc:";
                    break;

                case "bcc":
                    retVal = "bcc:";
                    break;

                case "subject":
                    retVal = "subject:";
                    break;

                case "in":
                    retVal = "in:";
                    break;

                case "is":
                    retVal = "is:";
                    break;

                case "filename":
                    retVal = "filename:";
                    break;

                case "list":
                    retVal = "list:";
                    break;

                // "around" gives "AROUND " with a trailing space, so the value follows as a
                // separate word.
                case "around":
                    retVal = "AROUND ";
                    break;

                case "before":
                    retVal = "before:";
                    break;

                case "after":
                    retVal = "after:";
                    break;

                case "older":
                    retVal = "older:";
                    break;

                case "newer":
                    retVal = "newer:";
                    break;

                case "has":
                    retVal = "has:";
                    break;

                case "label":
                    retVal = "label:";
                    break;

                case "category":
                    retVal = "category:";
                    break;

                case "deliveredto":
                    retVal = "deliveredto:";
                    break;

                case "rfc822msgid":
                    retVal = "rfc822msgid:";
                    break;

                case "size":
                    retVal = "size:";
                    break;

                case "smaller":
                    retVal = "smaller:";
                    break;

                case "larger":
                    retVal = "larger:";
                    break;

                // "querystring" and any unknown name give an empty operator, so FilterByField adds
                // the bare value as free search text.
                case "querystring":
                    retVal = "";
                    break;

                case "-":
                    retVal = "-";
                    break;

                case "older_than":
                    retVal = "older_than:";
                    break;

                case "+":
                    retVal = "+";
                    break;

                default:
                    retVal = "";
                    break;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< RFC.3339 conversion
        //
        public static string ToRfc3339String(DateTime dateTime)
        {
            // The format uses invariant digits and the "zzz" offset. A local time one hour ahead
            // of UTC with no milliseconds ends in ".000+01:00", and a DateTime of Utc kind ends in
            // "+00:00".
            return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        //!< RFC.3339 conversion
        //
        public static DateTime FromRfc3339String(String dateString)
        {
            // DateTime.Parse uses the current culture, and text that carries an offset is
            // converted to local time.
            return DateTime.Parse(dateString);
        }

        //!< Convert human-readable filter names to the associated Google Calendar filter names
        //
        public static string ToCalFilterString(string filterName, string filterVal)
        {
            string retVal = "";

            // The returned keys keep the exact casing that ApplyCalendarFilter's switch expects,
            // so ("TimeMin", X) gives "timeMin=X". "showdeleted" stays lower case. "q",
            // "querystring" and any unknown name all become a "q=" entry.
            switch (filterName.ToLower())
            {
                case "timemax":
                    retVal = string.Format("timeMax={0}", filterVal);
                    break;
                case "timemin":
                    retVal = string.Format("timeMin={0}", filterVal);
                    break;
                case "updatedmin":
                    retVal = string.Format("updatedMin={0}", filterVal);
                    break;
                case "showdeleted":
                    retVal = string.Format("showdeleted={0}", filterVal);
                    break;
                case "q":
                case "querystring":
                default:
                    retVal = string.Format("q={0}", filterVal);
                    break;
            }

            return retVal;
        }

        //!< Convert human-readable filter names to the associated Google Tasks filter names
        //
        public static string ToTaskFilterString(string filterName, string filterVal)
        {
            string retVal = "";

            // Date-valued names are parsed and rewritten as RFC 3339 text. "duemin" with a
            // date-only value gives "dueMin=" plus that date at local midnight with its offset.
            // Flag names keep their value text, unknown names give "", and a date that does not
            // parse throws to FilterByField's catch.
            switch (filterName.ToLower())
            {
                case "completedmax":
                    retVal = string.Format("completedMax={0}", ToRfc3339String(Convert.ToDateTime(filterVal)));
                    break;
                case "completedmin":
                    retVal = string.Format("completedMin={0}", ToRfc3339String(Convert.ToDateTime(filterVal)));
                    break;
                case "duemax":
                    retVal = string.Format("dueMax={0}", ToRfc3339String(Convert.ToDateTime(filterVal)));
                    break;
                case "duemin":
                    retVal = string.Format("dueMin={0}", ToRfc3339String(Convert.ToDateTime(filterVal)));
                    break;
                case "showcompleted":
                    retVal = string.Format("showCompleted={0}", filterVal);
                    break;
                case "showdeleted":
                    retVal = string.Format("showDeleted={0}", filterVal);
                    break;
                case "showhidden":
                    retVal = string.Format("showHidden={0}", filterVal);
                    break;
                case "updatedmin":
                    retVal = string.Format("updatedMin={0}", ToRfc3339String(Convert.ToDateTime(filterVal)));
                    break;
                default:
                    retVal = "";
                    break;
            }

            return retVal;
        }
        #endregion

        #region MAIL SPECIFIC OPERATIONS
        //!< Add an attachment to the current message from a binary container (straight-up binary data)
        //
        public bool AddAttachment(byte[] attachData, string fileName, bool isCompressed)
        {
            bool retVal = true;
            lastError.ClearError();

            try
            {
                // The current record is cast to MailMessage, so this applies to a mail made by
                // NewRecord. The bytes, file name and isCompressed go to the mail handler as
                // given.
                if (m_strRecordType.ToLower() == "mail")
                {
                    retVal = mailHandler.AddAttachment((MailMessage)m_objCurrentRecord, attachData, fileName, isCompressed);

                    if (!retVal)
                    {
                        lastError.SetError(mailHandler.lastError);
                    }
                }
                else
                {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                    retVal = false;
                }
            }
            catch (System.Exception e)
            {
                lastError.SetError("Exception getting the attachment count", GMError.GF_Error_400Misc, e.Message);
                retVal = false;
            }

            return retVal;
        }

        //!< Add an attachment to the current message by using a file path
        //
        public bool AddAttachment(string filePath, string fileName)
        {
            bool retVal = true;
            lastError.ClearError();

            try
            {
                if (m_strRecordType.ToLower() == "mail")
                {
                    // Attaching from a file path is allowed only while the mail is new and not yet
                    // saved.
                    if (m_bNewRecord)
                    {
                        retVal = mailHandler.AddAttachment((MailMessage)m_objCurrentRecord, filePath, fileName);
                        if (!retVal)
                        {
                            lastError.SetError(mailHandler.lastError);
                        }
                    }
                    else
                    {
                        lastError.SetError("This function is only available when creating a new mail record.", -16007, "");
                        retVal = false;
                    }
                }
                else
                {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                    retVal = false;
                }
            }
            catch (System.Exception e)
            {
                lastError.SetError("Exception getting the attachment count", GMError.GF_Error_400Misc, e.Message);
                retVal = false;
            }

            return retVal;
        }

        //!< Get the number of attachments in a record
        //
        public int GetAttachmentCount()
        {
            int retVal = -1;
            lastError.ClearError();

            try
            {
                // -1 signals an error. The current record is read as an opened Message.
                if (m_strRecordType.ToLower() == "mail")
                {
                    retVal = mailHandler.GetAttachmentCount((Message)m_objCurrentRecord);
                }
                else
                {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            }
            catch (System.Exception e)
            {
                lastError.SetError("Exception getting the attachment count", GMError.GF_Error_400Misc, e.Message);
                retVal = -1;
            }

            return retVal;
        }

        //!< Return the name of the attachment at index i
        //
        public string GetAttachmentName(int index)
        {
            string retVal = "";
            lastError.ClearError();

            try
            {
                if (m_strRecordType.ToLower() == "mail")
                {
                    // The index goes to the handler unchanged, and the current record is read as a
                    // Message.
                    retVal = mailHandler.GetAttachmentName((Message)m_objCurrentRecord, index);
                }
                else
                {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            }
            catch (System.Exception e)
            {
                lastError.SetError("Exception getting the attachment name", GMError.GF_Error_400Misc, e.Message);
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------

        //!< Return the content ID of the attachment at index i
        //
        public string GetAttachmentCID(int index)
        {
            string retVal = "";
            lastError.ClearError();

            try
            {
                if (m_strRecordType.ToLower() == "mail")
                {
                    // The index goes to the handler unchanged. The handler's content ID text is
                    // returned, or "!!ERROR!!" when an exception is caught here.
                    retVal = mailHandler.GetAttachmentContentID((Message)m_objCurrentRecord, index);
                }
                else
                {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            }
            catch (System.Exception e)
            {
                lastError.SetError("Exception getting the attachment content ID", GMError.GF_Error_400Misc, e.Message);
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------

        //!< Saves an attachment to the mesage container at index i
        //
        public byte[] SaveAttachmentToContainer(int index, ref string fileName)
        {
            byte[] retVal = null;
            lastError.ClearError();

            try
            {
                if (m_strRecordType.ToLower() == "mail")
                {
                    // fileName is passed by reference, so the handler can hand back the
                    // attachment's name along with its bytes. Null comes back when the record is
                    // not mail or an exception is caught.
                    retVal = mailHandler.GetAttachmentData((Message)m_objCurrentRecord, index, ref fileName);
                }
                else
                {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            }
            catch (System.Exception e)
            {
                lastError.SetError("Exception saving the attachment to container data", GMError.GF_Error_400Misc, e.Message);
                retVal = null;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------

        //!< Saves an attachment at index i to a file pointed to at filePath
        //
        public bool SaveAttachmentToFile(string filePath, int index)
        {
            bool retVal = true;
            lastError.ClearError();

            try
            {
                if (m_strRecordType.ToLower() == "mail")
                {
                    // The handler writes the attachment at index to filePath. A false result
                    // copies the mail handler's error.
                    retVal = mailHandler.SaveAttachmentToFile((Message)m_objCurrentRecord, filePath, index);

                    if (!retVal)
                    {
                        lastError.SetError(mailHandler.lastError);
                    }
                }
                else
                {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                    retVal = false;
                }
            }
            catch (System.Exception e)
            {
                lastError.SetError("Exception saving the attachment to container data", GMError.GF_Error_400Misc, e.Message);
                retVal = false;
            }

            return retVal;
        }
        #endregion

        #region SPECIAL ACTIONS FOR CREATING DATA IN EXTERNAL APPLICATIONS LIKE EMAIL, APPOINTMENTS, AND CONTACT INFORMATION
        //!< Composes an e-mail message and sends it through the authenticated Gmail account
        //
        public bool SendMail(string to, string cc, string bcc, string subject, string body, string attachments, string format)
        {
            bool retVal = false;
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return retVal;
                }

                // to is required, while cc, bcc and attachments are optional. Each is a list
                // separated by ';'.
                if ((to == null) || (to == ""))
                {
                    lastError.SetError("To email address cannot be blank or empty.", -4, "SendEmail");
                    return false;
                }

                // Disposing the message closes the attachment files it opened.
                using MailMessage msg = new MailMessage();
                // Each part must be an address MailAddressCollection.Add accepts. An empty part,
                // as after a trailing ';', makes Add throw, and the send fails through the catch.
                string[] split = to.Split(new Char[] { ';' });

                foreach (String s in split)
                    msg.To.Add(s);

                if ((cc != null) && (cc != ""))
                {
                    string[] ccsplit = cc.Split(new char[] { ';' });

                    foreach (string s in ccsplit)
                        msg.CC.Add(s);
                }

                if ((bcc != null) && (bcc != ""))
                {
                    string[] bccsplit = bcc.Split(new char[] { ';' });

                    foreach (string s in bccsplit)
                        msg.Bcc.Add(s);
                }

                msg.Subject = subject;
                msg.Body = body;

                if (format != null)
                {
                    // Only the exact names "Rich Text" and "HTML" give an HTML body. Any other
                    // value, or null, sends plain text.
                    if ((format == "Rich Text") || (format == "HTML"))
                    {
                        msg.IsBodyHtml = true;
                    }
                    else
                    {
                        msg.IsBodyHtml = false;
                    }
                }
                else
                {
                    msg.IsBodyHtml = false;
                }

                if ((attachments != null) && (attachments != ""))
                {
                    string[] splitAttach = attachments.Split(new char[] { ';' });
                    List<string> listAttachments = new List<string>(splitAttach);

                    for (int i = 0; i < listAttachments.Count; i++)
                    {
                        // Each attachment path is opened as a file at this point, so a missing
                        // file fails the whole send before anything goes out.
                        msg.Attachments.Add(new Attachment(listAttachments[i]));
                    }
                }

                // MimeKit converts the System.Net.Mail message to MIME, and its text is encoded by
                // the mail handler into the Raw field the Gmail API takes.
                MimeKit.MimeMessage m = MimeMessage.CreateFromMailMessage(msg);
                string rawString = m.ToString();
                string rawBase64URLString = mailHandler.Encode(rawString);

                Message gmsg = new Message();
                gmsg.Raw = rawBase64URLString;
                GmailService gserv = new GmailService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });
                // "me" sends as the authenticated user. Success means Execute returned without
                // throwing, and the sent message's Id is not kept.
                gserv.Users.Messages.Send(gmsg, "me").Execute();
                retVal = true;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "SendMail");
                retVal = false;
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Creates a new appointment in the user's primary Google Calendar
        //
        public string CreateAppointment(string start, string end, string subject, string body, string location, bool reminder)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return "!!ERROR!!";
                }

                Event newEvent = new Event();

                // Empty start, end, subject, body or location leave that part of the event unset.
                // Times are parsed with Convert.ToDateTime in the current culture.
                if (start != "")
                {
                    EventDateTime eStart = new EventDateTime();
                    eStart.DateTime = Convert.ToDateTime(start);
                    newEvent.Start = eStart;
                }

                if (end != "")
                {
                    EventDateTime eEnd = new EventDateTime();
                    eEnd.DateTime = Convert.ToDateTime(end);
                    newEvent.End = eEnd;
                }

                if (subject != "")
                {
                    newEvent.Summary = subject;
                }

                if (body != "")
                {
                    newEvent.Description = body;
                }

                if (location != "")
                {
                    newEvent.Location = location;
                }

                // A reminder replaces the calendar's defaults with a single popup 15 minutes
                // before the start.
                if (reminder)
                {
                    EventReminder eRem = new EventReminder();
                    eRem.Minutes = 15;
                    eRem.Method = "popup";
                    newEvent.Reminders = new Event.RemindersData() { Overrides = new List<EventReminder>() };
                    newEvent.Reminders.Overrides.Add(eRem);
                    newEvent.Reminders.UseDefault = false;
                }

                CalendarService service = new CalendarService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });

                // The event is inserted into the user's primary calendar, and the new event's Id
                // is returned.
                retVal = service.Events.Insert(newEvent, "primary").Execute().Id;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "CreateEvent");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Creates a new contact entry in Google Contacts
        //
        public string CreateContact(string firstname, string lastname, string company, string email, string phone, string website, string address)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return "!!ERROR!!";
                }

                // Only the first name is required. Each other non-empty value becomes a single
                // entry of type "work".
                if (firstname == "")
                {
                    lastError.SetError("Names cannot be blank.", -1000, "");
                    return "!!ERROR!!";
                }

                Person newContact = new Person();

                Name name = new Name();
                name.GivenName = firstname;

                newContact.Names = new List<Name>() { name };

                if (lastname != "")
                {
                    newContact.Names[0].FamilyName = lastname;
                }

                if (company != "")
                {
                    newContact.Organizations = new List<Organization>()
                    {
                        new Organization()
                        {
                            Name = company,
                            Type = "work"
                        }
                    };
                }

                if (email != "")
                {
                    newContact.EmailAddresses = new List<EmailAddress>()
                    {
                        new EmailAddress()
                        {
                           Value = email,
                           Type = "work"
                        }
                    };
                }

                if (phone != "")
                {
                    newContact.PhoneNumbers = new List<PhoneNumber>()
                    {
                        new PhoneNumber()
                        {
                            Value = phone,
                            Type = "work"
                        }
                    };
                }

                if (website != "")
                {
                    newContact.Urls = new List<Url>()
                    {
                        new Url()
                        {
                            Value = website,
                            Type  = "work"
                        }
                    };
                }

                if (address != "")
                {
                    newContact.Addresses = new List<Address>()
                    {
                        new Address()
                        {
                            FormattedValue = address,
                            Type = "work"
                        }
                    };
                }

                PeopleServiceService people = new PeopleServiceService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });

                // The People service returns the new contact's resource name, which is the same
                // kind of ID the contact walk returns.
                retVal = people.People.CreateContact(newContact).Execute().ResourceName;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "CreateContact");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        //
        //--------------------------------------------------------------------------------------------------------------

        //!< Creates a new task in Google Tasks
        //
        public string CreateTask(string due, string subject, string body)
        {
            string retVal = "";
            ClearError();

            try
            {
                if (!IsAuthenticated())
                {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");

                    return "!!ERROR!!";
                }

                // due is required and sent as given, not converted through ToRfc3339String as the
                // task filters are, so it must already be RFC 3339 text.
                if (due == "")
                {
                    lastError.SetError("Due date cannot be blank or empty.", -1000, "");
                    return "!!ERROR!!";
                }

                Task newTask = new Task();
                newTask.Due = due;

                if (subject != "")
                {
                    newTask.Title = subject;
                }

                if (body != "")
                {
                    newTask.Notes = body;
                }

                // New tasks start as "needsAction".
                newTask.Status = "needsAction";

                TasksService ts = new TasksService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });

                // Tasks go into the "@default" list, the same list GetAllRecords walks for tasks,
                // and the new task's Id is returned.
                retVal = ts.Tasks.Insert(newTask, "@default").Execute().Id;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception: " + e.Message, GMError.GF_Error_400Misc, "CreateTask");
                retVal = "!!ERROR!!";
            }

            return retVal;
        }
        #endregion

        //!< Gets the last recorded error message from the last operation
        //
        public string GetLastError()
        {
            // The result has a "Message:" line and a "Code:" line separated by "\r\n", and a third
            // "Extended:" line only when lastError.ExtendedError is not empty.
            string retVal = string.Format("Message: {0}\r\nCode: {1}", lastError.Error, lastError.Code);
            if (lastError.ExtendedError != "")
            {
                retVal = string.Format("{0}\r\nExtended: {1}", retVal, lastError.ExtendedError);
            }

            return retVal;
        }
        #endregion

        //!< If credentials are not null, then user has authorization for these resources
        //
        bool IsAuthenticated()
        {
            bool retVal = false;

            // Only checks that the auth handler holds a credential object, without contacting any
            // service. A credential the service rejects shows up later as an exception in the
            // calling method.
            if (authHandler.Credentials == null)
            {
                retVal = false;
            }
            else
            {
                retVal = true;
            }

            return retVal;
        }
    }
}
