/*
 * Wraps the Google People API so callers can work with contact groups and contacts through plain
 * strings. SetService must run first, because every request goes through the one service it
 * builds. Group and person lists follow page tokens until the server sends none, and group members
 * are fetched in batches. Person fields are read and written by case-insensitive names through two
 * large dispatchers, which hand multi-entry fields to typed helpers. Instance state is shared
 * across calls: the current folder, the current person and lastError. Some methods rethrow
 * exceptions, while others record them in lastError and return false, null or the "!!ERROR!!"
 * marker.
 */
using System;
using System.Collections.Generic;
using Google.Apis.Auth.OAuth2;
using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.Download;
using Google.Apis.Requests;
using Google.Apis.Drive.v3.Data;
using System.Net.Mime;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace DaldaLio
{
    /// <summary>
    /// Holds one People API service together with the current folder, the current person and the
    /// last error. Successive calls read and overwrite these fields, so the result of one call can
    /// depend on which calls ran before it.
    /// </summary>
    class GMContact
    {
        /// <summary>
        /// Methods that catch their own exceptions report the reason here through SetError, so
        /// after a false, null, "" or "!!ERROR!!" result the caller should look here. Nothing in
        /// this class clears it, so an earlier message can still be present after a later call
        /// succeeds.
        /// </summary>
        public GMError lastError;
        /// <summary>
        /// Null until SetService receives credentials. Every API method uses it without a null
        /// check, so calling one first throws, and methods that rethrow pass that exception
        /// straight to the caller.
        /// </summary>
        PeopleServiceService service;
        /// <summary>
        /// Built once per instance from the current user's desktop folder plus a fixed relative
        /// path, and opened only when StartLog attaches the file listener.
        /// </summary>
        private string m_strLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                                     + "\\GARNOVIO\\GMANIPULATOR\\"
                                     + "LogFile_DaldaLio.txt";
        /// <summary>
        /// Read mask sent as PersonFields on every full fetch: all connections, group members in
        /// batches, a single record, and the refetch after a save. A field that is not listed here
        /// comes back null, and GetFieldData then returns "" for it.
        /// </summary>
        private static string PersonFieldsMask = "addresses,ageRanges,biographies,birthdays,braggingRights,coverPhotos," +
            "emailAddresses,events,genders,imClients,interests,locales,memberships,metadata,names,nicknames,occupations," +
            "organizations,phoneNumbers,photos,relations,relationshipInterests,relationshipStatuses,residences," +
            "skills,taglines,urls,userDefined";
        /// <summary>
        /// Update mask sent with UpdateContact, and only the fields listed here are written. Age
        /// ranges, photos, relationship interests, relationship statuses and taglines are absent,
        /// so values that SetFieldData puts into those fields are not sent when an existing record
        /// is updated.
        /// </summary>
        private static string UpdatePersonFieldsMask = "addresses,biographies,birthdays,braggingRights,emailAddresses,events," +
            "genders,imClients,interests,locales,names,nicknames,occupations,organizations,phoneNumbers,relations," +
            "residences,skills,urls,userDefined";
        private ContactGroup m_currentFolderParent;
        /// <summary>
        /// Replaced by OpenFolder and by NewFolder when they succeed, and returned by
        /// GetCurrentFolder; a failed open or create leaves the previous value in place.
        /// </summary>
        public ContactGroup m_currentFolder;
        /// <summary>
        /// Replaced by OpenRecord, and by SaveRecord with the server's copy of the saved contact,
        /// then replaced again by the full refetch after a group assignment.
        /// </summary>
        public Person m_currentPerson;
        /// <summary>
        /// Read by WriteLog on every call, so switching it off silences logging without detaching
        /// the file listener.
        /// </summary>
        public bool m_bLogging;
        /// <summary>
        /// Makes no request. The service stays null until SetService is called, and lastError
        /// starts as a fresh object so that every method can call SetError on it without a null
        /// check.
        /// </summary>
        public GMContact()
        {
            service = null;
            lastError = new GMError();
        }
        /// <summary>
        /// Turns logging on and attaches the file listener under the name "BRAVAZA Logger". The name
        /// check keeps a second call from adding a duplicate listener that would write every line
        /// twice.
        /// </summary>
        public void StartLog()
        {
            bool logFound;

            m_bLogging = true;
            // The name search and the add both run only when Trace already has at least one
            // listener, as it does while the default listener is still registered.
            if (Trace.Listeners.Count > 0)
            {
                // Check if the Listeners list already has the log-file
                // logger active - this should only be permitted once while running
                logFound = false;
                for (int i = 0; i < Trace.Listeners.Count; i++)
                {
                    if (Trace.Listeners[i].Name == "BRAVAZA Logger")
                    {
                        logFound = true;
                        break;
                    }
                }
                if (!logFound)
                {
                    // The listener writes to m_strLogFile. AutoFlush pushes each WriteLine to the
                    // file at once, so entries are not lost in a buffer if the process ends. Trace
                    // listeners are shared by the whole process, so other Trace output goes to
                    // this file as well.
                    Trace.Listeners.Add(new TextWriterTraceListener(m_strLogFile, "BRAVAZA Logger"));
                    Trace.AutoFlush = true;
                }
            }
            // Written after m_bLogging is set; WriteLog drops anything it receives while the flag
            // is false.
            WriteLog("Starting Contacts logging");
        }
        public void StopLog()
        {
            // The stop message is written before the flag is cleared, because WriteLog returns
            // early once it is false. The listener stays attached, so a later StartLog finds it by
            // name and does not add a second one.
            WriteLog("Stopping Contacts logging");
            m_bLogging = false;
        }
        public void WriteLog(string contents)
        {
            // Returns silently while logging is off, so callers can log without checking the flag
            // themselves.
            if (!m_bLogging)
                return;
            // The entry is written one indent level deeper than other Trace output, and the level
            // is restored at once. The text already ends in "\r\n" and WriteLine adds another line
            // break, so each entry is followed by a blank line. The time stamp uses DateTime.Now
            // in the current culture's format.
            Trace.Indent();
            Trace.WriteLine(String.Format("{0} - {1}\r\n", DateTime.Now.ToString(), contents));
            Trace.Unindent();
            Trace.Flush();
        }
        /// <summary>
        /// Builds or clears the service that every other request uses. It returns true for both
        /// null and real credentials, and any exception from building the client goes to the
        /// caller.
        /// </summary>
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                if (credentials == null)
                {
                    // Null credentials drop the service, so later API calls fail until SetService
                    // is called again with credentials.
                    service = null;
                    return true;
                }
                // The credentials act as the HTTP client initializer, so each request is
                // authorized with them and carries AppName as the application name.
                service = new PeopleServiceService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName,
                });
                if (service == null)
                    return false;
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns every contact group of the account, or throws. The list from the first response
        /// is the one extended with later pages and returned.
        /// </summary>
        public IList<ContactGroup> GetFolderList()
        {
            IList<ContactGroup> groups = null;

            try
            {
                var request = service.ContactGroups.List();

                var response = request.Execute();
                groups = response.ContactGroups;
                if (response.NextPageToken != null)
                {
                    while (response.NextPageToken != null)
                    {
                        // The same request object is reused, so only PageToken changes between
                        // pages. For example, three pages of two groups each give a list of six
                        // groups, in page order.
                        request.PageToken = response.NextPageToken;
                        response = request.Execute();
                        foreach (var grp in response.ContactGroups)
                        {
                            groups.Add(grp);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return groups;
        }

        /// <summary>
        /// Returns all connections of the authorized account with the full read mask, following
        /// page tokens the same way GetFolderList does. Errors go to the caller.
        /// </summary>
        public List<Person> GetAllRecords()
        {
            List<Person> records = null;

            try
            {
                // "people/me" is the API's resource name for the authorized user, so this lists
                // that account's own contacts.
                PeopleResource.ConnectionsResource.ListRequest listReq = new PeopleResource.ConnectionsResource.ListRequest(service, "people/me");
                listReq.PersonFields = PersonFieldsMask;
                ListConnectionsResponse listResponse = listReq.Execute();
                records = listResponse.Connections as List<Person>;
                while (listResponse.NextPageToken != null)
                {
                    // Each further page is fetched with the same request and only a new PageToken,
                    // and its people are appended after those already collected.
                    listReq.PageToken = listResponse.NextPageToken;
                    listResponse = listReq.Execute();
                    foreach (Person person in listResponse.Connections)
                    {
                        records.Add(person);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return records;
        }

        /// <summary>
        /// Gets the group's member resource names, then fetches the full persons in batches of 50.
        /// It returns null when the group has no members, and it throws on any API error.
        /// </summary>
        public List<Person> GetRecordList(ContactGroup group)
        {
            List<Person> records = null;

            try
            {
                // The count is read fresh from the server, because the group object passed in may
                // be a cached copy from the folder list taken before members were added.
                var actualCount = GetCount(group);

                var getreq = service.ContactGroups.Get(group.ResourceName);
                getreq.Fields = "";
                // MaxMembers limits how many member names the group response carries, so it is set
                // from the live count to include every member in one response.
                getreq.MaxMembers = actualCount;
                var response = getreq.Execute();

                // Null, not an empty list, tells the caller that the group has no members.
                if (response.MemberResourceNames == null || response.MemberCount == 0)
                    return null;
                records = new List<Person>();
                // From here actualCount is the number of names still to fetch, and m is the index
                // of the first name in the current batch.
                IList<string> people = response.MemberResourceNames;
                actualCount = people.Count;
                List<string> batch = new List<string>(50);
                int m = 0;
                // Worked example with 120 members: the passes take indexes 0–49, 50–99 and
                // 100–119, while actualCount goes 120, 70, 20 and then -30, which ends the loop.
                // The i < actualCount test stops the last pass at the remaining count, so i+m
                // stays inside the list.
                do
                {
                    for (int i = 0; i < 50; i++)
                    {
                        if ((i < actualCount) && (people[i + m] != null))
                            batch.Add(people[i + m]);
                    }
                    // Repeatable lets the client library send each name as its own resourceNames
                    // query parameter in one batchGet request.
                    Repeatable<string> resourceNames = new Repeatable<string>(batch);
                    var request = service.People.GetBatchGet();
                    request.ResourceNames = resourceNames;
                    request.PersonFields = PersonFieldsMask;
                    var resp = request.Execute();
                    // Results are appended in the order batchGet returns them, each reply carrying
                    // the person fetched with the full read mask.
                    foreach (var pResp in resp.Responses)
                    {
                        records.Add(pResp.Person);
                    }
                    // Cleared so that the next pass sends only its own 50 names.
                    batch.Clear();
                    m += 50;
                    actualCount -= 50;
                } while (actualCount > 0);
            }
            catch (Exception)
            {
                throw;
            }
            return records;
        }

        /// <summary>
        /// Asks the server for the group's current member count. A group that is not found counts
        /// as 0 instead of throwing, a missing count also reads as 0, and other API errors are
        /// rethrown.
        /// </summary>
        public int GetCount(ContactGroup group)
        {
            int nCount = -1;

            try
            {
                try
                {
                    var response = service.ContactGroups.Get(group.ResourceName).Execute();
                    nCount = response.MemberCount ?? 0;
                }
                catch (Google.GoogleApiException apiExp)
                {
                    // NotFound is the only status that becomes 0; any other failure reaches the
                    // caller, including the call from GetRecordList.
                    if (apiExp.HttpStatusCode == HttpStatusCode.NotFound)
                        nCount = 0;
                    else
                        throw (apiExp);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return nCount;
        }

        /// <summary>
        /// Reads one property from the ContactGroup object passed in, without any request. Names
        /// are case-insensitive and have aliases: "id" for resourcename, "metadatadeleted" for
        /// deleted, and "metadataupdatetime" for updated.
        /// </summary>
        public string GetFolderProperty(ContactGroup folder, string propName)
        {
            string propVal = "";

            try
            {
                // This has to be the ugliest switch statement I've ever written.
                // There's just no way around it with this API.
                switch (propName.ToLower())
                {
                    case "etag":
                        propVal = folder.ETag;
                        break;
                    case "name":
                        propVal = folder.Name;
                        break;
                    case "resourcename":
                    case "id":
                        propVal = folder.ResourceName;
                        break;
                    case "formattedname":
                        propVal = folder.FormattedName;
                        break;
                    case "grouptype":
                        propVal = folder.GroupType;
                        break;
                    case "membercount":
                        // An absent count gives "" instead of "0", so the caller can tell an
                        // unknown count from an empty group.
                        propVal = folder.MemberCount.HasValue ? folder.MemberCount.Value.ToString() : "";
                        break;
                    case "memberresourcenames":
                        // Example: members "people/c1" and "people/c2" give
                        // "people/c1\r\npeople/c2". A null or empty list leaves "".
                        if (folder.MemberResourceNames != null && folder.MemberResourceNames.Count > 0)
                        {
                            propVal = folder.MemberResourceNames[0];
                            for (int i = 1; i < folder.MemberResourceNames.Count; i++)
                            {
                                propVal += "\r\n";
                                propVal += folder.MemberResourceNames[i];
                            }
                        }
                        break;
                    case "deleted":
                    case "metadatadeleted":
                        // A missing Deleted flag reads as "false".
                        propVal = folder.Metadata.Deleted.GetValueOrDefault() ? "true" : "false";
                        break;
                    case "updated":
                    case "metadataupdatetime":
                        // Converted with the value's own ToString, so the text form follows the
                        // type the client library uses for UpdateTime.
                        propVal = folder.Metadata.UpdateTime.ToString();
                        break;
                    default:
                        // The bad name is recorded with the error, and the "!!ERROR!!" marker lets
                        // the caller tell this case from a property that is just empty.
                        lastError.SetError("Invalid folder property name specified",
                                           PCGMErrorCode.ERR_INVALIDDATANAME, propName);
                        propVal = "!!ERROR!!";
                        break;
                }
            }
            catch (Google.GoogleApiException gex)
            {
                if (gex.HttpStatusCode == HttpStatusCode.NotFound)
                    propVal = "";
                else
                    throw (gex);
            }
            catch (Exception)
            {
                throw;
            }
            return propVal;
        }

        /// <summary>
        /// Fetches a group by its resource name, such as "contactGroups/abc". A group that is not
        /// found returns null and leaves m_currentFolder as it was. Other API errors are rethrown.
        /// </summary>
        public ContactGroup OpenFolder(string folderID)
        {
            ContactGroup cntGroup = null;

            try
            {
                var request = service.ContactGroups.Get(folderID);
                cntGroup = request.Execute();
                // Set only after Execute returns, so a failed request never replaces the current
                // folder.
                m_currentFolder = cntGroup;
            }
            catch (Google.GoogleApiException gex)
            {
                if (gex.HttpStatusCode == HttpStatusCode.NotFound)
                    cntGroup = null;
                else
                    throw (gex);
            }
            catch (Exception)
            {
                throw;
            }
            return cntGroup;
        }

        public bool ClearDeletedRecords()
        {
            bool bResult = false;

            try
            {
                //The API won't clear a Trash folder.
                return true;
            }
            catch (Google.GoogleApiException gex)
            {
                if (gex.HttpStatusCode == HttpStatusCode.NotFound)
                    lastError.SetError("Could not locate the TRASH label for clearing.",
                                       PCGMErrorCode.ERR_INFOLDERNOTFOUND, "");
                else
                    lastError.SetError("Unknown error from Google API:", PCGMErrorCode.ERR_UNKNOWNERROR, gex.Message);
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Creates a group that has only a name. It returns true on success and false on any
        /// exception, with the message in lastError.
        /// </summary>
        public bool NewFolder(ContactGroup folder, string folderName)
        {
            bool bResult = false;
            try
            {
                m_currentFolderParent = folder; // save for later
                // Setup request data
                ContactGroup newFolder = new ContactGroup();
                newFolder.Name = folderName;

                CreateContactGroupRequest request = new CreateContactGroupRequest();
                request.ContactGroup = newFolder;
                // Create the new contact group:
                var req = service.ContactGroups.Create(request);
                // The server's copy, which carries the new resource name, becomes m_currentFolder,
                // so it can be passed to SaveRecord as the parent right away. On failure the
                // previous current folder stays.
                m_currentFolder = req.Execute();
                bResult = true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new folder", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
            }
            return bResult;
        }

        /// <summary>
        /// Gives null, with an error recorded, until OpenFolder or NewFolder has succeeded at least
        /// once.
        /// </summary>
        public ContactGroup GetCurrentFolder()
        {
            if (m_currentFolder == null)
            {
                lastError.SetError("No current label folder in memory.", PCGMErrorCode.ERR_UNKNOWNERROR, "");
                return null;
            }
            return m_currentFolder;
        }

        /// <summary>
        /// Fetches a person with the full field mask into m_currentPerson. If the call throws, null
        /// is returned, m_currentPerson is left unchanged, and the reason is in lastError.
        /// </summary>
        public Person OpenRecord(string personID)
        {
            try
            {
                // personID is a person resource name such as "people/c123", and the full read mask
                // is requested so every field can be read afterwards.
                var req = service.People.Get(personID);
                req.PersonFields = PersonFieldsMask;
                m_currentPerson = req.Execute();
                // Here the request succeeded but returned nothing, so m_currentPerson has already
                // been set to null and null is returned.
                if (m_currentPerson == null)
                    lastError.SetError("No event found with that record ID", PCGMErrorCode.ERR_UNKNOWNERROR, "");
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception opening the record", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
                return null;
            }
            return m_currentPerson;
        }

        /// <summary>
        /// Makes an empty Person in memory only. Nothing reaches the server until it is filled
        /// through SetFieldData and passed to SaveRecord with newRecord set to true.
        /// </summary>
        public Person NewRecord()
        {
            Person cntct = null;
            try
            {
                cntct = new Person();
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new record", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
                return null;
            }
            return cntct;
        }

        /// <summary>
        /// Checks existence with a light fetch that asks only for names, and returns true only when
        /// the returned ResourceName equals recordID exactly.
        /// </summary>
        public bool RecordExists(string recordID)
        {
            bool bResult = false;

            try
            {
                // The outer catch only sees failures that happen while the request is built;
                // failures of the request itself are handled by the inner catch.
                var request = service.People.Get(recordID);
                request.PersonFields = "names";
                Person rec = null;
                try
                {
                    // Every exception from the request is swallowed by the empty catch below. Not
                    // found, network failures and authorization failures therefore all give false,
                    // and none of them sets lastError.
                    rec = request.Execute();
                    if (rec != null)
                    {
                        if (rec.ResourceName == recordID)
                            bResult = true;
                    }

                }
                catch (Exception)
                {
                    ;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception while testing for record existence", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
                return false;
            }

            return bResult;
        }

        /// <summary>
        /// Deletes the contact with deleteContact. It returns true once the request completes, and
        /// false on any exception, with the message in lastError.
        /// </summary>
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            bool bResult = false;

            try
            {
                var request = service.People.DeleteContact(recordID);
                request.Execute();

                bResult = true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception deleting a record", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
            }

            return bResult;
        }

        /// <summary>
        /// Creates or updates a contact, then makes sure it is a member of the parent group. It
        /// returns the saved resource name, or "!!ERROR!!" when the save fails.
        /// </summary>
        public string SaveRecord(Person cntct, ContactGroup parent, string optParams, bool newRecord)
        {
            string result = "!!ERROR!!";

            try
            {
                Person cnt = null;
                if (newRecord)
                {
                    // Create sends the whole Person. The server assigns the resource name, which
                    // is read from the returned copy.
                    var req = service.People.CreateContact(cntct);
                    cnt = req.Execute();
                }
                else
                {
                    // The update targets cntct.ResourceName, so the Person must come from
                    // OpenRecord, GetRecordList or an earlier save. A Person from NewRecord has no
                    // resource name.
                    var req = service.People.UpdateContact(cntct, cntct.ResourceName);
                    req.UpdatePersonFields = UpdatePersonFieldsMask;
                    cnt = req.Execute();
                }
                if (cnt != null)
                {
                    // The result is set before the membership step. If that step throws, the catch
                    // records the error, but the method still returns this resource name.
                    result = cnt.ResourceName;
                    m_currentPerson = cnt;
                    // Check if the parent is listed in the memberships, and if not,
                    // assign the person to it.
                    string grpName = parent.ResourceName;
                    // Example: "contactGroups/abc123" becomes "abc123", the form that memberships
                    // use for ContactGroupId.
                    grpName = grpName.Replace("contactGroups/", "");
                    bool bAlreadyMember = false;
                    // Every membership is scanned; entries that are domain memberships have no
                    // ContactGroupMembership and are skipped by the null check.
                    foreach (var membership in m_currentPerson.Memberships)
                    {
                        if ((membership.ContactGroupMembership != null) && (membership.ContactGroupMembership.ContactGroupId == grpName))
                            bAlreadyMember = true;
                    }
                    // The modify call is made only when the group is missing from the memberships,
                    // so saving an existing member sends no second request.
                    if (!bAlreadyMember)
                    {
                        ModifyContactGroupMembersRequest body = new ModifyContactGroupMembersRequest();
                        body.ResourceNamesToAdd = new List<string>() { m_currentPerson.ResourceName };
                        var req = service.ContactGroups.Members.Modify(body, parent.ResourceName);
                        var resp = req.Execute();
                        // The server lists any names it could not add in NotFoundResourceNames;
                        // when that list is null, the person was added.
                        if ((resp != null) && (resp.NotFoundResourceNames == null))
                        {
                            // Assignment happened
                            System.Threading.Thread.Sleep(1000);    // so the add gets soaked in
                            // The refetch with the full mask makes m_currentPerson the server's
                            // copy after the modify call, not the copy returned before it.
                            var preq = service.People.Get(m_currentPerson.ResourceName);
                            preq.PersonFields = PersonFieldsMask;
                            m_currentPerson = preq.Execute();
                        }
                    }
                }
                else
                {
                    // Create or update returned null. The result stays "!!ERROR!!" and
                    // m_currentPerson is not touched.
                    lastError.SetError("Failed to create or update contact", PCGMErrorCode.ERR_INFOLDERNOTFOUND, "");
                    result = "!!ERROR!!";
                }

            }
            catch (Exception ex)
            {
                lastError.SetError("Exception saving the record", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Edits one field of the IM entry whose Type matches type case-insensitively, taking the
        /// first match in list order. With no match it makes a new entry of that type. The edited
        /// entry always ends up last in the list.
        /// </summary>
        private bool SetImClients(ref IList<ImClient> ims, string field, string value, string type)
        {
            bool bResult = true;
            try
            {
                ImClient imClient = null;
                int nIndex = -1;
                if (ims.Count == 0)
                {
                    imClient = new ImClient();
                    imClient.Type = type;
                }
                else
                {
                    foreach (var im in ims)
                    {
                        if ((im.Type != null) && (im.Type.ToLower() == type.ToLower()))
                        {
                            imClient = im;
                            nIndex = ims.IndexOf(im);
                            break;
                        }
                    }
                    if (imClient == null)
                    {
                        imClient = new ImClient();
                        imClient.Type = type;
                    }
                }
                // Field names are compared in lower case, and an unknown name returns false before
                // the list is changed.
                switch (field.ToLower())
                {
                    case "improtocolformatted":
                        imClient.FormattedProtocol = value;
                        break;
                    case "imprimary":
                        // A new entry has no metadata yet.
                        if (imClient.Metadata == null)
                        {
                            imClient.Metadata = new FieldMetadata();
                        }
                        // Convert.ToBoolean accepts "true" or "false" in any letter case. Other
                        // text throws a FormatException, which is rethrown here and turned into a
                        // false result by SetFieldData.
                        imClient.Metadata.Primary = Convert.ToBoolean(value);
                        break;
                    case "improtocol":
                        imClient.Protocol = value;
                        break;
                    case "imusername":
                        imClient.Username = value;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return false;
                }
                // Example: with [home, work], editing "home" does RemoveAt(0) and then Add, giving
                // [work, home]. A new entry is simply appended.
                if (nIndex < 0)
                {
                    ims.Add(imClient);
                }
                else
                {
                    ims.RemoveAt(nIndex);
                    ims.Add(imClient);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }
        /// <summary>
        /// Edits one part of the address whose Type matches type, or adds a new address of that
        /// type, then rebuilds the formatted text. It returns false for an unknown field name.
        /// </summary>
        bool SetAddress(ref IList<Address> addrs, string field, string value, string type)
        {
            bool bResult = true;

            try
            {
                Address addr = null;
                int nIndex = -1;
                if (addrs.Count == 0)
                {
                    addr = new Address();
                    addr.Type = type;
                }
                else
                {
                    foreach (var address in addrs)
                    {
                        // An address without a Type counts as "work", so editing "work" changes
                        // that entry instead of adding a second work address. The first entry in
                        // list order that matches wins.
                        if ((address.Type == null) && (type.ToLower() == "work"))
                        {
                            addr = address;
                            nIndex = addrs.IndexOf(address);
                            break;
                        }
                        if ((address.Type != null) && (address.Type.ToLower() == type.ToLower()))
                        {
                            addr = address;
                            nIndex = addrs.IndexOf(address);
                            break;
                        }
                    }
                    if (addr == null)
                    {
                        addr = new Address();
                        addr.Type = type;
                    }
                }
                // The "addressformatted" names store nothing in this switch; their value is
                // applied to FormattedValue after it.
                switch (field.ToLower())
                {
                    case "addressstreet":
                        addr.StreetAddress = value;
                        break;
                    case "addresscity":
                        addr.City = value;
                        break;
                    case "addressregion":
                    case "addressstate":
                        addr.Region = value;
                        break;
                    case "addressextended":
                        addr.ExtendedAddress = value;
                        break;
                    case "addresszip":
                    case "addresspostalcode":
                        addr.PostalCode = value;
                        break;
                    case "addresscountry":
                        addr.Country = value;
                        break;
                    case "addresscountrycode":
                        addr.CountryCode = value;
                        break;
                    case "addresspobox":
                        addr.PoBox = value;
                        break;
                    case "addressformatted":
                    case "addressformattedvalue":
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return false;
                }
                // Example: street "1 Main St", extended "", city "Springfield", region "IL" and
                // zip "62701" give "1 Main St\nSpringfield, IL 62701". A non-empty extended line
                // is placed on its own line after the street. A formatted value that is set
                // directly is kept as given.
                string formattedValue = string.Format("{0}{1}\n{2}{3}{4}",
                                         addr.StreetAddress,
                                         (!string.IsNullOrEmpty(addr.ExtendedAddress) ? "\n" + addr.ExtendedAddress : ""),
                                         addr.City,
                                         ", " + addr.Region,
                                         " " + addr.PostalCode);
                // Every write of any other part rebuilds FormattedValue from the parts, which
                // replaces any text set directly before. Country, country code and PO box are not
                // part of the rebuilt text.
                addr.FormattedValue = field.ToLower().StartsWith("addressformatted") ? value : formattedValue;
                // Same replace-and-append rule as the IM entries: the edited address is removed
                // from its position and added at the end.
                if (nIndex < 0)
                {
                    addrs.Add(addr);
                }
                else
                {
                    addrs.RemoveAt(nIndex);
                    addrs.Add(addr);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Always edits the first Name, or a new one when the list is empty; type is ignored. It
        /// returns false for an unknown field name.
        /// </summary>
        bool SetName(ref IList<Name> names, string field, string value, string type)
        {
            bool bResult = true;

            try
            {
                Name name = null;
                if (names.Count == 0)
                {
                    name = new Name();
                }
                else
                {
                    name = names[0];
                }
                switch (field.ToLower())
                {
                    case "displayname":
                        // The display name is copied into UnstructuredName, so both hold the same
                        // text after this write.
                        name.DisplayName = value;
                        name.UnstructuredName = value;
                        break;
                    case "displaynamelastfirst":
                        name.DisplayNameLastFirst = value;
                        break;
                    case "familyname":
                        name.FamilyName = value;
                        break;
                    case "givenname":
                        name.GivenName = value;
                        break;
                    case "prefix":
                        name.HonorificPrefix = value;
                        break;
                    case "suffix":
                        name.HonorificSuffix = value;
                        break;
                    case "middlename":
                        name.MiddleName = value;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return false;
                }
                // The edited name is removed and added again. With a single name it stays at index
                // 0, which is the entry GetName reads.
                if (names.Count > 0)
                    names.RemoveAt(0);
                names.Add(name);
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }
        /// <summary>
        /// Edits one field of the organization whose Type matches type, or adds one, using the same
        /// matching and replace-and-append rules as SetAddress. It returns false for an unknown
        /// field.
        /// </summary>
        bool SetOrganization(ref IList<Organization> orgs, string field, string value, string type)
        {
            bool bResult = true;

            try
            {
                Organization org = null;
                int nIndex = -1;
                if (orgs.Count == 0)
                {
                    org = new Organization();
                    // An empty type gives a new organization the type "Work". The lookup compares
                    // types case-insensitively, so "work" finds it later.
                    org.Type = (type != "") ? type : "Work";
                }
                else
                {
                    foreach (var organization in orgs)
                    {
                        // As with addresses, an organization without a Type counts as "work", and
                        // the first match in list order wins.
                        if ((organization.Type == null) && (type.ToLower() == "work"))
                        {
                            org = organization;
                            nIndex = orgs.IndexOf(organization);
                            break;
                        }
                        if ((organization.Type != null) && (organization.Type.ToLower() == type.ToLower()))
                        {
                            org = organization;
                            nIndex = orgs.IndexOf(organization);
                            break;
                        }
                    }
                    if (org == null)
                    {
                        org = new Organization();
                        org.Type = (type != "") ? type : "Work";
                    }
                }
                switch (field.ToLower())
                {
                    case "organizationiscurrent":
                        // Parsed with Convert.ToBoolean, so only "true" or "false" in any case is
                        // accepted; other text throws and SetFieldData returns false.
                        org.Current = Convert.ToBoolean(value);
                        break;
                    case "organizationdepartment":
                        org.Department = value;
                        break;
                    case "organizationdomain":
                        org.Domain = value;
                        break;
                    case "organizationenddate":
                        Date ed = new Date();
                        // Example: "2019-07-01", parsed with the current culture, gives Year 2019,
                        // Month 7 and Day 1; the time of day is dropped. Text that cannot be
                        // parsed throws before EndDate is touched.
                        DateTime dted = Convert.ToDateTime(value);
                        ed.Day = dted.Day;
                        ed.Month = dted.Month;
                        ed.Year = dted.Year;
                        org.EndDate = ed;
                        break;
                    case "organizationjobdescription":
                        org.JobDescription = value;
                        break;
                    case "organizationlocation":
                        org.Location = value;
                        break;
                    case "organizationname":
                        org.Name = value;
                        break;
                    case "organizationstartdate":
                        Date sd = new Date();
                        // Same conversion as the end date: only the day, month and year of the
                        // parsed DateTime are kept.
                        DateTime dtsd = Convert.ToDateTime(value);
                        sd.Day = dtsd.Day;
                        sd.Month = dtsd.Month;
                        sd.Year = dtsd.Year;
                        org.StartDate = sd;
                        break;
                    case "organizationsymbol":
                        org.Symbol = value;
                        break;
                    case "organizationtitle":
                        org.Title = value;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return false;
                }
                // The edited organization is moved to the end, or appended when it is new.
                if (nIndex < 0)
                {
                    orgs.Add(org);
                }
                else
                {
                    orgs.RemoveAt(nIndex);
                    orgs.Add(org);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }
        /// <summary>
        /// Writes one field, named case-insensitively, into a Person in memory; nothing is sent
        /// until SaveRecord. The meaning of type depends on the field: the entry Type for
        /// multi-entry fields, ContentType for biographies, the key for userdefined, and unused for
        /// names and single-value fields. An empty value changes nothing and returns true, so ""
        /// cannot clear a field.
        /// </summary>
        public bool SetFieldData(Person cntct, string field, string value, string type)
        {
            bool bResult = true;

            try
            {
                IList<Address> lAddrs = null;
                IList<Name> lNames = null;
                IList<Organization> lOrgs = null;
                IList<ImClient> lImClients = null;

                // This is the ugliest switch statement I've ever written
                // There's no getting around it with this API.
                switch (field.ToLower())
                {
                    case "etag":
                        cntct.ETag = value;
                        break;
                    case "id":
                    case "resourcename":
                        // Only lastError records the refusal; bResult stays true and the Person is
                        // not changed.
                        lastError.SetError("This field is read-only.", PCGMErrorCode.ERR_READONLYDATA, field);
                        break;
                    case "addressstate":
                    case "addresspobox":
                    case "addressstreet":
                    case "addressregion":
                    case "addressextended":
                    case "addresscity":
                    case "addresszip":
                    case "addresscountry":
                    case "addresscountrycode":
                    case "addresspostalcode":
                    case "addressformatted":
                    case "addressformattedvalue":
                        if (value == "")
                            break;
                        // A new list is made when there is none, and it is attached only after the
                        // helper succeeds, so a rejected field name leaves Addresses null instead
                        // of an empty list.
                        if (cntct.Addresses == null)
                        {
                            lAddrs = new List<Address>();
                        }
                        else
                        {
                            lAddrs = cntct.Addresses;
                        }
                        bResult = SetAddress(ref lAddrs, field, value, type);
                        if (!bResult)
                            break;
                        // For an existing list the helper already edited it in place, so this
                        // assignment matters only when the list is new.
                        cntct.Addresses = lAddrs;
                        break;
                    case "agerange":
                    case "ageranges":
                        if (value == "")
                            break;

                        if (cntct.AgeRanges != null)
                        {
                            if (cntct.AgeRanges.Count == 0)
                            {
                                // Only the first age range is set; any further entries are left as
                                // they are.
                                cntct.AgeRanges.Add(new AgeRangeType() { AgeRange = value });
                            }
                            else
                            {
                                cntct.AgeRanges[0].AgeRange = value;
                            }
                        }
                        else
                        {
                            cntct.AgeRanges = new List<AgeRangeType>();
                            cntct.AgeRanges.Add(new AgeRangeType() { AgeRange = value });
                        }
                        break;
                    case "body":
                    case "biographies":
                        if (value == "")
                            break;
                        if (cntct.Biographies != null)
                        {
                            if (cntct.Biographies.Count == 0)
                            {
                                // type is stored as the biography's ContentType, and both are
                                // replaced on the first entry when one exists.
                                cntct.Biographies.Add(new Biography() { ContentType = type, Value = value });
                            }
                            else
                            {
                                cntct.Biographies[0].ContentType = type;
                                cntct.Biographies[0].Value = value;
                            }
                        }
                        else
                        {
                            cntct.Biographies = new List<Biography>();
                            cntct.Biographies.Add(new Biography() { ContentType = type, Value = value });
                        }
                        break;
                    case "birthday":
                        if (value == "")
                            break;
                        Date birthDate = null;
                        // The value is parsed before any list is touched, so a bad date throws
                        // with the Person unchanged. Example: "1985-04-12" stores Date 1985/4/12
                        // and keeps "1985-04-12" as Text; GetFieldData reads the Date back, not
                        // the Text.
                        DateTime dt = Convert.ToDateTime(value);
                        if (cntct.Birthdays != null)
                        {
                            if (cntct.Birthdays.Count == 0)
                            {
                                birthDate = new Date();
                                birthDate.Day = dt.Day;
                                birthDate.Month = dt.Month;
                                birthDate.Year = dt.Year;
                                cntct.Birthdays.Add(new Birthday() { Text = value, Date = birthDate });
                            }
                            else
                            {
                                birthDate = new Date();
                                birthDate.Day = dt.Day;
                                birthDate.Month = dt.Month;
                                birthDate.Year = dt.Year;
                                cntct.Birthdays[0].Text = value;
                                cntct.Birthdays[0].Date = birthDate;
                            }

                        }
                        else
                        {
                            cntct.Birthdays = new List<Birthday>();
                            birthDate = new Date();
                            birthDate.Day = dt.Day;
                            birthDate.Month = dt.Month;
                            birthDate.Year = dt.Year;
                            cntct.Birthdays.Add(new Birthday() { Date = birthDate, Text = value });
                        }
                        break;
                    case "braggingrights":
                        if (value == "")
                            break;
                        if (cntct.BraggingRights != null)
                        {
                            // Bragging rights are appended on every call and never replaced, so
                            // setting the same value twice gives two entries. Interests and
                            // locales behave the same way.
                            cntct.BraggingRights.Add(new BraggingRights() { Value = value });
                        }
                        else
                        {
                            cntct.BraggingRights = new List<BraggingRights>();
                            cntct.BraggingRights.Add(new BraggingRights() { Value = value });
                        }
                        break;
                    case "emailaddress":
                        if (value == "")
                            break;
                        if (cntct.EmailAddresses != null)
                        {
                            if (cntct.EmailAddresses.Count > 0)
                            {
                                EmailAddress email = null;
                                int nIndex = -1;
                                foreach (var addr in cntct.EmailAddresses)
                                {
                                    // An email without a Type counts as "work", and the first
                                    // match in list order is edited.
                                    if (addr.Type == null)
                                    {
                                        if (type.ToLower() == "work")
                                        {
                                            email = addr;
                                            nIndex = cntct.EmailAddresses.IndexOf(email);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (addr.Type.ToLower() == type.ToLower())
                                        {
                                            email = addr;
                                            nIndex = cntct.EmailAddresses.IndexOf(email);
                                            break;
                                        }
                                    }

                                }
                                if (email == null)
                                {
                                    email = new EmailAddress();
                                    email.Type = type;
                                }
                                // The matched entry keeps its other properties, gets the new
                                // value, and is moved to the end of the list.
                                email.Value = value;
                                if (nIndex >= 0)
                                {
                                    cntct.EmailAddresses.RemoveAt(nIndex);
                                }
                                cntct.EmailAddresses.Add(email);
                            }
                            else
                            {
                                EmailAddress email = new EmailAddress();
                                email.Type = type;
                                email.Value = value;
                                cntct.EmailAddresses.Add(email);
                            }
                        }
                        else
                        {
                            cntct.EmailAddresses = new List<EmailAddress>();
                            // Only this first-entry branch also sets DisplayName to the address;
                            // the other branches set just Type and Value.
                            cntct.EmailAddresses.Add(new EmailAddress() { Value = value, DisplayName = value, Type = type });
                        }
                        break;
                    case "eventdate":
                        {
                            if (value == "")
                                break;
                            Date dtEvent = new Date();
                            DateTime d = Convert.ToDateTime(value);
                            dtEvent.Year = d.Year;
                            dtEvent.Month = d.Month;
                            dtEvent.Day = d.Day;
                            if (cntct.Events == null)
                            {
                                cntct.Events = new List<Event>();
                            }
                            else
                            {
                                // Removing inside foreach and breaking at once keeps the
                                // enumerator from moving on after the change, which would throw
                                // InvalidOperationException. The old event's other properties are
                                // dropped; the new entry carries only Date and Type.
                                foreach (Event ev in cntct.Events)
                                {
                                    if ((ev.Type != null) && (ev.Type.ToLower() == type.ToLower()))
                                    {
                                        cntct.Events.Remove(ev);
                                        break;
                                    }
                                }
                            }
                            // Example: type "anniversary" with "2010-06-20" replaces the first
                            // event of that type, compared case-insensitively, with Date
                            // 2010/6/20, and appends it at the end.
                            cntct.Events.Add(new Event() { Date = dtEvent, Type = type });
                        }
                        break;
                    case "gender":
                        if (value == "")
                            break;
                        if (cntct.Genders != null)
                        {
                            // Only the first gender entry is set; a new one is added when the list
                            // is empty.
                            if (cntct.Genders.Count > 0)
                                cntct.Genders[0].Value = value;
                            else
                                cntct.Genders.Add(new Gender() { Value = value });
                        }
                        else
                        {
                            cntct.Genders = new List<Gender>();
                            cntct.Genders.Add(new Gender() { Value = value });
                        }
                        break;
                    case "improtocol":
                    case "imusername":
                    case "imprimary":
                    case "improtocolformatted":
                        if (value == "")
                            break;
                        if (cntct.ImClients == null)
                        {
                            lImClients = new List<ImClient>();
                        }
                        else
                        {
                            lImClients = cntct.ImClients;
                        }
                        // Same flow as addresses: a new list is attached only when the helper
                        // accepts the field name.
                        bResult = SetImClients(ref lImClients, field, value, type);
                        if (!bResult)
                            break;
                        cntct.ImClients = lImClients;
                        break;
                    case "interests":
                        if (value == "")
                            break;
                        if (cntct.Interests != null)
                        {
                            cntct.Interests.Add(new Interest() { Value = value });
                        }
                        else
                        {
                            cntct.Interests = new List<Interest>();
                            cntct.Interests.Add(new Interest() { Value = value });
                        }
                        break;
                    case "locales":
                        if (value == "")
                            break;
                        if (cntct.Locales != null)
                        {
                            cntct.Locales.Add(new Locale() { Value = value });
                        }
                        else
                        {
                            cntct.Locales = new List<Locale>();
                            cntct.Locales.Add(new Locale() { Value = value });
                        }
                        break;
                    case "domainmembership":
                    case "contactgroupmembership":
                        // Memberships cannot be set here; group membership is changed through the
                        // parent argument of SaveRecord.
                        lastError.SetError("This field is read-only.", PCGMErrorCode.ERR_READONLYDATA, field);
                        break;
                    case "displayname":
                    case "familyname":
                    case "middlename":
                    case "givenname":
                    case "prefix":
                    case "suffix":
                    case "displaynamelastfirst":
                        if (value == "")
                            break;
                        if (cntct.Names == null)
                        {
                            lNames = new List<Name>();
                        }
                        else
                        {
                            lNames = cntct.Names;
                        }
                        // Names go through SetName, which edits only the first entry; type is
                        // passed along but not used there.
                        bResult = SetName(ref lNames, field, value, type);
                        if (!bResult)
                            break;
                        cntct.Names = lNames;
                        break;
                    case "nickname":
                        {
                            if (value == "")
                                break;
                            if (cntct.Nicknames != null)
                            {
                                if (cntct.Nicknames.Count > 0)
                                {
                                    Nickname nick = null;
                                    int nIndex = -1;
                                    foreach (var nn in cntct.Nicknames)
                                    {
                                        // A nickname without a Type counts as "default", and the
                                        // first match in list order is edited and moved to the
                                        // end.
                                        if (nn.Type == null)
                                        {
                                            if (type.ToLower() == "default")
                                            {
                                                nick = nn;
                                                nIndex = cntct.Nicknames.IndexOf(nick);
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            if (nn.Type.ToLower() == type.ToLower())
                                            {
                                                nick = nn;
                                                nIndex = cntct.Nicknames.IndexOf(nick);
                                                break;
                                            }
                                        }
                                    }
                                    if (nick == null)
                                    {
                                        nick = new Nickname();
                                        nick.Type = type;
                                    }
                                    nick.Value = value;
                                    if (nIndex >= 0)
                                    {
                                        cntct.Nicknames.RemoveAt(nIndex);
                                    }
                                    cntct.Nicknames.Add(nick);
                                }
                                else
                                {
                                    Nickname nick = new Nickname();
                                    nick.Type = type;
                                    nick.Value = value;
                                    cntct.Nicknames.Add(nick);
                                }
                            }
                            else
                            {
                                Nickname nick = new Nickname();
                                nick.Type = type;
                                nick.Value = value;
                                cntct.Nicknames = new List<Nickname>();
                                cntct.Nicknames.Add(nick);
                            }
                        }
                        break;
                    case "occupation":
                        if (value == "")
                            break;
                        if (cntct.Occupations != null)
                        {
                            // Only the first occupation is set.
                            if (cntct.Occupations.Count > 0)
                                cntct.Occupations[0].Value = value;
                            else
                                cntct.Occupations.Add(new Occupation() { Value = value });
                        }
                        else
                        {
                            cntct.Occupations = new List<Occupation>();
                            cntct.Occupations.Add(new Occupation() { Value = value });
                        }
                        break;
                    case "organizationdomain":
                    case "organizationsymbol":
                    case "organizationtitle":
                    case "organizationname":
                    case "organizationiscurrent":
                    case "organizationstartdate":
                    case "organizationenddate":
                    case "organizationdepartment":
                    case "organizationlocation":
                    case "organizationjobdescription":
                        if (value == "")
                            break;
                        if (cntct.Organizations == null)
                        {
                            lOrgs = new List<Organization>();
                        }
                        else
                        {
                            lOrgs = cntct.Organizations;
                        }
                        // Organization fields use the same flow; parse errors for dates or the
                        // current flag come back as exceptions and end in the catch below.
                        bResult = SetOrganization(ref lOrgs, field, value, type);
                        if (!bResult)
                            break;
                        cntct.Organizations = lOrgs;
                        break;
                    case "phonenumber":
                        if (value == "")
                            break;
                        if (cntct.PhoneNumbers != null)
                        {
                            if (cntct.PhoneNumbers.Count > 0)
                            {
                                PhoneNumber phone = null;
                                int nIndex = -1;
                                foreach (var pn in cntct.PhoneNumbers)
                                {
                                    // Only typed entries can match. A phone number without a Type
                                    // is never edited, so a new typed entry is appended next to
                                    // it.
                                    if ((pn.Type != null) && (pn.Type.ToLower() == type.ToLower()))
                                    {
                                        phone = pn;
                                        nIndex = cntct.PhoneNumbers.IndexOf(phone);
                                        break;
                                    }
                                }
                                if (phone == null)
                                {
                                    phone = new PhoneNumber();
                                    phone.Type = type;
                                }
                                phone.Value = value;
                                if (nIndex >= 0)
                                {
                                    cntct.PhoneNumbers.RemoveAt(nIndex);
                                }
                                cntct.PhoneNumbers.Add(phone);
                            }
                            else
                            {
                                PhoneNumber phone = new PhoneNumber();
                                phone.Type = type;
                                phone.Value = value;
                                cntct.PhoneNumbers.Add(phone);
                            }
                        }
                        else
                        {
                            PhoneNumber phone = new PhoneNumber();
                            cntct.PhoneNumbers = new List<PhoneNumber>();
                            phone.Type = type;
                            phone.Value = value;
                            cntct.PhoneNumbers.Add(phone);
                        }
                        break;
                    case "photourl":
                        if (value == "")
                            break;
                        if (cntct.Photos != null)
                        {
                            if (cntct.Photos.Count > 0)
                            {
                                // Only the first photo's URL is replaced.
                                cntct.Photos[0].Url = value;
                            }
                            else
                            {
                                cntct.Photos.Add(new Photo() { Url = value });
                            }
                        }
                        else
                        {
                            cntct.Photos = new List<Photo>();
                            cntct.Photos.Add(new Photo() { Url = value });
                        }
                        break;
                    case "relation":
                        if (value == "")
                            break;
                        if (cntct.Relations != null)
                        {
                            if (cntct.Relations.Count > 0)
                            {
                                Relation rel = null;
                                int nIndex = -1;
                                foreach (var rels in cntct.Relations)
                                {
                                    // The value is stored as the related person's text in
                                    // Relation.Person, and the first entry of the same type is
                                    // replaced and moved to the end.
                                    if ((rels.Type != null) && (rels.Type.ToLower() == type.ToLower()))
                                    {
                                        rel = rels;
                                        nIndex = cntct.Relations.IndexOf(rel);
                                        break;
                                    }
                                }
                                if (rel == null)
                                {
                                    rel = new Relation();
                                    rel.Type = type;
                                }
                                rel.Person = value;
                                if (nIndex >= 0)
                                {
                                    cntct.Relations.RemoveAt(nIndex);
                                }
                                cntct.Relations.Add(rel);
                            }
                            else
                            {
                                Relation rel = new Relation();
                                rel.Type = type;
                                rel.Person = value;
                                cntct.Relations.Add(rel);
                            }
                        }
                        else
                        {
                            cntct.Relations = new List<Relation>();
                            cntct.Relations.Add(new Relation() { Person = value, Type = type });
                        }
                        break;
                    case "relationshipinterest":
                        if (value == "")
                            break;
                        if (cntct.RelationshipInterests != null)
                        {
                            if (cntct.RelationshipInterests.Count > 0)
                            {
                                // Only the first relationship interest is set.
                                cntct.RelationshipInterests[0].Value = value;
                            }
                            else
                            {
                                cntct.RelationshipInterests.Add(new RelationshipInterest() { Value = value });
                            }
                        }
                        else
                        {
                            cntct.RelationshipInterests = new List<RelationshipInterest>();
                            cntct.RelationshipInterests.Add(new RelationshipInterest() { Value = value });
                        }
                        break;
                    case "relationshipstatus":
                        if (value == "")
                            break;
                        if (cntct.RelationshipStatuses != null)
                        {
                            if (cntct.RelationshipStatuses.Count > 0)
                            {
                                // Only the first relationship status is set.
                                cntct.RelationshipStatuses[0].Value = value;
                            }
                            else
                            {
                                cntct.RelationshipStatuses.Add(new RelationshipStatus() { Value = value });
                            }
                        }
                        else
                        {
                            cntct.RelationshipStatuses = new List<RelationshipStatus>();
                            cntct.RelationshipStatuses.Add(new RelationshipStatus() { Value = value });
                        }
                        break;
                    case "residences":
                        if (value == "")
                            break;
                        if (cntct.Residences != null)
                        {
                            if (cntct.Residences.Count > 0)
                            {
                                cntct.Residences[0].Value = value;
                            }
                            else
                            {
                                cntct.Residences.Add(new Residence() { Value = value });
                            }
                        }
                        else
                        {
                            cntct.Residences = new List<Residence>();
                            // Current is set to true only when the list is created here; an update
                            // to an existing first entry keeps its Current flag as it was.
                            cntct.Residences.Add(new Residence() { Value = value, Current = true });
                        }
                        break;
                    case "skill":
                        if (value == "")
                            break;
                        if (cntct.Skills != null)
                        {
                            if (cntct.Skills.Count > 0)
                            {
                                // Only the first skill is set.
                                cntct.Skills[0].Value = value;
                            }
                            else
                            {
                                cntct.Skills.Add(new Skill() { Value = value });
                            }
                        }
                        else
                        {
                            cntct.Skills = new List<Skill>();
                            cntct.Skills.Add(new Skill() { Value = value });
                        }
                        break;
                    case "tagline":
                        if (value == "")
                            break;
                        if (cntct.Taglines != null)
                        {
                            if (cntct.Taglines.Count > 0)
                            {
                                // Only the first tagline is set.
                                cntct.Taglines[0].Value = value;
                            }
                            else
                            {
                                cntct.Taglines.Add(new Tagline() { Value = value });
                            }
                        }
                        else
                        {
                            cntct.Taglines = new List<Tagline>();
                            cntct.Taglines.Add(new Tagline() { Value = value });
                        }
                        break;
                    case "url":
                        if (value == "")
                            break;
                        if (cntct.Urls != null)
                        {
                            if (cntct.Urls.Count > 0)
                            {
                                Url url = null;
                                int nIndex = -1;
                                foreach (var u in cntct.Urls)
                                {
                                    // URLs match only typed entries, case-insensitively; a URL
                                    // without a Type is never edited.
                                    if ((u.Type != null) && (u.Type.ToLower() == type.ToLower()))
                                    {
                                        url = u;
                                        nIndex = cntct.Urls.IndexOf(url);
                                        break;
                                    }
                                }
                                if (url == null)
                                {
                                    url = new Url();
                                    url.Type = type;
                                }
                                url.Value = value;
                                if (nIndex >= 0)
                                {
                                    cntct.Urls.RemoveAt(nIndex);
                                }
                                cntct.Urls.Add(url);
                            }
                            else
                            {
                                Url url = new Url();
                                url.Type = type;
                                url.Value = value;
                                cntct.Urls.Add(url);
                            }
                        }
                        else
                        {
                            cntct.Urls = new List<Url>();
                            cntct.Urls.Add(new Url() { Value = value, Type = type });
                        }
                        break;
                    case "userdefined":
                        if (value == "")
                            break;
                        if (cntct.UserDefined != null)
                        {
                            if (cntct.UserDefined.Count > 0)
                            {
                                UserDefined usd = null;
                                int nIndex = -1;
                                foreach (var usrd in cntct.UserDefined)
                                {
                                    // For userdefined, type is the key. The key is compared
                                    // case-insensitively, its value is replaced, and the entry is
                                    // moved to the end.
                                    if (usrd.Key.ToLower() == type.ToLower())
                                    {
                                        usd = usrd;
                                        nIndex = cntct.UserDefined.IndexOf(usd);
                                        break;
                                    }
                                }
                                if (usd == null)
                                {
                                    usd = new UserDefined();
                                    usd.Key = type;
                                }
                                usd.Value = value;
                                if (nIndex >= 0)
                                {
                                    cntct.UserDefined.RemoveAt(nIndex);
                                }
                                cntct.UserDefined.Add(usd);
                            }
                            else
                            {
                                UserDefined usd = new UserDefined();
                                usd.Key = type;
                                usd.Value = value;
                                cntct.UserDefined.Add(usd);
                            }
                        }
                        else
                        {
                            cntct.UserDefined = new List<UserDefined>();
                            cntct.UserDefined.Add(new UserDefined() { Value = value, Key = type });
                        }
                        break;
                    default:
                        // An unknown field name is the one case in the switch that returns false
                        // without an exception.
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        bResult = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parse failures from dates or booleans and exceptions rethrown by the helpers end
                // here as a false result with the message recorded.
                lastError.SetError("Exception setting field data", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
                bResult = false;
            }
            return bResult;
        }
        /// <summary>
        /// Finds the address whose Type matches type, with an untyped address counting as "work",
        /// taking the first match. It returns "" when nothing matches and "!!ERROR!!" for an
        /// unknown field name.
        /// </summary>
        private string GetAddress(IList<Address> addrs, string field, string type)
        {
            string result = "";

            try
            {
                if (addrs == null) // defensive, just in case
                    return result;
                Address addr = null;
                foreach (var address in addrs)
                {
                    // Null entries in the list are skipped instead of stopping the search.
                    if (address != null)
                    {
                        if ((address.Type != null) && (address.Type.ToLower() == type.ToLower()))
                        {
                            addr = address;
                            break;
                        }
                        if ((address.Type == null) && (type.ToLower() == "work"))
                        {
                            addr = address;
                            break;
                        }
                    }
                }
                if (addr == null)
                    return result;
                switch (field.ToLower())
                {
                    case "addressstreet":
                        result = addr.StreetAddress;
                        break;
                    case "addresscity":
                        result = addr.City;
                        break;
                    case "addressregion":
                    case "addressstate":
                        result = addr.Region;
                        break;
                    case "addressextended":
                        result = addr.ExtendedAddress;
                        break;
                    case "addresszip":
                    case "addresspostalcode":
                        result = addr.PostalCode;
                        break;
                    case "addresscountry":
                        result = addr.Country;
                        break;
                    case "addresscountrycode":
                        result = addr.CountryCode;
                        break;
                    case "addresspobox":
                        result = addr.PoBox;
                        break;
                    case "addressformatted":
                    case "addressformattedvalue":
                        result = addr.FormattedValue;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return "!!ERROR!!";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Finds the IM entry whose Type matches type, case-insensitively. The loop does not break,
        /// so when several entries match, the last one wins.
        /// </summary>
        private string GetImClients(IList<ImClient> ims, string field, string type)
        {
            string result = "";

            try
            {
                if (ims == null) // defensive, just in case
                    return result;
                ImClient imClient = null;
                foreach (var im in ims)
                {
                    if ((im.Type != null) && (im.Type.ToLower() == type.ToLower()))
                    {
                        imClient = im;
                    }
                }
                if (imClient == null)
                    return result;
                switch (field.ToLower())
                {
                    case "improtocolformatted":
                        result = imClient.FormattedProtocol;
                        break;
                    case "imprimary":
                        // A missing Primary flag reads as "false".
                        result = (imClient.Metadata.Primary.GetValueOrDefault()) ? "true" : "false";
                        break;
                    case "improtocol":
                        result = imClient.Protocol;
                        break;
                    case "imusername":
                        result = imClient.Username;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return "!!ERROR!!";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Reads from the first Name only, so type has no effect. An empty list gives "".
        /// </summary>
        private string GetName(IList<Name> names, string field, string type)
        {
            string result = "";

            try
            {
                if (names == null) // defensive, just in case
                    return result;
                if (names.Count == 0)   // another defensive
                    return result;
                Name name = names[0];
                switch (field.ToLower())
                {
                    case "displayname":
                        result = name.DisplayName;
                        break;
                    case "displaynamelastfirst":
                        result = name.DisplayNameLastFirst;
                        break;
                    case "familyname":
                        result = name.FamilyName;
                        break;
                    case "givenname":
                        result = name.GivenName;
                        break;
                    case "prefix":
                        result = name.HonorificPrefix;
                        break;
                    case "suffix":
                        result = name.HonorificSuffix;
                        break;
                    case "middlename":
                        result = name.MiddleName;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return "!!ERROR!!";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Finds the organization whose Type matches type, with an untyped entry counting as
        /// "work". The loop does not break, so the last match in list order wins.
        /// </summary>
        private string GetOrganization(IList<Organization> orgs, string field, string type)
        {
            string result = "";

            try
            {
                if (orgs == null) // defensive, just in case
                    return result;
                Organization org = null;
                foreach (var organization in orgs)
                {
                    if (organization.Type == null)
                    {
                        if (type.ToLower() == "work")
                        {
                            org = organization;
                        }
                    }
                    else
                    {
                        if (organization.Type.ToLower() == type.ToLower())
                        {
                            org = organization;
                        }
                    }

                }
                if (org == null)
                    return result;
                switch (field.ToLower())
                {
                    case "organizationiscurrent":
                        // A missing Current flag reads as "false".
                        result = (org.Current.GetValueOrDefault()) ? "true" : "false";
                        break;
                    case "organizationdepartment":
                        result = org.Department;
                        break;
                    case "organizationdomain":
                        result = org.Domain;
                        break;
                    case "organizationenddate":
                        Date ed = org.EndDate;
                        // The stored date is turned back into a DateTime and written with the
                        // current culture's ToString format; an unset date reads as "".
                        if (ed == null)
                            break;
                        DateTime dted = new DateTime((int)ed.Year, (int)ed.Month, (int)ed.Day);
                        result = dted.ToString();
                        break;
                    case "organizationjobdescription":
                        result = org.JobDescription;
                        break;
                    case "organizationlocation":
                        result = org.Location;
                        break;
                    case "organizationname":
                        result = org.Name;
                        break;
                    case "organizationstartdate":
                        Date sd = org.StartDate;
                        if (sd == null)
                            break;
                        DateTime dtsd = new DateTime((int)sd.Year, (int)sd.Month, (int)sd.Day);
                        // The start date is turned back into text the same way as the end date,
                        // with a null date giving "".
                        result = dtsd.ToString();
                        break;
                    case "organizationsymbol":
                        result = org.Symbol;
                        break;
                    case "organizationtitle":
                        result = org.Title;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        return "!!ERROR!!";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Reads one field, named case-insensitively, as text. A missing list gives "". An unknown
        /// field name gives "" with an error recorded, while an exception gives "!!ERROR!!".
        /// </summary>
        public string GetFieldData(Person cntct, string field, string type)
        {
            string result = "";

            try
            {
                // This is the ugliest switch statement I've ever written
                // There's no getting around it with this API.
                switch (field.ToLower())
                {
                    case "etag":
                        result = cntct.ETag;
                        break;
                    case "id":
                    case "resourcename":
                        result = cntct.ResourceName;
                        break;
                    case "addressstate":
                    case "addresspobox":
                    case "addressstreet":
                    case "addressregion":
                    case "addressextended":
                    case "addresscity":
                    case "addresszip":
                    case "addresscountry":
                    case "addresscountrycode":
                    case "addresspostalcode":
                    case "addressformatted":
                    case "addressformattedvalue":
                        if (cntct.Addresses == null)
                            break;
                        result = GetAddress(cntct.Addresses, field, type);
                        break;
                    case "agerange":
                    case "ageranges":
                        if (cntct.AgeRanges == null)
                            break;
                        // An existing but empty list reads as "AGE_RANGE_UNSPECIFIED" instead of
                        // "".
                        if (cntct.AgeRanges.Count > 0)
                            result = cntct.AgeRanges[0].AgeRange;
                        else
                            result = "AGE_RANGE_UNSPECIFIED";
                        break;
                    case "body":
                        if (cntct.Biographies == null)
                            break;
                        if (cntct.Biographies.Count > 0)
                            result = cntct.Biographies[0].Value;
                        break;
                    case "bodytype":
                        if (cntct.Biographies == null)
                            break;
                        // "bodytype" returns the ContentType that SetFieldData stores from type
                        // when "body" is written.
                        if (cntct.Biographies.Count > 0)
                            result = cntct.Biographies[0].ContentType;
                        break;
                    case "birthday":
                        if (cntct.Birthdays == null || cntct.Birthdays.Count == 0)
                            break;
                        Date dt = cntct.Birthdays[0].Date;
                        // A birthday kept without a year reads as its month and day alone; the
                        // leap year 2000 stands in so that 29 February is a valid date.
                        DateTime d = new DateTime((dt.Year > 0) ? (int)dt.Year : 2000, (int)dt.Month, (int)dt.Day);
                        // Example: Year 1990, Month 5 and Day 3 give the full DateTime text with a
                        // midnight time, which in en-US is "5/3/1990 12:00:00 AM". Without a year,
                        // "M" gives the culture's month-day pattern.
                        result = (dt.Year > 0) ? d.ToString() : d.ToString("M");
                        break;
                    case "braggingrights":
                        if (cntct.BraggingRights == null)
                            break;
                        // Only a null list is checked here. An empty list makes [0] throw, and the
                        // catch below returns "!!ERROR!!". Gender, interests, locales and the
                        // other first-entry fields work the same way.
                        result = cntct.BraggingRights[0].Value;
                        break;
                    case "emailaddress":
                        if (cntct.EmailAddresses == null)
                            break;
                        // An untyped email matches any type, and the loop does not break, so the
                        // last match wins. Example: [untyped "a", home "b"] gives "a" for "work"
                        // and "b" for "home", while [home "b", untyped "a"] gives "a" for "home".
                        foreach (var email in cntct.EmailAddresses)
                        {
                            if (email.Type == null)
                            {
                                result = email.Value;
                            }
                            else
                            {
                                if (email.Type.ToLower() == type.ToLower())
                                {
                                    result = email.Value;
                                }
                            }

                        }
                        break;
                    case "eventdate":
                        if (cntct.Events == null)
                            break;
                        foreach (var ev in cntct.Events)
                        {
                            // The first event of the matching type is used. The inner break leaves
                            // only the foreach, and the outer break then ends the case.
                            if ((ev.Type != null) && (ev.Type.ToLower() == type.ToLower()))
                            {
                                Date dtEvent = ev.Date;
                                DateTime dEvent = new DateTime((int)dtEvent.Year, (int)dtEvent.Month, (int)dtEvent.Day);
                                result = dEvent.ToString();
                                break;
                            }
                        }
                        break;
                    case "gender":
                        if (cntct.Genders == null)
                            break;
                        result = cntct.Genders[0].Value;
                        break;
                    case "improtocol":
                    case "imusername":
                    case "imprimary":
                    case "improtocolformatted":
                        if (cntct.ImClients == null)
                            break;
                        result = GetImClients(cntct.ImClients, field, type);
                        break;
                    case "interests":
                        if (cntct.Interests == null)
                            break;
                        result = cntct.Interests[0].Value;
                        break;
                    case "locales":
                        if (cntct.Locales == null)
                            break;
                        result = cntct.Locales[0].Value;
                        break;
                    case "domainmembership":
                        if (cntct.Memberships == null)
                            break;
                        // Only the first domain membership is reported.
                        foreach (var membership in cntct.Memberships)
                        {
                            if (membership.DomainMembership != null)
                            {
                                result = membership.DomainMembership.InViewerDomain.GetValueOrDefault()
                                         ? "true" : "false";
                                break;
                            }
                        }
                        break;
                    case "contactgroupmembership":
                        if (cntct.Memberships == null)
                            break;
                        // Every group ID is joined with "\r\n". Example: memberships in groups
                        // "g1" and "g2" give "g1\r\ng2".
                        foreach (var membership in cntct.Memberships)
                        {
                            if (membership.ContactGroupMembership != null)
                            {
                                if (result == "")
                                    result = membership.ContactGroupMembership.ContactGroupId;
                                else
                                    result = String.Format("{0}\r\n{1}", result, membership.ContactGroupMembership.ContactGroupId);
                            }
                        }
                        break;
                    case "displayname":
                    case "familyname":
                    case "middlename":
                    case "givenname":
                    case "prefix":
                    case "suffix":
                    case "displaynamelastfirst":
                        if (cntct.Names == null)
                            break;
                        result = GetName(cntct.Names, field, type);
                        break;
                    case "nickname":
                        if (cntct.Nicknames == null)
                            break;
                        // A nickname without a Type matches "default". The loop does not break, so
                        // the last match wins.
                        foreach (var nick in cntct.Nicknames)
                        {
                            if (nick.Type == null)
                            {
                                if (type.ToLower() == "default")
                                {
                                    result = nick.Value;
                                }
                            }
                            else
                            {
                                if (nick.Type.ToLower() == type.ToLower())
                                {
                                    result = nick.Value;
                                }
                            }
                        }
                        break;
                    case "occupation":
                        if (cntct.Occupations == null)
                            break;
                        result = cntct.Occupations[0].Value;
                        break;
                    case "organizationdomain":
                    case "organizationsymbol":
                    case "organizationtitle":
                    case "organizationname":
                    case "organizationiscurrent":
                    case "organizationstartdate":
                    case "organizationenddate":
                    case "organizationdepartment":
                    case "organizationlocation":
                    case "organizationjobdescription":
                        if (cntct.Organizations == null)
                            break;
                        result = GetOrganization(cntct.Organizations, field, type);
                        break;
                    case "phonenumber":
                        if (cntct.PhoneNumbers == null)
                            break;
                        // Only typed phone numbers match, and the last match in list order is
                        // returned.
                        foreach (PhoneNumber phone in cntct.PhoneNumbers)
                        {
                            if ((phone.Type != null) && (phone.Type.ToLower() == type.ToLower()))
                            {
                                result = phone.Value;
                            }
                        }
                        break;
                    case "photourl":
                        if (cntct.Photos == null)
                            break;
                        result = cntct.Photos[0].Url;
                        break;
                    case "relation":
                        if (cntct.Relations == null)
                            break;
                        // The last relation of the matching type is returned as its person text.
                        foreach (Relation rel in cntct.Relations)
                        {
                            if ((rel.Type != null) && (rel.Type.ToLower() == type.ToLower()))
                            {
                                result = rel.Person;
                            }
                        }
                        break;
                    case "relationshipinterest":
                        if (cntct.RelationshipInterests == null)
                            break;
                        result = cntct.RelationshipInterests[0].Value;
                        break;
                    case "relationshipstatus":
                        if (cntct.RelationshipStatuses == null)
                            break;
                        result = cntct.RelationshipStatuses[0].Value;
                        break;
                    case "residences":
                        if (cntct.Residences == null)
                            break;
                        result = cntct.Residences[0].Value;
                        break;
                    case "skill":
                        if (cntct.Skills == null)
                            break;
                        result = cntct.Skills[0].Value;
                        break;
                    case "tagline":
                        if (cntct.Taglines == null)
                            break;
                        result = cntct.Taglines[0].Value;
                        break;
                    case "url":
                        if (cntct.Urls == null)
                            break;
                        // The last typed URL that matches is returned.
                        foreach (Url u in cntct.Urls)
                        {
                            if ((u.Type != null) && (u.Type.ToLower() == type.ToLower()))
                            {
                                result = u.Value;
                            }
                        }
                        break;
                    case "userdefined":
                        if (cntct.UserDefined == null)
                            break;
                        // type is compared case-insensitively with each key, and the last matching
                        // entry's value is returned.
                        foreach (UserDefined ud in cntct.UserDefined)
                        {
                            if (ud.Key.ToLower() == type.ToLower())
                            {
                                result = ud.Value;
                            }
                        }
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", PCGMErrorCode.ERR_INVALIDDATANAME, field);
                        // An unknown name gives "", unlike the helpers, which return "!!ERROR!!"
                        // for an unknown sub-field name.
                        result = "";
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one rethrown by a helper, turns into the "!!ERROR!!"
                // marker with the message kept in lastError.
                lastError.SetError("Exception setting field data", PCGMErrorCode.ERR_UNKNOWNERROR, ex.Message);
                result = "!!ERROR!!";
            }

            return result;
        }
    }
}
