/*
 * Adapts the Google Tasks API to a folder, record and field model: task lists serve as folders and
 * tasks as records, read and written through string field names. A caller first passes credentials
 * to SetService, then lists or opens a folder (or creates one) and works on records inside it.
 * OpenFolder and NewFolder set the current list that OpenRecord and SaveRecord act on, and
 * RecordExists sets the list id that DeleteRecord uses. NewRecord, SetFieldData and SaveRecord
 * together build and send a task, while GetFieldData and GetFolderProperty map names such as "due"
 * or "title" onto Task and TaskList properties. List reads follow nextPageToken until it is null,
 * and logging goes through the process-wide Trace listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Google.Apis.Tasks.v1;
using Google.Apis.Tasks.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;

namespace DaldaLio
{
    /// <summary>
    /// Wraps one TasksService and remembers the current task list and task between calls. Record
    /// calls act on the list last set by OpenFolder or NewFolder (DeleteRecord on the list that
    /// RecordExists found). A 404 from the API mostly maps to a null, -1 or "" result. Other API
    /// errors are rethrown by the read methods and recorded in lastError by the write methods.
    /// </summary>
    class GMTask
    {
        /// <summary>
        /// Path of the file that StartLog hands to its trace listener; built once per instance from
        /// the current user's Desktop folder.
        /// </summary>
        string m_strLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\GARNOVIO\\GMANIPULATOR\\LogFile_DaldaLio.txt";

        /// <summary>
        /// Created in the constructor, so it is never null. This class only ever calls SetError on
        /// it and never resets it after a success, so read it only after a call has signalled
        /// failure.
        /// </summary>
        public GMError  lastError;

        /// <summary>
        /// Stays null until SetService receives non-null credentials. Every API method dereferences
        /// it, so SetService must come first.
        /// </summary>
        private TasksService    service = null;
        private TaskList        m_currentFolderParent = null;
        /// <summary>
        /// Set by a successful OpenFolder and by NewFolder. OpenRecord, SaveRecord and
        /// GetCurrentFolder read it. A failed OpenFolder leaves the earlier value in place.
        /// </summary>
        private TaskList        m_currentFolder = null;
        /// <summary>
        /// Written only when RecordExists finds a match and read only by DeleteRecord. A
        /// RecordExists miss leaves the id from an earlier match in place.
        /// </summary>
        private string          m_strFoundFolderId = null;

        /// <summary>
        /// Holds the task last returned by a successful OpenRecord or SaveRecord.
        /// </summary>
        public Google.Apis.Tasks.v1.Data.Task m_currentTask = null;

        /// <summary>
        /// Gate checked by WriteLog. StartLog sets it even when it adds no listener.
        /// </summary>
        public bool m_bLogging = false;

        public GMTask()
        {
            // The service is set only through SetService; until then every API call here has
            // nothing to call.
            service = null;
            lastError = new GMError();
        }

        public void StartLog()
        {
            m_bLogging = true;
            // If the listener collection is empty, the file listener is not added at all, so
            // logging is switched on but the lines reach no listener.
            if (Trace.Listeners.Count > 0)
            {
                bool    bFound = false;
                // Trace.Listeners is shared by the whole process. The name check stops repeated
                // StartLog calls, or a second GMTask, from adding another file listener that would
                // write every line twice.
                for (int i = 0; i < Trace.Listeners.Count; i++)
                {
                    if (Trace.Listeners[i].Name == "BRAVAZA Logger")
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    Trace.Listeners.Add(new TextWriterTraceListener(m_strLogFile, "BRAVAZA Logger"));
                    // With AutoFlush on, each line reaches the file as soon as it is written, not
                    // only when the listener is closed.
                    Trace.AutoFlush = true;
                }
            }
            WriteLog("Starting Task logging");
        }

        public void StopLog()
        {
            // Logged before the flag is cleared, so the stop message itself is written. The
            // listener stays registered.
            WriteLog("Stopping Task logging");
            m_bLogging = false;
        }

        public void WriteLog(string contents)
        {
            if (!m_bLogging)
                return;

            Trace.Indent();
            // Each entry starts with local DateTime.Now in the current culture's format. The
            // explicit "\r\n" plus WriteLine's own newline leaves a blank line between entries.
            Trace.WriteLine(string.Format("{0} - {1}\r\n", DateTime.Now.ToString(), contents));
            Trace.Unindent();
            Trace.Flush();
        }

        //===================================
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                // Null credentials clear the service and still count as success, so later API
                // calls have no service until SetService is called again with credentials.
                if (credentials == null)
                {
                    service = null;
                    return true;
                }

                // Create Google Tasks API service.
                service = new TasksService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName,
                });

                if (service == null)
                {
                    return false;
                }
                return true;
            }
            catch (Google.GoogleApiException e)
            {
                // 404 - file not found, no tasks folders
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }
                else
                    throw e;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public IList<TaskList> GetFolderList()
        {
            IList<TaskList>   folderList = null;

            try
            {
                // One request object is reused for every page; only its PageToken changes between
                // calls.
                TasklistsResource.ListRequest req = service.Tasklists.List();

                TaskLists folders = req.Execute();

                // The first page's Items collection becomes the accumulator, and each later page
                // is appended to it.
                folderList = folders.Items;

                // A null NextPageToken marks the last page, so the loop runs once per additional
                // page.
                while (folders.NextPageToken != null)
                {
                    req.PageToken = folders.NextPageToken;
                    folders = req.Execute();
                    foreach (TaskList aFolder in folders.Items)
                    {
                        folderList.Add(aFolder);
                    }
                }
            }
            catch (Google.GoogleApiException e)
            {
                // A 404 yields null, not an empty list, so callers can tell "not found" apart from
                // a list with no entries.
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    folderList = null;
                }
                else
                    throw e;
            }
            catch (Exception)
            {
                throw;
            }

            return folderList;
        }

        public IList<Task> GetRecordList(TaskList folder, string filter="")
        {
            IList<Task> recordList = null;

            try
            {
                TasksResource.ListRequest   req;
                // With a null folder the query goes to the API's "@default" alias, the user's
                // default task list.
                if (folder != null)
                    req = service.Tasks.List(folder.Id);
                else
                    req = service.Tasks.List("@default");

                // The filter takes one of two forms split on '|'. "lastmod|<time>" sets
                // UpdatedMin. "filterstring|name=value\nname=value" sets each named query
                // parameter; for example, "filterstring|showCompleted=false\nmaxResults=50" sets
                // ShowCompleted to false and MaxResults to 50. Names are matched case-sensitively
                // and unknown names are ignored. An entry without '=' throws
                // IndexOutOfRangeException, and bad number or boolean text throws FormatException;
                // both are rethrown.
                if (filter != "")
                {
                    string[] astrFilters = filter.Split('|');

                    if (astrFilters[0] == "lastmod")
                        req.UpdatedMin = astrFilters[1];
                    else if (astrFilters[0] == "filterstring")
                    {
                        string[] astrAttrs = astrFilters[1].Split('\n');
                        foreach (string strAttr in astrAttrs)
                        {
                            string[] astrFilter = strAttr.Split('=');

                            // Each value is the text between the first and second '=' of its
                            // entry, passed straight to the request property.
                            if (astrFilter[0] == "completedMax")
                                req.CompletedMax = astrFilter[1];
                            else if (astrFilter[0] == "completedMin")
                                req.CompletedMin = astrFilter[1];
                            else if (astrFilter[0] == "dueMax")
                                req.DueMax = astrFilter[1];
                            else if (astrFilter[0] == "dueMin")
                                req.DueMin = astrFilter[1];
                            else if (astrFilter[0] == "maxResults")
                                req.MaxResults = Convert.ToInt32(astrFilter[1]);
                            else if (astrFilter[0] == "showCompleted")
                                req.ShowCompleted = Convert.ToBoolean(astrFilter[1]);
                            else if (astrFilter[0] == "showDeleted")
                                req.ShowDeleted = Convert.ToBoolean(astrFilter[1]);
                            else if (astrFilter[0] == "showHidden")
                                req.ShowHidden = Convert.ToBoolean(astrFilter[1]);
                            else if (astrFilter[0] == "updatedMin")
                                req.UpdatedMin = astrFilter[1];
                        }
                    }
                }
                Tasks records = req.Execute();

                // Because every page is fetched, maxResults only sets how many tasks come back per
                // request, not the total returned.
                recordList = records.Items;

                while (records.NextPageToken != null)
                {
                    req.PageToken = records.NextPageToken;
                    records = req.Execute();
                    foreach (Task aRecord in records.Items)
                    {
                        recordList.Add(aRecord);
                    }
                }
            }
            catch (Google.GoogleApiException e)
            {
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    recordList = null;
                }
                else
                    throw e;
            }
            catch (Exception)
            {
                throw;
            }

            return recordList;
        }

        public int GetCount(TaskList folder, string filter)
        {
            int cRecords = -1;

            try
            {
                TasksResource.ListRequest req;
                // Unlike GetRecordList, a null folder here throws rather than falling back to the
                // default list.
                req = service.Tasks.List(folder.Id);
                // The field mask trims each response to task ids and the page token, which is all
                // that counting needs.
                req.Fields = "items(id),nextPageToken";

                // Uses the same filter syntax as GetRecordList.
                if (filter != "")
                {
                    string[] astrFilters = filter.Split('|');

                    if (astrFilters[0] == "lastmod")
                        req.UpdatedMin = astrFilters[1];
                    else if (astrFilters[0] == "filterstring")
                    {
                        string[] astrAttrs = astrFilters[1].Split('\n');
                        foreach (string strAttr in astrAttrs)
                        {
                            string[] astrFilter = strAttr.Split('=');

                            if (astrFilter[0] == "completedMax")
                                req.CompletedMax = astrFilter[1];
                            else if (astrFilter[0] == "completedMin")
                                req.CompletedMin = astrFilter[1];
                            else if (astrFilter[0] == "dueMax")
                                req.DueMax = astrFilter[1];
                            else if (astrFilter[0] == "dueMin")
                                req.DueMin = astrFilter[1];
                            else if (astrFilter[0] == "maxResults")
                                req.MaxResults = Convert.ToInt32(astrFilter[1]);
                            else if (astrFilter[0] == "showCompleted")
                                req.ShowCompleted = Convert.ToBoolean(astrFilter[1]);
                            else if (astrFilter[0] == "showDeleted")
                                req.ShowDeleted = Convert.ToBoolean(astrFilter[1]);
                            else if (astrFilter[0] == "showHidden")
                                req.ShowHidden = Convert.ToBoolean(astrFilter[1]);
                            else if (astrFilter[0] == "updatedMin")
                                req.UpdatedMin = astrFilter[1];
                        }
                    }
                }
                Tasks records = req.Execute();

                // A first page with no Items counts as 0. The -1 set at the start survives only
                // when a 404 is caught, so it stays distinct from an empty list.
                cRecords = (records.Items != null) ? records.Items.Count() : 0;

                while (records.NextPageToken != null)
                {
                    req.PageToken = records.NextPageToken;
                    records = req.Execute();
                    cRecords += records.Items.Count;
                }
            }
            catch (Google.GoogleApiException e)
            {
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    cRecords = -1;
                }
                else
                    throw e;
            }
            catch (Exception)
            {
                throw;
            }


            return cRecords;
        }

        public string GetFolderProperty(TaskList folder, string propName)
        {
            string result = "";

            try 
            {
                // Lower-casing the name makes matching case-insensitive; "id" and "resourcename"
                // both return the Id.
                switch (propName.ToLower())
                {
                    case "etag":
                        result = folder.ETag;
                        break;

                    case "id":
                    case "resourcename":
                        result = folder.Id;
                        break;

                    case "kind":
                        result = folder.Kind;
                        break;

                    case "selflink":
                        result = folder.SelfLink;
                        break;

                    case "title":
                        result = folder.Title;
                        break;

                    case "updated":
                        // "updated" turns a missing timestamp into "", while "updatedraw" below
                        // returns the stored value as-is, which can be null.
                        result = (folder.Updated != null) ? folder.Updated : "";
                        break;

                    case "updatedraw":
                        result = folder.Updated;
                        break;

                    default:
                        lastError.SetError("Invalid folder property name specified", (int)GMErrCodes.ERR_INVALID_METH_PARAM, propName);
                        // An unknown name returns the "!!ERROR!!" marker, not "", so callers can
                        // tell it apart from an empty property.
                        result = "!!ERROR!!";
                        break;
                }
            }
            catch (Google.GoogleApiException e)
            {
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    result = "";
                }
                else
                    throw e;
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        public TaskList OpenFolder(string folderID)
        {
            TaskList    theFolder = null;

            try
            {
                // The current folder is replaced only when Get succeeds; on a 404 the method
                // returns null and the previous current folder remains.
                theFolder = service.Tasklists.Get(folderID).Execute();
                m_currentFolder = theFolder;
            }
            catch (Google.GoogleApiException e)
            {
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    theFolder = null;
                }
                else
                    throw e;
            }
            catch (Exception)
            {
                throw;
            }

            return theFolder;
        }

        public bool ClearDeletedRecords()
        {
            bool    bRetVal = false;

            try
            {
                return true;
            }
            catch (Google.GoogleApiException e)
            {
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    lastError.SetError("Could not locate the TRASH label for clearing.", (int)GMErrCodes.ERR_GOOGLE_API, "");
                }
                else
                    lastError.SetError("Unknown error from Google API:", GMError.GF_Error_400Misc, e.Message);
            }
            catch (Exception)
            {
                throw;
            }

            return bRetVal;
        }

        public bool NewFolder(TaskList folder, string folderName)
        {
            bool retVal = false;

            try
            {
                m_currentFolderParent = folder;

                // Only Title is filled in; the service assigns the id and the other fields on
                // insert.
                TaskList newFolder = new TaskList();
                newFolder.Title = folderName;

                // The list returned by the insert becomes current, so a following SaveRecord with
                // newRecord true adds the task to this new list.
                m_currentFolder = service.Tasklists.Insert(newFolder).Execute();

                retVal = true;
            }
            catch (Exception e)
            {
                // Every failure, API errors included, is recorded here and reported as false
                // instead of being thrown.
                lastError.SetError("Exception creating a new folder", GMError.GF_Error_400Misc, e.Message);
            }
            return retVal;
        }

        public TaskList GetCurrentFolder()
        {
            // Nothing is fetched here: the method only returns what OpenFolder or NewFolder last
            // stored.
            if (m_currentFolder == null)
            {
                lastError.SetError("No current task list folder in memory.", GMError.GF_Error_400Misc, "");
                return null;
            }

            return m_currentFolder;
        }

        public Task OpenRecord(string taskID)
        {
            Task retVal = null;

            try
            {
                if (m_currentFolder == null)
                {
                    lastError.SetError("No current contact group opened", GMError.GF_Error_400Misc, "");
                    return null;
                }

                // The lookup is scoped to the current list, so a task id from another list comes
                // back as a 404.
                retVal = service.Tasks.Get(m_currentFolder.Id, taskID).Execute();
                if (retVal == null)
                {
                    lastError.SetError("No event found with that record ID", GMError.GF_Error_400Misc, "");
                }
                else
                    m_currentTask = retVal;
            }
            catch (Google.GoogleApiException e)
            {
                // A 404 returns null without touching lastError, whereas other non-API exceptions
                // are recorded. Non-404 API errors are rethrown.
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    retVal = null;
                }
                else
                    throw e;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception opening the record", GMError.GF_Error_400Misc, e.Message);
            }
            return retVal;
        }

        public Task NewRecord()
        {
            Task retVal = null;

            try
            {
                // Only builds an empty local Task; nothing is sent until SaveRecord is called with
                // newRecord true.
                retVal = new Task();
            }
            catch (Google.GoogleApiException e)
            {
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    retVal = null;
                }
                else
                    throw e;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception creating a new record", GMError.GF_Error_400Misc, e.Message);
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Searches every task list returned by one list call, one Get per list, and stops at the
        /// first match, whose list DeleteRecord then uses. The field masks keep each response down
        /// to ids.
        /// </summary>
        public bool RecordExists(string recordID)
        {
            bool    bFound = false;

            try
            {
                TasklistsResource.ListRequest req = service.Tasklists.List();
                // The field mask keeps the list response to ids only, which is all the per-list
                // Get needs.
                req.Fields = "items(id)";

                TaskLists folders = req.Execute();

                foreach (TaskList aFolder in folders.Items)
                {
                    TasksResource.GetRequest    req2 = service.Tasks.Get(aFolder.Id, recordID);
                    req2.Fields = "id";
                    Task task = null;

                    try
                    {
                        task = req2.Execute();
                        // The id comparison guards against a response that carries a different
                        // task than the one asked for.
                        if (task != null && (task.Id == recordID))
                        {
                            bFound = true;
                            m_strFoundFolderId = aFolder.Id;
                            break;
                        }
                    }
                    catch (Exception) 
                    {
                        // this is necesssary to catch the 404 that can be generated on the above execute call since record might not be found
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only when the initial list call or its loop fails; the per-task lookups
                // have their own catch.
                lastError.SetError("Exception while testing for record existence", GMError.GF_Error_400Misc, e.Message);
                return false;
            }

            return bFound;
        }

        /// <summary>
        /// Deletes from the list in which RecordExists last found a task. A 404 counts as success,
        /// so deleting a task that is already gone still returns true. Other API errors are
        /// rethrown. Anything else goes to lastError and returns false.
        /// </summary>
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            bool    bRetVal = false;  

            try
            {
                // Call RecordExists for this same recordID first; otherwise the delete goes to
                // whichever list an earlier match, or none, left in the field.
                service.Tasks.Delete(m_strFoundFolderId, recordID).Execute();

                bRetVal = true;
            }
            catch (Google.GoogleApiException e)
            {
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    bRetVal = true;
                }
                else
                    throw e;
            }
            catch (Exception e)
            {
                lastError.SetError("Exception deleting a record", GMError.GF_Error_400Misc, e.Message);
            }

            return bRetVal;
        }

        public string SaveRecord(Task task, string optParams, bool newRecord)
        {
            string   strRetVal = "!!ERROR!!";

            try
            {
                Task newTask = null;
                if (newRecord)
                {
                    // An insert goes into the current list, and the service assigns the new task's
                    // id.
                    newTask = service.Tasks.Insert(task, m_currentFolder.Id).Execute();
                }
                else
                {
                    // An update sends the whole Task to the id it carries, so the task must come
                    // from OpenRecord or an earlier save in the same current list.
                    newTask = service.Tasks.Update(task, m_currentFolder.Id, task.Id).Execute();
                }

                if (newTask != null)
                {
                    // The returned id is the result, and the server's copy of the task becomes
                    // m_currentTask.
                    strRetVal = newTask.Id;
                    m_currentTask = newTask;
                }
                else
                {
                    lastError.SetError("Failed to create or update task", (int)GMErrCodes.ERR_GOOGLE_API, "");
                    strRetVal = "!!ERROR!!";
                }
            }
            catch (Exception e)
            {
                // Exceptions, including a null current folder, leave the "!!ERROR!!" marker set at
                // the start as the result.
                lastError.SetError("Exception saving the record", GMError.GF_Error_400Misc, e.Message);
            }

            return strRetVal;
        }

        public bool SetFieldData(Task task, string field, string value)
        {
            bool    bRetVal = true;

            try
            {
                // Names are matched case-insensitively. The read-only names record
                // ERR_TASK_FIELD_READONLY in lastError, yet the return value stays true; only an
                // unknown name or an exception gives false.
                switch (field.ToLower())
                {
                    case "etag":
                        task.ETag = value;
                        break;

                    case "id":
                    case "resourcename":
                        lastError.SetError("This field is read-only.", (int)GMErrCodes.ERR_TASK_FIELD_READONLY, field);
                        break;

                    case "completed":
                    case "datecompleted":
                        // An empty value leaves Completed unchanged, so this path cannot clear a
                        // completion time. Other text is stored verbatim as the timestamp string.
                        if (value != "")
                        {
                            task.Completed = value;
                        }
                        break;

                    case "completedraw":
                        if (value != "")
                        {
                            task.Completed = value;
                        }
                        break;

                    case "deleted":
                        // Convert.ToBoolean accepts "true" or "false" in any case; other text
                        // throws FormatException, which the catch below turns into false.
                        if (value != "")
                            task.Deleted = (Convert.ToBoolean(value));
                        break;

                    case "datedue":
                    case "due":
                        if (value != "")
                            task.Due = value;
                        break;

                    case "dueraw":
                        if (value != "")
                            task.Due = value;
                        break;

                    case "hidden":
                        if (value != "")
                            task.Hidden = Convert.ToBoolean(value);
                        break;

                    case "kind":
                        lastError.SetError("This field is read-only.", (int)GMErrCodes.ERR_TASK_FIELD_READONLY, field);
                        break;

                    case "links":
                        lastError.SetError("This field is read-only.", (int)GMErrCodes.ERR_TASK_FIELD_READONLY, field);
                        break;

                    case "body":
                    case "notes":
                        // Notes and Title are assigned even when the value is empty, so these two
                        // fields can be cleared.
                        task.Notes = value;
                        break;

                    case "position":
                        lastError.SetError("This field is read-only.", (int)GMErrCodes.ERR_TASK_FIELD_READONLY, field);
                        break;

                    case "selflink":
                        if (value != "")
                            task.SelfLink = value;
                        break;

                    case "status":
                        // Any value other than "completed" (in any case) becomes "needsAction";
                        // for example, "Done" yields "needsAction".
                        if (value.ToLower() == "completed")
                            task.Status = "completed";
                        else
                            task.Status = "needsAction";
                        break;

                    case "title":
                        task.Title = value;
                        break;

                    case "updated":
                        if (value != "")
                            task.Updated = value;
                        break;

                    case "updatedraw":
                        if (value != "")
                            task.Updated = value;
                        break;

                    default:
                        lastError.SetError("Invalid field name specified.", (int)GMErrCodes.ERR_INVALID_METH_PARAM, field);
                        bRetVal = false;
                        break;
                }
            }
            catch (Exception e) 
            {
                lastError.SetError("Exception setting field data", GMError.GF_Error_400Misc, e.Message);
                bRetVal = false;
            }
            return bRetVal;
        }

        public string GetFieldData(Task task, string field)
        {
            string strRetVal = "";

            try
            {
                // Names are matched case-insensitively, and several aliases map to one property,
                // such as "body" and "notes".
                switch (field.ToLower())
                {
                    case "etag":
                        strRetVal = task.ETag;
                        break;

                    case "id":
                    case "resourcename":
                        strRetVal = task.Id;
                        break;

                    case "completed":
                    case "datecompleted":
                        // The date variants reformat the stored RFC 3339 text through
                        // DateTime.Parse and ToString. The output depends on the machine's time
                        // zone and culture, and the "raw" variants return the stored string
                        // instead.
                        if (task.Completed != null)
                        {
                            DateTime dt = GMTask.FromRfc3339String(task.Completed);
                            strRetVal = dt.ToString();
                        }
                        break;

                    case "completedraw":
                        // The stored RFC 3339 text, as the setter takes it.
                        strRetVal = task.Completed ?? "";
                        break;

                    case "deleted":
                        // A missing Deleted flag reads as "false"; the value is always rendered in
                        // lower case.
                        strRetVal = task.Deleted.GetValueOrDefault() ? "true" : "false";
                        break;

                    case "datedue":
                    case "due":
                        if (task.Due != null)
                        {
                            DateTime dt = GMTask.FromRfc3339String(task.Due);
                            strRetVal = dt.ToString();
                        }
                        break;

                    case "dueraw":
                        // The stored RFC 3339 text, as the setter takes it.
                        strRetVal = task.Due ?? "";
                        break;

                    case "hidden":
                        strRetVal = task.Hidden.GetValueOrDefault() ? "true" : "false";
                        break;

                    case "kind":
                        strRetVal = task.Kind;
                        break;

                    case "links":
                        if (task.Links != null && task.Links.Count > 0)
                        {
                            // Links are joined with '\n'; for example, two links A and B give
                            // "A\nB". A null entry after the first adds only its separator.
                            strRetVal = task.Links[0].Link;
                            for (int i = 1; i < task.Links.Count; i++)
                            {
                                strRetVal += '\n';
                                strRetVal += task.Links[i]?.Link;
                            }
                        }
                        break;

                    case "body":
                    case "notes":
                        strRetVal = task.Notes;
                        break;

                    case "parent":
                        // Parent has no case in SetFieldData, so it can only be read here.
                        strRetVal = task.Parent;
                        break;

                    case "position":
                        strRetVal = task.Position;
                        break;

                    case "selflink":
                        strRetVal = task.SelfLink;
                        break;

                    case "status":
                        strRetVal = task.Status;
                        break;

                    case "title":
                        strRetVal = task.Title;
                        break;

                    case "updated":
                    case "modified":
                    case "dateupdated":
                        if (task.Updated != null)
                        {
                            DateTime dt = GMTask.FromRfc3339String(task.Updated);
                            strRetVal = dt.ToString();
                        }
                        break;

                    case "updatedraw":
                        // The stored RFC 3339 text, as the setter takes it.
                        strRetVal = task.Updated ?? "";
                        break;

                    default:
                        {
                            lastError.SetError("Invalid field name specified.", (int)GMErrCodes.ERR_INVALID_METH_PARAM, field);
                            // An unknown name returns "" with the error recorded, while an
                            // exception returns "!!ERROR!!".
                            strRetVal = "";
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                lastError.SetError("Exception setting field data", GMError.GF_Error_400Misc, e.Message);
                strRetVal = "!!ERROR!!";
            }

            return strRetVal;
        }


        #region UTILITIES
        public static DateTime FromRfc3339String(string dateString)
        {
            // DateTime.Parse reads the text using the current culture and throws FormatException
            // on text it cannot parse; GetFieldData turns that exception into "!!ERROR!!".
            return DateTime.Parse(dateString);
        }
        #endregion UTILITIES
    }
}
