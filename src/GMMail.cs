/*
 * Wraps the Gmail API for one mailbox user. It reads labels and their counts, lists or counts
 * messages under a label and query, and sends, inserts or relabels messages. It also reads and
 * writes message fields and attachments through case-insensitive string field names. SetService
 * must supply credentials before any API call, and UserID, "me" by default, goes into every
 * request. OpenRecord rebuilds the attachment list that the index-based attachment methods read,
 * and drops any label removals that SetFieldData had queued for the next SaveRecord update. New
 * mail can be built as a System.Net.Mail.MailMessage, which MimeKit turns into MIME text and
 * Encode Base64url-encodes into a Gmail message; failures that are not rethrown are left in
 * lastError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Requests;
using Google.Apis.Util;
using System.IO;
using System.Net.Mail;
using Google;

namespace DaldaLio
{
    /// <summary>
    /// Each instance keeps one service, one current folder, one current message, one attachment
    /// list and one queue of label removals. Working on two messages at a time needs two instances,
    /// because opening or saving one replaces the attachment list and the queue that the other
    /// relied on.
    /// </summary>
    class GMMail
    {
        #region Fields and Attributes

        /// <summary>
        /// Public error holder that many methods fill instead of throwing. Only the attachment
        /// methods call ClearError on entry; the others overwrite it on failure and leave it
        /// untouched on success, so it should be read right after a call whose return value
        /// signalled failure.
        /// </summary>
        public GMError lastError;

        /// <summary>
        /// Set only by SetService; it stays null until credentials are given, and every API method
        /// dereferences it.
        /// </summary>
        private GmailService service;

        /// <summary>
        /// Passed as the user id to every Gmail request. The constructor sets "me", which the Gmail
        /// API reads as the account behind the credentials. Several methods refuse an empty string
        /// and record GF_Error_15Missing_Param instead of calling the API.
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// Written by NewFolder with the folder passed to it, before the new label is created.
        /// </summary>
        private Google.Apis.Gmail.v1.Data.Label m_currentFolderParent;

        /// <summary>
        /// The folder last opened by OpenFolder or created by NewFolder, returned by
        /// GetCurrentFolder. A failed open or create leaves the earlier value in place.
        /// </summary>
        private Google.Apis.Gmail.v1.Data.Label m_currentFolder;

        /// <summary>
        /// Set by SaveRecord to the message as read back from the server after a successful send,
        /// insert or modify.
        /// </summary>
        public Google.Apis.Gmail.v1.Data.Message m_currentMessage;

        /// <summary>
        /// Gate for WriteLog. StartLog sets it and StopLog clears it, and while it is false every
        /// WriteLog call returns at once.
        /// </summary>
        public bool m_bLogging;

        /// <summary>
        /// Target file of the trace listener that StartLog adds, under the current user's Desktop
        /// folder and built with Windows path separators.
        /// </summary>
        private string m_strLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\GARNOVIO\\GMANIPULATOR\\LogFile_DaldaLio.txt";

        /// <summary>
        /// Label ids queued by SetFieldData under "labelidstoremove" and sent as RemoveLabelIds by
        /// the Gmail-message SaveRecord update. OpenRecord sets it to null, so removals must be
        /// queued after opening the message they apply to.
        /// </summary>
        private List<string> LabelIDsToRemove;

        /// <summary>
        /// Parts that carry a file name, taken from the message last opened through OpenRecord in
        /// depth-first order. The index passed to the attachment getters is a position in this
        /// list. It stays null until the first successful OpenRecord.
        /// </summary>
        private List<MessagePart> ListAttachments;

        #endregion

        #region Methods 

        // --Constructor----------------------------------------------

        public GMMail()
        {
            // No API method can work until SetService supplies a service.
            this.service = null;
            UserID = "me";

            // Created here so every method can call SetError without a null check.
            this.lastError = new GMError();
        }


        /// <summary>
        /// Turns logging on and makes sure one file listener, found by its name, sits in the
        /// process-wide Trace.Listeners collection. Calling it again, or from another instance,
        /// reuses that listener instead of opening the log file a second time.
        /// </summary>
        public void StartLog()
        {
            this.m_bLogging = true;

            // The file listener is only added when the collection already holds at least one
            // listener. With an empty collection nothing is added here, and WriteLog output
            // reaches no listener.
            if (Trace.Listeners.Count > 0)
            {
                bool bHaveLogger = false;

                // Listeners are matched by name, so a listener with this name added anywhere else
                // in the process also counts as present.
                for (int i = 0; i < Trace.Listeners.Count; i++)
                {
                    if (Trace.Listeners[i].Name == "BRAVAZA Logger")
                    {
                        bHaveLogger = true;
                        break;
                    }
                }

                if (!bHaveLogger)
                {
                    Trace.Listeners.Add(new TextWriterTraceListener(this.m_strLogFile, "BRAVAZA Logger"));
                    // AutoFlush pushes each Trace write to the file at once, so lines written just
                    // before a crash are not lost in a buffer.
                    Trace.AutoFlush = true;
                }
            }

            // Written after the flag is set, because WriteLog drops everything while logging is
            // off.
            WriteLog("Starting Mail logging");
        }


        public void StopLog()
        {
            // The stop message is written before the flag is cleared, for the same reason. StopLog
            // does not remove the listener from Trace.Listeners.
            WriteLog("Stopping Mail logging");

            this.m_bLogging = false;
        }


        /// <summary>
        /// Writes one timestamped entry through Trace when logging is on. Trace is process-wide, so
        /// entries from every instance, and any other Trace output in the program, land in the same
        /// listeners.
        /// </summary>
        public void WriteLog(string contents)
        {
            if (!this.m_bLogging) return;

            // Indent raises the process-wide indent level for this one entry and Unindent restores
            // it, which sets these entries off from other Trace output.
            Trace.Indent();
            // DateTime.Now.ToString() uses the current culture's format. WriteLine already ends
            // the line, so the extra "\r\n" leaves a blank line after each entry.
            Trace.WriteLine(string.Format("{0} - {1}\r\n", DateTime.Now.ToString(), contents));
            Trace.Unindent();
            Trace.Flush();
        }


        /// <summary>
        /// Turns MIME text into the Base64url form the Gmail Raw field takes. Example: "Hi" gives
        /// the bytes 0x48 0x69, standard Base64 "SGk=", and after the replacements and padding
        /// removal "SGk".
        /// </summary>
        public string Encode(string text)
        {
            // MIME text from MimeMessage.ToString() holds one byte per character (Latin-1).
            var plainTextBytes = System.Text.Encoding.Latin1.GetBytes(text);
            // '+' becomes '-', '/' becomes '_' and every '=' is removed. Decode maps the first two
            // back and rebuilds the padding from the length.
            return System.Convert.ToBase64String(plainTextBytes).Replace('+', '-').Replace('/', '_').Replace("=", "");
        }


        /// <summary>
        /// Reverses Encode. Example: "SGk" has length 3, so (4 - 3 % 4) % 4 = 1 '=' is appended,
        /// giving "SGk=", which decodes to the bytes of "Hi".
        /// </summary>
        public static string Decode(string text)
        {
            // URL-safe Base64 ('-', '_', no '=' padding, as Encode writes it) is mapped back to the
            // standard form and its padding restored before decoding; the decoded text is kept as is.
            text = text.Replace('-', '+').Replace('_', '/');
            // The padding formula adds 0 to 3 characters: length 8 adds (4 - 0) % 4 = 0, and
            // length 10 adds 2. A length with remainder 1 gets three '=' and is not valid Base64,
            // so FromBase64String throws FormatException.
            var base64EncodedBytes = System.Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }


        /// <summary>
        /// Builds the GmailService that every API method uses from OAuth credentials and an
        /// application name. A null credential clears the service and still returns true, so later
        /// API calls need another SetService with real credentials first. Exceptions from building
        /// the service are rethrown unchanged.
        /// </summary>
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                if (credentials == null)
                {
                    service = null;
                    return true;
                }

                // The credential is installed as the HTTP client initializer, so each request the
                // service sends carries the credential's authorization.
                service = new GmailService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName
                });

                if (service == null) return false;
                else return true;
            }
            catch (Exception)
            {
                throw;
            }
        }


        // --Mailbox Folders------------------------------------------

        public IList<Google.Apis.Gmail.v1.Data.Label> GetFolderList()
        {
            // Returns the labels from one list call. An empty UserID returns null with
            // GF_Error_15Missing_Param in lastError, and API exceptions reach the caller.
            IList<Google.Apis.Gmail.v1.Data.Label> labels = null;


            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return null;
            }

            try
            {
                labels = this.service.Users.Labels.List(this.UserID).Execute().Labels;
            }
            catch (Exception)
            {
                throw;
            }

            return labels;
        }

        // --Mailbox Searching----------------------------------------

        public IList<Google.Apis.Gmail.v1.Data.Message> GetRecordList(Google.Apis.Gmail.v1.Data.Label label, string filter = "")
        {
            // Lists the message entries under one label, optionally narrowed by a filter, and
            // follows every result page. It returns null, not an empty list, when UserID is empty
            // (with lastError set) or when the first page has no messages. API exceptions are
            // rethrown.
            IList<Google.Apis.Gmail.v1.Data.Message> msgs = null;

            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return null;
            }


            try
            {
                UsersResource.MessagesResource.ListRequest request = this.service.Users.Messages.List(this.UserID);

                // With a null label no label restriction is set, and only the query, if any,
                // limits the list.
                if (label != null)
                {
                    List<string> labelIds = new List<string>();
                    labelIds.Add(label.Id);

                    request.LabelIds = labelIds;
                }                

                // The filter has the form kind|value. "lastmod|<date text>" becomes an after:
                // query, "filterstring|<query>" passes the query through, and any other kind sets
                // no query. A lastmod or filterstring kind with no '|' makes filterArgs[1] throw
                // IndexOutOfRangeException, which is rethrown.
                if (filter != "")
                {
                    string[] filterArgs = filter.Split('|');

                    if (filterArgs[0] == "lastmod")
                    {
                        long epochTicks;
                        long unixTimestampSeconds;
                        DateTime dateVal = new System.DateTime(1970, 1, 1);
                        epochTicks = dateVal.Ticks;
                        dateVal = Convert.ToDateTime(filterArgs[1]);
                        dateVal = dateVal.ToUniversalTime();
                        // This gives seconds since the Unix epoch in UTC. Convert.ToDateTime
                        // parses with the current culture, ToUniversalTime treats an unspecified
                        // time as local, and integer division drops fractions. Example: a time one
                        // day and 30.5 seconds after the epoch, in UTC, gives 86400 + 30 = 86430
                        // and the query "after:86430".
                        unixTimestampSeconds = (dateVal.Ticks - epochTicks) / TimeSpan.TicksPerSecond;

                        request.Q = "after:" + unixTimestampSeconds.ToString();
                    }
                    else if (filterArgs[0] == "filterstring")
                    {
                        // The value goes to Gmail as search text unchanged. Split keeps only the
                        // second piece here, so a value that itself contains '|' is cut at that
                        // character: "filterstring|a|b" sends "a".
                        request.Q = filterArgs[1];
                    }
                }                

                // The first call is made outside the loop so that its Messages can decide between
                // returning null and returning a list.
                ListMessagesResponse listResult = request.Execute();
                
                // Gmail leaves Messages null when nothing matches, which is why the result stays
                // null rather than becoming empty.
                if (listResult.Messages != null)
                {
                    msgs = listResult.Messages;
                    
                    // Each further page is fetched by copying NextPageToken onto the same request,
                    // so the label and query stay the same across pages. The loop ends when a page
                    // carries no token.
                    while (listResult.NextPageToken != null)
                    {
                        request.PageToken = listResult.NextPageToken;
                        listResult = request.Execute();
                        // Later pages are appended to the first page's list object, which is the
                        // list the method returns.
                        foreach (var message in listResult.Messages)
                        {
                            msgs.Add(message);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return msgs;
        }


        // --Mailbox Folder Manipulation------------------------------

        public int GetCount(Google.Apis.Gmail.v1.Data.Label folder, string filter)
        {
            // Counts messages under a folder and filter by listing every page and summing their
            // sizes, since the list call gives no total. Returns -1 with lastError set when UserID
            // is empty, 0 when nothing matches or Gmail answers NotFound, and rethrows other
            // errors.
            int retVal = -1;

            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return -1;
            }
            
            try
            {
                try
                {
                    // The request is built exactly as in GetRecordList, with the same kind|value
                    // filter format; any change to that format has to be made in both methods.
                    UsersResource.MessagesResource.ListRequest request = this.service.Users.Messages.List(this.UserID);

                    if (folder != null)
                    {
                        List<string> labelIds = new List<string>();
                        labelIds.Add(folder.Id);

                        request.LabelIds = labelIds;
                    }
                    
                    if (filter != "")
                    {
                        string[] filterArgs = filter.Split('|');

                        if (filterArgs[0] == "lastmod")
                        {
                            long epochTicks;
                            long unixTimestampSeconds;
                            DateTime dateVal = new System.DateTime(1970, 1, 1);
                            epochTicks = dateVal.Ticks;
                            dateVal = Convert.ToDateTime(filterArgs[1]);
                            dateVal = dateVal.ToUniversalTime();                            
                            unixTimestampSeconds = (dateVal.Ticks - epochTicks) / TimeSpan.TicksPerSecond;

                            request.Q = "after:" + unixTimestampSeconds.ToString();                            
                        }
                        else if (filterArgs[0] == "filterstring")
                        {
                            request.Q = filterArgs[1];
                        }
                    }
                    

                    ListMessagesResponse listResult = request.Execute();
                    
                    // When the first page has no messages, the count is 0, as for a NotFound
                    // response.
                    retVal = 0;
                    if (listResult.Messages != null) {
                        retVal = listResult.Messages.Count;

                        // Each page adds its own count. Example: pages of 100, 100 and 37 messages
                        // give 100 + 100 + 37 = 237.
                        while (listResult.NextPageToken != null)
                        {
                            request.PageToken = listResult.NextPageToken;
                            listResult = request.Execute();
                            retVal += listResult.Messages.Count;
                        }
                    }
                }
                catch (GoogleApiException exIn)
                {
                    // A NotFound answer is reported as a count of 0 rather than as an error.
                    if (exIn.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        retVal = 0;
                    }
                    else
                    {
                        throw exIn;
                    }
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
            
            return retVal;
        }


        /// <summary>
        /// Reads one property of a label by name and returns it as text. Counts come back as
        /// decimal strings, or "0" when Gmail leaves them unset. An unknown name returns
        /// "!!ERROR!!" with lastError set, a NotFound answer returns "", and other exceptions are
        /// rethrown. UserID is not checked here.
        /// </summary>
        public string GetFolderProperty(Google.Apis.Gmail.v1.Data.Label folder, string propName)
        {
            string retVal = "";

            try
            {                
                // A label reached by the folder walk carries no counts, so the label is read
                // again, as OpenFolder reads it.
                folder = this.service.Users.Labels.Get(this.UserID, folder.Id).Execute();
                // Because of ToLower, "MessagesTotal", "messagestotal" and "MESSAGESTOTAL" all
                // select the same case.
                switch (propName.ToLower())
                {
                    case "etag":
                        retVal = folder.ETag;                        
                        break;
                    
                    case "id":
                    // "resourcename" is accepted as another name for the label id, as GetFieldData
                    // does for messages.
                    case "resourcename":
                        retVal = folder.Id;
                        break;

                    case "labellistvisibility":
                        retVal = folder.LabelListVisibility;
                        break;


                    case "messagelistvisibility":
                        retVal = folder.MessageListVisibility;
                        break;


                    case "messagestotal":
                        // The nullable count is formatted only when present. Example:
                        // MessagesTotal 42 gives "42", and no value gives "0", so a caller cannot
                        // tell a missing count from an empty label.
                        retVal = folder.MessagesTotal.HasValue ? string.Format("{0}", folder.MessagesTotal) : "0";
                        break;


                    case "messagesunread":
                        retVal = folder.MessagesUnread.HasValue ? string.Format("{0}", folder.MessagesUnread) : "0";
                        break;


                    case "name":
                        retVal = folder.Name;
                        break;


                    case "threadstotal":
                        retVal = folder.ThreadsTotal.HasValue ? string.Format("{0}", folder.ThreadsTotal) : "0";
                        break;


                    case "threadsunread":
                        retVal = folder.ThreadsUnread.HasValue ? string.Format("{0}", folder.ThreadsUnread) : "0";
                        break;


                    case "type":
                        retVal = folder.Type;
                        break;


                    default:
                        this.lastError.SetError("Invalid folder property name specified", GMError.GF_Error_15Missing_Param, propName);
                        // "!!ERROR!!" is the same marker that SaveRecord and the attachment
                        // getters return on failure.
                        retVal = "!!ERROR!!";
                        break;

                }
            }
            catch (GoogleApiException exIn)
            {
                if (exIn.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    retVal = "";
                }
                else
                {
                    throw exIn;
                }
            }
            catch (Exception)
            {
                throw;
            }


            return retVal;
        }


        /// <summary>
        /// Fetches a label by id, makes it the current folder and returns it. An empty UserID
        /// returns null with lastError set. A NotFound answer returns null without touching
        /// lastError or the current folder, and other exceptions are rethrown.
        /// </summary>
        public Google.Apis.Gmail.v1.Data.Label OpenFolder(string folderID)
        {
            Google.Apis.Gmail.v1.Data.Label folder = null;

            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return null;
            }


            try
            {
                folder = this.service.Users.Labels.Get(this.UserID, folderID).Execute();
                // Set only after Execute succeeds, so a failed lookup keeps the previous current
                // folder.
                this.m_currentFolder = folder;
            }
            catch (GoogleApiException exIn)
            {
                if (exIn.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    folder = null;
                }
                else
                {
                    throw exIn;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return folder;
        }


        /// <summary>
        /// Permanently removes messages that carry the TRASH label, in one batch delete. Returns
        /// true when the batch ran or the trash was empty. Returns false with lastError set on an
        /// empty UserID or an API error.
        /// </summary>
        public bool ClearDeletedRecords()
        {
            bool retVal = false;

            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return false;
            }


            try
            {
                // TRASH is the id of Gmail's system trash label. Fetching it first turns a missing
                // label into an error recorded in lastError.
                Google.Apis.Gmail.v1.Data.Label trashFolder = this.service.Users.Labels.Get(this.UserID, "TRASH").Execute();

                if (trashFolder != null)
                {
                    UsersResource.MessagesResource.ListRequest request = this.service.Users.Messages.List(this.UserID);

                    // A single id string is assigned where a list of ids is expected; the client
                    // library's Repeatable type converts it to a one-element list.
                    request.LabelIds = trashFolder.Id;

                    ListMessagesResponse listResult = null;

                    try
                    {
                        listResult = request.Execute();
                    }
                    catch (GoogleApiException exIn)
                    {
                        // A NotFound answer to the list call is taken to mean there is nothing to
                        // delete, and the method returns true at once.
                        if (exIn.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            return true;
                        }
                        else
                        {
                            throw exIn;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    // Only the messages on the first page of the list response go into the batch.
                    // NextPageToken is not followed here, so messages beyond that page stay in the
                    // trash until a later call lists them.
                    if (listResult.Messages != null && listResult.Messages.Count > 0)
                    {
                        BatchDeleteMessagesRequest requestDelete = new BatchDeleteMessagesRequest();
                        requestDelete.Ids = new List<string>();

                        for (int k = 0; k < listResult.Messages.Count; k++)
                        {
                            requestDelete.Ids.Add(listResult.Messages[k].Id);
                        }

                        // BatchDelete deletes the messages permanently rather than moving them.
                        // The ids come from the list entries.
                        this.service.Users.Messages.BatchDelete(requestDelete, this.UserID).Execute();

                        retVal = true;
                    }
                    else
                    {
                        retVal = true;
                    }
                }
                else
                {
                    this.lastError.SetError("Unable to acquire the TRASH label.", GMError.GF_Error_400Misc, "");
                    return false;
                }

                
            }
            catch (GoogleApiException exIn)
            {
                // Any API error from the label fetch, from the list call (other than NotFound) or
                // from the batch delete ends here. lastError gets the details and retVal is still
                // false.
                if (exIn.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    this.lastError.SetError("Could not locate the TRASH label for clearing.", GMError.GF_Error_400Misc, "");
                }
                else
                {
                    this.lastError.SetError("Exception received from Google API:", GMError.GF_Error_400Misc, exIn.Message);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;


        }


        /// <summary>
        /// Creates a label named folderName and makes it the current folder. The folder argument is
        /// recorded as the parent but not sent, and the new label's Name is exactly folderName. Any
        /// exception is caught: lastError gets its message and false is returned.
        /// </summary>
        public bool NewFolder(Google.Apis.Gmail.v1.Data.Label folder, string folderName)
        {
            bool retVal = false;

            try
            {
                // The parent is stored before the request, so it changes even when creation fails.
                this.m_currentFolderParent = folder;

                Google.Apis.Gmail.v1.Data.Label newLabel = new Google.Apis.Gmail.v1.Data.Label();

                newLabel.Name = folderName;

                UsersResource.LabelsResource.CreateRequest request = this.service.Users.Labels.Create(newLabel, this.UserID);

                // Execute returns the label as Gmail stored it, with its new id, and that label
                // becomes the current folder.
                this.m_currentFolder = request.Execute();

                retVal = true;
            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception creating a new folder", GMError.GF_Error_400Misc, ex.Message);
            }

            return retVal;
        }


        public Google.Apis.Gmail.v1.Data.Label GetCurrentFolder()
        {
            // Returns the folder left by OpenFolder or NewFolder, or null with lastError set when
            // neither has succeeded yet.
            if (this.m_currentFolder == null)
            {
                this.lastError.SetError("No current label folder in memory.", GMError.GF_Error_400Misc, "");
                return null;
            }

            return this.m_currentFolder;
            
        }


        // --Database Record Manipulation-----------------------------

        public Google.Apis.Gmail.v1.Data.Message OpenRecord(string messageId)
        {
            // Fetches one message by id and makes it the basis of the attachment methods. On
            // success the attachment list is rebuilt from its parts and pending label removals are
            // dropped. Returns null when the id is unknown (without touching lastError) or on an
            // error (with lastError set). Any failure before the fetch returns leaves the previous
            // attachment list in place.
            Google.Apis.Gmail.v1.Data.Message msg = null;

            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return null;
            }


            try
            {
                // Messages.Get with no format set returns the full message, whose payload tree
                // holds the headers, body data and attachment ids that the other methods read.
                Google.Apis.Gmail.v1.Data.Message workMsg = this.service.Users.Messages.Get(this.UserID, messageId).Execute();

                if (workMsg == null)
                {
                    this.lastError.SetError("No email found with that record ID", GMError.GF_Error_400Misc, "");
                    return null;
                }
                
                // msg is set before the attachment walk, so an exception inside the walk still
                // returns the fetched message, with lastError set by the general catch below.
                msg = workMsg;
                // Without this, removals queued for an earlier message would be sent with this
                // message's next SaveRecord update.
                LabelIDsToRemove = null;

                if (ListAttachments == null)
                {
                    ListAttachments = new List<MessagePart>();
                }

                // The same list object is reused and emptied, so the earlier message's parts are
                // never mixed in.
                ListAttachments.Clear();

                BuildAttachmentList(workMsg);                

            }
            catch (GoogleApiException exIn)
            {
                if (exIn.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }
                else
                {
                    this.lastError.SetError("Exception received from Google API:", GMError.GF_Error_400Misc, exIn.Message);
                }                
            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception opening the record", GMError.GF_Error_400Misc, ex.Message);
            }

            return msg;
        }


        /// <summary>
        /// The walk starts at the payload's children, and the payload itself is never added. A
        /// message whose whole payload is one named part with no children therefore yields an empty
        /// list.
        /// </summary>
        private void BuildAttachmentList(Google.Apis.Gmail.v1.Data.Message msg)
        {

            if (msg.Payload.Parts != null)
            { 
                BuildAttachmentListRecur(msg.Payload.Parts);
            }
        }


        /// <summary>
        /// Adds every part with a non-empty Filename in depth-first order, each part before its own
        /// children. Example: A, with no name, holding B "a.txt" and C "b.png", followed by D
        /// "c.pdf", gives the indices a.txt 0, b.png 1, c.pdf 2.
        /// </summary>
        private void BuildAttachmentListRecur(IList<MessagePart> msgParts)
        {
            
            if (msgParts == null || msgParts.Count == 0)
            {
                return;
            }

            foreach (MessagePart msgPart in msgParts)
            {
                // The file name is the only test. Inline images that carry a file name count as
                // attachments, and a named part that has children is added and then walked as
                // well.
                if (!String.IsNullOrEmpty(msgPart.Filename))
                {
                    ListAttachments.Add(msgPart);                    
                }

                if (msgPart.Parts != null)
                {
                    BuildAttachmentListRecur(msgPart.Parts);
                }
            }
        }


        /// <summary>
        /// Returns an empty MailMessage to be filled with SetFieldData and AddAttachment and passed
        /// to the MailMessage overload of SaveRecord. On failure it logs, sets lastError and
        /// returns null.
        /// </summary>
        public System.Net.Mail.MailMessage NewNetRecord()
        {
            System.Net.Mail.MailMessage newMsg = null;
            try
            {
                newMsg = new System.Net.Mail.MailMessage();
            }
            catch (Exception ex)
            {
                this.WriteLog("Exception creating a new record: " + ex.Message);
                this.lastError.SetError("Exception creating a new record", GMError.GF_Error_400Misc, ex.Message);
                return null;
            }
            
            return newMsg;
        }


        /// <summary>
        /// Returns an empty Gmail message for SetFieldData and the Gmail-message overload of
        /// SaveRecord. On failure it sets lastError, logs and returns null.
        /// </summary>
        public Google.Apis.Gmail.v1.Data.Message NewRecord()
        {
            Google.Apis.Gmail.v1.Data.Message newMsg = null;
            try
            {
                newMsg = new Google.Apis.Gmail.v1.Data.Message();
            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception creating a new record", GMError.GF_Error_400Misc, ex.Message);
                this.WriteLog("Exception creating a new record: " + ex.Message);
                return null;
            }

            return newMsg;
        }


        /// <summary>
        /// Reports whether Gmail returns a message for the id. Any failure, a NotFound answer
        /// included, is logged, put in lastError and gives false, so false does not tell an unknown
        /// id apart from a connection error.
        /// </summary>
        public bool RecordExists(string recordID)
        {
            bool retVal = false;

            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return false;
            }


            try
            {
                UsersResource.MessagesResource.GetRequest request = this.service.Users.Messages.Get(this.UserID, recordID);

                Google.Apis.Gmail.v1.Data.Message msg = null;

                try
                {
                    msg = request.Execute();

                    if (msg != null)
                    {
                        // Only a returned message whose Id equals recordID exactly counts as
                        // existing.
                        if (msg.Id == recordID)
                        {
                            retVal = true;
                        }
                    }
                }
                catch (Exception exIn)
                {
                    this.WriteLog("Exception checking if record exists: " + exIn.Message);
                    throw exIn;
                }

                
            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception while testing for record existence", GMError.GF_Error_400Misc, ex.Message);
                this.WriteLog("Exception checking if record exists: " + ex.Message);
                return false;
            }

            return retVal;
        }


        /// <summary>
        /// Deletion is not offered. After the UserID check the method records an
        /// unsupported-operation error and returns false without calling the API.
        /// </summary>
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            if (this.UserID == "")
            {
                this.lastError.SetError("No User ID specified.", GMError.GF_Error_15Missing_Param, "");
                return false;
            }

            this.lastError.SetError("Deletion of email records is unsupported.", GMError.GF_Error_400Misc, "");
            
            return false;
        }


        /// <summary>
        /// Saves a Gmail message object. A new message is sent, or inserted with the DRAFT label
        /// when optParams is "dontsend". An existing message has its labels modified from LabelIds
        /// and the queued removals. Returns the stored message's id and re-opens it, or "!!ERROR!!"
        /// with lastError set. optParams must not be null here, since a null reaches ToLower and
        /// ends in the catch.
        /// </summary>
        public string SaveRecord(Google.Apis.Gmail.v1.Data.Message msg, string parentID, string optParams, bool newRecord)
        {
            string recordID = "!!ERROR!!";

            try
            {
                bool bSend = true;

                if (optParams.ToLower() == "dontsend")
                {
                    bSend = false;
                }
                
                Google.Apis.Gmail.v1.Data.Message retMsg = null;

                if (newRecord)
                {

                    if (bSend)
                    {
                        retMsg = this.service.Users.Messages.Send(msg, this.UserID).Execute();
                    }
                    else
                    {
                        // The label list is replaced, not extended, so any labels set on msg
                        // before a dontsend insert are dropped and only DRAFT remains.
                        msg.LabelIds = new List<string>() { "DRAFT" };

                        retMsg = this.service.Users.Messages.Insert(msg, this.UserID).Execute();
                    }                    
                }
                else
                {
                    Google.Apis.Gmail.v1.UsersResource.MessagesResource.ModifyRequest request;

                    // The modify request adds every id now in msg.LabelIds. msg.LabelIds must not
                    // be null here, or the foreach throws into the catch.
                    Google.Apis.Gmail.v1.Data.ModifyMessageRequest mod = new Google.Apis.Gmail.v1.Data.ModifyMessageRequest();
                    foreach(string val in msg.LabelIds)
                    {
                        if (mod.AddLabelIds == null)
                        {
                            mod.AddLabelIds = new List<string>();
                        }
                        mod.AddLabelIds.Add(val);
                    }

                    // Removals come from the queue that SetFieldData fills under
                    // "labelidstoremove". SetFieldData also took those ids out of msg.LabelIds, so
                    // the same id is not both added and removed.
                    if (LabelIDsToRemove != null)
                    {
                        foreach( string val in LabelIDsToRemove)
                        { 
                            if (mod.RemoveLabelIds == null)
                            {
                                mod.RemoveLabelIds = new List<string>();
                            }
                            mod.RemoveLabelIds.Add(val);
                        }                        
                    }

                    // Modify takes the message id from msg, so msg must be a message that was
                    // opened or saved earlier.
                    request = this.service.Users.Messages.Modify(mod, this.UserID, msg.Id);

                    retMsg = request.Execute();

                    if (retMsg != null)
                    {
                        if (bSend)
                        {
                            this.service.Users.Messages.Send(retMsg, this.UserID);

                            retMsg = request.Execute();
                        }

                    }

                    

                    if (LabelIDsToRemove != null)
                    { 
                        LabelIDsToRemove.Clear();
                    }

                    // The queue is emptied and dropped after the update so that the same removals
                    // are not sent again with a later save.
                    LabelIDsToRemove = null;
                }
                
                // The stored message, opened again after the save, becomes m_currentMessage. Later
                // reads through that field see the server's copy, not the object that was passed in.
                if (retMsg != null)
                {
                    retMsg = this.OpenRecord(retMsg.Id);
                    recordID = retMsg.Id;
                    this.m_currentMessage = retMsg;
                }
                else
                {
                    // Reached when the API hands back no message; the id stays at the "!!ERROR!!"
                    // marker.
                    this.lastError.SetError("Failed to create or update event", GMError.GF_Error_3001Invalid_Rec_Num, "");
                    recordID = "!!ERROR!!";
                }


            }
            catch (Exception ex)
            {
                // Any exception, whether from the API or from a null optParams or LabelIds, is
                // recorded here, and the method returns "!!ERROR!!".
                this.lastError.SetError("Exception saving the record", GMError.GF_Error_400Misc, ex.Message);
            }

            return recordID;
        }


        /// <summary>
        /// Saves a MailMessage by converting it to MIME with MimeKit and Base64url-encoding that
        /// text through Encode into the Raw field. It then sends the message, or inserts it with
        /// the DRAFT label when optParams is "dontsend"; a null optParams means send. Returns the
        /// stored message's id and re-opens it, or "!!ERROR!!" with lastError set and the failure
        /// logged.
        /// </summary>
        public string SaveRecord(System.Net.Mail.MailMessage msg, string optParams, bool newRecord)
        {
            string recordID = "!!ERROR!!";

            try
            {
                // The body encoding is forced to UTF-8, the encoding the body is read back with,
                // which overrides any "bodyencoding" value set earlier through SetFieldData.
                msg.BodyEncoding = Encoding.UTF8;
                // Attachment streams added by AddAttachment must still be open and readable while
                // this conversion and the ToString below run.
                MimeKit.MimeMessage mimeMsg = MimeKit.MimeMessage.CreateFromMailMessage(msg);

                // ToString writes the whole message, headers and attachments included, as one MIME
                // text, which Encode turns into Base64url for Raw.
                Google.Apis.Gmail.v1.Data.Message workMsg = new Google.Apis.Gmail.v1.Data.Message { Raw = Encode(mimeMsg.ToString()) };

                bool bSend = true;

                if (optParams != null)
                {
                    if (optParams.ToLower() == "dontsend")
                    {
                        bSend = false;
                    }
                }


                Google.Apis.Gmail.v1.Data.Message retMsg = null;

                if (newRecord)
                {                    
                    if (bSend)
                    {
                        retMsg = this.service.Users.Messages.Send(workMsg, this.UserID).Execute();
                    }
                    else
                    {
                        // A dontsend insert stores the message with only the DRAFT label.
                        workMsg.LabelIds = new List<string> { "DRAFT" };

                        retMsg = this.service.Users.Messages.Insert(workMsg, this.UserID).Execute();
                    }


                }
                else
                {
                    Google.Apis.Gmail.v1.Data.ModifyMessageRequest updReq = new Google.Apis.Gmail.v1.Data.ModifyMessageRequest();
                    foreach(string s in workMsg.LabelIds)
                    {
                        updReq.AddLabelIds.Add(s);
                    }

                    if (!bSend)
                    {                        
                        updReq.AddLabelIds.Add("DRAFT");
                        retMsg = this.service.Users.Messages.Modify(updReq, this.UserID, workMsg.Id).Execute();
                    }
                    else
                    {
                        Google.Apis.Gmail.v1.UsersResource.MessagesResource.ModifyRequest request = this.service.Users.Messages.Modify(updReq, this.UserID, workMsg.Id);
                        retMsg = request.Execute();
                        if (retMsg != null)
                        {
                            this.service.Users.Messages.Send(retMsg, this.UserID);
                            retMsg = request.Execute();
                        }
                    }
                }

                if (retMsg != null)
                {
                    // Send and Insert answer with ids and labels only, so the stored message is
                    // opened to make its fields and attachments readable.
                    retMsg = this.OpenRecord(retMsg.Id);
                    recordID = retMsg.Id;
                    this.m_currentMessage = retMsg;
                }
                else
                {
                    this.WriteLog("Error saving the record record");
                    this.lastError.SetError("Failed to create or update event", GMError.GF_Error_3001Invalid_Rec_Num, "");
                    recordID = "!!ERROR!!";
                }


            }
            catch (Exception ex)
            {
                this.WriteLog("Exception saving the record record: " + ex.Message);
                this.lastError.SetError("Exception saving the record", GMError.GF_Error_400Misc, ex.Message);
            }

            return recordID;
        }


        /// <summary>
        /// Gunzips a byte array into a new MemoryStream positioned at its start. Null input returns
        /// null, which AddAttachment reports as an invalid data stream. Data that is not valid gzip
        /// throws, and the exception is rethrown after logging.
        /// </summary>
        private MemoryStream Decompress(byte[] data)
        {
            this.WriteLog("Entered Decompress subroutine");
            if (data == null)
            {
                this.WriteLog("Data is null, exiting.");
                return null;
            }
            
            this.WriteLog("Allocating Stream and Result data streams");
            MemoryStream ms = new MemoryStream(data);
            MemoryStream result = new MemoryStream();

            try
            {
                // Disposing the GZipStream also disposes the input stream it wraps. The result
                // stream is not wrapped and stays open for the caller.
                using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                {
                    this.WriteLog("Using DecompressionStream.CopyTo function...");
                    gzip.CopyTo(result);

                    this.WriteLog("Setting result stream position to 0");
                    // Position goes back to 0 so that the next reader, the attachment, starts at
                    // the first byte rather than at the end where CopyTo left it.
                    result.Position = 0;
                }
            }
            catch (Exception)
            {
                this.WriteLog("Throwing exception!");
                throw;
            }            

            // An empty result is only logged; the stream is returned either way.
            if (result.Length > 0)
            {
                this.WriteLog("Result length: " + result.Length.ToString());
            }
            else
            {
                this.WriteLog("Result length is 0 or less. Bad write?");
            }

            this.WriteLog("Exiting Decompress subroutine");
            return result;

        }
        

        /// <summary>
        /// Adds an in-memory attachment to a MailMessage, gunzipping the bytes first when
        /// isCompressed is true. Returns false with lastError set when the data is null or any step
        /// throws. Each step is logged while logging is on.
        /// </summary>
        public bool AddAttachment(System.Net.Mail.MailMessage msg, byte[] data, string filename, bool isCompressed)
        {
            bool retVal = true;

            // lastError is cleared first so that a false return can be read together with the
            // error set during this call.
            this.lastError.ClearError();

            this.WriteLog("Entered AddAttachment MailHandler subroutine");
            try
            {
                this.WriteLog("Determining File Stream data type");
                MemoryStream fsData;
                if (isCompressed)
                {
                    this.WriteLog("Data is compressed, decompressing...");
                    fsData = Decompress(data);
                }
                else
                {
                    this.WriteLog("Data is uncompressed, allocating data as new memory stream");
                    // The MemoryStream uses the caller's array as its buffer instead of copying
                    // it, so changing the array before the message is saved changes the
                    // attachment. A null array throws here and ends in the catch, since only the
                    // compressed path returns null.
                    fsData = new MemoryStream(data);
                }


                if (fsData == null)
                {
                    this.WriteLog("ERROR - Attachment data stream is invalid");
                    this.lastError.SetError("Attachment data stream is invalid.", GMError.GF_Error_400Misc, "");
                    retVal = false;
                }
                else
                {
                    this.WriteLog("Attachment is valid. Creating new attachment object.");
                    // The attachment keeps the stream open. The stream is read when SaveRecord
                    // converts the message, and nothing in this class disposes it.
                    System.Net.Mail.Attachment newAttachment = new System.Net.Mail.Attachment(fsData, filename);

                    this.WriteLog("Adding attachment to message.");
                    msg.Attachments.Add(newAttachment);

                    this.WriteLog("Contents of attachment array:");
                    // Logs the name and stream length of every attachment on the message, earlier
                    // ones included.
                    foreach(System.Net.Mail.Attachment att in msg.Attachments)
                    {
                        this.WriteLog(string.Format("Name: {0}, Size: {1}", att.Name, att.ContentStream.Length));
                    }

                }
            }
            catch (Exception ex)
            {
                this.WriteLog("ERROR - Exception adding attachment: " + ex.Message);
                this.lastError.SetError("Exception adding attachment", GMError.GF_Error_400Misc, ex.Message);
                retVal = false;
            }

            this.WriteLog("Exiting the AddAttachment subroutine.");
            return retVal;
        }


        /// <summary>
        /// Adds a file from disk as an attachment named filename; that name need not match the file
        /// name in filePath.
        /// </summary>
        public bool AddAttachment(System.Net.Mail.MailMessage msg, string filePath, string filename)
        {
            bool retVal = true;

            this.lastError.ClearError();

            try
            {
                // The file is opened for the life of the attachment. Failures are recorded in
                // lastError, and false is returned.
                System.Net.Mail.Attachment newAttachment = new System.Net.Mail.Attachment(new FileStream(filePath, FileMode.Open), filename);

                msg.Attachments.Add(newAttachment);
            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception adding attachment", GMError.GF_Error_400Misc, ex.Message);
                retVal = false;
            }

            return retVal;
        }


        /// <summary>
        /// Returns 0 when no message has been opened yet. lastError is cleared on entry.
        /// </summary>
        public int GetAttachmentCount(Google.Apis.Gmail.v1.Data.Message msg)
        { 
            int retVal = 0;

            this.lastError.ClearError();

            try
            {
                if (ListAttachments != null)
                {
                    // This returns the count for the message last opened by OpenRecord or saved,
                    // which is the current record.
                    return ListAttachments.Count;
                }
            }
            catch (Exception)
            {
                throw;
            }
            
            return retVal;
        }


        /// <summary>
        /// Counts the parts with a non-empty Filename in a part tree, using the same test and order
        /// as BuildAttachmentListRecur, and nested parts add their own counts. Example: an unnamed
        /// A holding two named parts, followed by a named D, gives 2 from A's children plus 1 for
        /// D, 3 in all.
        /// </summary>
        private int GetAttachmentCountFromParts(IList<MessagePart> msgPart)
        {
            int total = 0;

            if (msgPart != null)
            {
                if (msgPart.Count > 0)
                {
                    foreach (MessagePart msgSubPart in msgPart)
                    {
                        if (!String.IsNullOrEmpty(msgSubPart.Filename))
                        {
                            total++;
                        }

                        if (msgSubPart.Parts != null)
                        {
                            total += GetAttachmentCountFromParts(msgSubPart.Parts);
                        }
                    }
                }

            }

            return total;
        }


        /// <summary>
        /// Downloads the bytes of one attachment by its index in the list built by OpenRecord and
        /// stores its file name in fileName. An index past the end returns null with
        /// GF_Error_14Bad_Index, and API or decoding exceptions reach the caller. msg must be the
        /// message the list was built from, because its Id goes into the download request.
        /// </summary>
        public byte[] GetAttachmentData(Google.Apis.Gmail.v1.Data.Message msg, int index, ref string fileName)
        {
            byte[] retVal = null;

            this.lastError.ClearError();

            try
            {
                if (ListAttachments != null)
                {
                    if (ListAttachments.Count >= 0)
                    {


                        // Example: with 3 attachments, indices 0 to 2 pass and 3 > 2 fails; with
                        // none, even 0 > -1 fails. A negative index passes this test, and
                        // ElementAt then throws ArgumentOutOfRangeException.
                        if (index > ListAttachments.Count - 1)
                        {
                            this.lastError.SetError("Index out of bounds.", GMError.GF_Error_14Bad_Index, "");
                            return null;
                        }

                        MessagePart msgPart = ListAttachments.ElementAt(index);
                        // The part holds only an AttachmentId, so its data is fetched with a
                        // separate attachments request. The Base64url alphabet is mapped back to
                        // standard Base64 before decoding.
                        retVal = Convert.FromBase64String(
                            new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msg.Id, msgPart.Body.AttachmentId)
                                .Execute().Data.Replace('-', '+').Replace('_', '/'));

                        // fileName is written only on success, so after any failure the caller's
                        // variable keeps its old value.
                        fileName = msgPart.Filename;

                    }
                    else
                    {
                        this.lastError.SetError("No attachments found for the message.", GMError.GF_Error_14Bad_Index, "");
                        return null;
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }

            return retVal;
        }


        /// <summary>
        /// Walks a part tree in BuildAttachmentListRecur order, counting named parts in fileIdx,
        /// and downloads the part whose position equals index, setting fileName from it.
        /// </summary>
        private byte[] GetAttachmentDataFromParts(IList<MessagePart> msgPart, int index, string msgId, ref string fileName, int fileIdx = 0)
        {
            byte[] retVal = null;
            if (msgPart != null)
            {
                if (msgPart.Count > 0)
                {
                    foreach (MessagePart msgSubPart in msgPart)
                    {
                                              
                        if (!String.IsNullOrEmpty(msgSubPart.Filename))
                        {
                            if (fileIdx == index)
                            {

                                retVal = Convert.FromBase64String(
                                    new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msgId, msgSubPart.Body.AttachmentId)
                                        .Execute().Data.Replace('-', '+').Replace('_', '/'));

                                fileName = msgSubPart.Filename;
                                break;
                            }

                            fileIdx++;
                        }

                        if (msgSubPart.Parts != null)
                        {
                            retVal = GetAttachmentDataFromParts(msgSubPart.Parts, index, msgId, ref fileName, fileIdx);
                            if (retVal != null)
                            {
                                break;
                            }
                        }
                    }
                }

            }

            return retVal;

            

        }


        /// <summary>
        /// Downloads one attachment by its index in the OpenRecord list and writes it to filePath.
        /// Unlike GetAttachmentData it catches every exception, puts the message in lastError and
        /// returns false.
        /// </summary>
        public bool SaveAttachmentToFile(Google.Apis.Gmail.v1.Data.Message msg, string filePath, int index)
        {
            bool retVal = true;

            this.lastError.ClearError();

            try
            {
                if (ListAttachments != null)
                {
                    if (ListAttachments.Count >= 0)
                    {
                        if (index > ListAttachments.Count - 1)
                        {
                            this.lastError.SetError("Index out of bounds.", GMError.GF_Error_14Bad_Index, "");
                            return false;
                        }


                        MessagePart msgPart = ListAttachments.ElementAt(index);
                        byte[] fileData = Convert.FromBase64String(
                                        new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msg.Id, msgPart.Body.AttachmentId)
                                            .Execute().Data.Replace('-', '+').Replace('_', '/'));

                        // WriteAllBytes creates the file or overwrites an existing one; the
                        // directory must already exist, or it throws into the catch.
                        File.WriteAllBytes(filePath, fileData);
                    }
                    else
                    {
                        this.lastError.SetError("No attachments found for the message.", GMError.GF_Error_14Bad_Index, "");
                        return false;
                    }
                    
                }
            }
            catch(Exception ex)
            {
                this.lastError.SetError("Exception encountered while saving attachment to file", GMError.GF_Error_400Misc, ex.Message);
                return false;
            }

            return retVal;
        }// End SaveAttachmentToFile()



        /// <summary>
        /// Walks the part tree in BuildAttachmentListRecur order, counting named parts in fileIdx,
        /// and writes the part at position index to filePath.
        /// </summary>
        private bool SaveAttachmentFromParts(IList<MessagePart> msgPart, string msgId, int index, string filePath, int fileIdx = 0)
        {

            bool retState = false;

            if (msgPart != null)
            {
                if (msgPart.Count > 0)
                {
                    foreach (MessagePart msgSubPart in msgPart)
                    {
                        if (!String.IsNullOrEmpty(msgSubPart.Filename))
                        {
                            if (fileIdx == index)
                            {
                                MessagePartBody attachPart = new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msgId, msgSubPart.Body.AttachmentId).Execute();
                                byte[] fileData = Convert.FromBase64String(attachPart.Data.Replace('-', '+').Replace('_', '/'));

                                File.WriteAllBytes(filePath, fileData);
                                break;
                            }

                            fileIdx++;
                        }

                        if (msgSubPart.Parts != null)
                        {
                            retState = SaveAttachmentFromParts(msgSubPart.Parts, msgId, index, filePath, fileIdx);
                            if (retState)
                            {
                                break;
                            }
                        }
                    }
                }

            }

            return retState;
        }


        /// <summary>
        /// Returns the Content-ID header of the attachment at index in the OpenRecord list. It
        /// gives "" when the part has no such header, or "!!ERROR!!" with lastError set when the
        /// index is past the end.
        /// </summary>
        public string GetAttachmentContentID(Google.Apis.Gmail.v1.Data.Message msg, int index)
        {
            string retVal = "";

            this.lastError.ClearError();

            try
            {
                if (ListAttachments != null)
                {
                    if (ListAttachments.Count >= 0)
                    {

                        if (index > ListAttachments.Count - 1)
                        {
                            this.lastError.SetError("Index out of bounds.", GMError.GF_Error_14Bad_Index, "");
                            return "!!ERROR!!";
                        }

                        MessagePart msgPart = ListAttachments.ElementAt(index);
                        // GetPayloadField matches the field name case-insensitively and accepts
                        // both the Content-Id and Content-ID spellings. A part with no header list
                        // makes its loop throw, and the exception reaches the caller.
                        retVal = GetPayloadField(msgPart.Headers, "ContentId");

                    }
                    else
                    {
                        this.lastError.SetError("No attachments found for the message.", GMError.GF_Error_14Bad_Index, "");
                        return "!!ERROR!!";
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }


        /// <summary>
        /// Walks the part tree in BuildAttachmentListRecur order and returns the Content-ID of the
        /// named part at position index; "" means not found.
        /// </summary>
        private string GetAttachmentContentIDFromParts(IList<MessagePart> msgPart, int index, int fileIdx = 0)
        {
            string retVal = "";
            if (msgPart != null)
            {
                if (msgPart.Count > 0)
                {
                    foreach (MessagePart msgSubPart in msgPart)
                    {
                        if (!String.IsNullOrEmpty(msgSubPart.Filename))
                        {
                            if (fileIdx == index)
                            {
                                retVal = GetPayloadField(msgSubPart.Headers, "ContentId");
                                break;
                            }

                            fileIdx++;
                        }

                        if (msgSubPart.Parts != null)
                        {
                            retVal = GetAttachmentContentIDFromParts(msgSubPart.Parts, index, fileIdx);
                            if (retVal != "")
                            {
                                break;
                            }
                        }
                    }
                }

            }

            return retVal;



        }


        /// <summary>
        /// Returns the file name of the attachment at index in the OpenRecord list, or "!!ERROR!!"
        /// with lastError set when the index is past the end. The name comes from the stored part,
        /// so no API call is made.
        /// </summary>
        public string GetAttachmentName(Google.Apis.Gmail.v1.Data.Message msg, int index)
        {
            string retVal = "";

            this.lastError.ClearError();

            try
            {
                if (ListAttachments != null)
                {
                    if (ListAttachments.Count >= 0)
                    {
                        if (index > ListAttachments.Count - 1)
                        {
                            this.lastError.SetError("Index out of bounds.", GMError.GF_Error_14Bad_Index, "");
                            return "!!ERROR!!";
                        }

                        retVal = ListAttachments.ElementAt(index).Filename;
                    }
                    else
                    {
                        this.lastError.SetError("No attachments found for the message.", GMError.GF_Error_14Bad_Index, "");
                        return "!!ERROR!!";
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }


        /// <summary>
        /// Walks the part tree in BuildAttachmentListRecur order and returns the file name at
        /// position index; "" means not found.
        /// </summary>
        private string GetAttachmentNameFromParts(IList<MessagePart> msgPart, int index, int fileIdx = 0)
        {
            string retVal = "";
            if (msgPart != null)
            {
                if (msgPart.Count > 0)
                {
                    foreach (MessagePart msgSubPart in msgPart)
                    {
                        if (!String.IsNullOrEmpty(msgSubPart.Filename))
                        {
                            if (fileIdx == index)
                            {
                                retVal = msgSubPart.Filename;
                                break;
                            }

                            fileIdx++;
                        }

                        if (msgSubPart.Parts != null)
                        {
                            retVal = GetAttachmentNameFromParts(msgSubPart.Parts, index, fileIdx);
                            if (retVal != "")
                            {
                                break;
                            }
                        }
                    }
                }

            }

            return retVal;
        }

                
        /// <summary>
        /// Writes one field of a Gmail message by name, case-insensitively. Message and payload
        /// properties are set directly, "labelids" and "labelidstoremove" edit labels, and any
        /// other name becomes a header through SetPayloadField. Returns false with lastError set
        /// for an unknown name or an exception. Read-only names record an error and leave the
        /// message unchanged.
        /// </summary>
        public bool SetFieldData(Google.Apis.Gmail.v1.Data.Message msg, string field, string value)
        {
            bool retVal = true;

            try
            {
                switch (field.ToLower())
                {
                    case "etag":
                        msg.ETag = value;
                        break;

                    case "historyid":
                        this.lastError.SetError("This field is a read-only field.", GMError.GF_Error_30Invalid_Field_Name, field);
                        break;

                    case "id":
                        this.lastError.SetError("This field is a read-only field.", GMError.GF_Error_30Invalid_Field_Name, field);
                        break;
                    case "internaldate":
                        this.lastError.SetError("This field is a read-only field.", GMError.GF_Error_30Invalid_Field_Name, field);
                        break;

                    // Adds one label id without duplicating it, creating the list first when it is
                    // null. Example: LabelIds ["INBOX"] with value "STARRED" gives ["INBOX",
                    // "STARRED"], while value "INBOX" leaves the list as it is.
                    case "labelids":
                        if (msg.LabelIds != null)
                        {
                            if (msg.LabelIds.Contains(value))
                            {
                                break;
                            }
                            msg.LabelIds.Add(value);
                        }
                        else
                        {
                            msg.LabelIds = new List<string>();
                            msg.LabelIds.Add(value);
                        }
                        break;


                    // Queues the id for removal at the next SaveRecord update and takes it out of
                    // the local label list. Nothing is queued when msg.LabelIds is null, and a
                    // second call with the same id does nothing.
                    case "labelidstoremove":
                        if (msg.LabelIds != null)
                        {
                            if (this.LabelIDsToRemove == null)
                            {
                                this.LabelIDsToRemove = new List<string>();
                            }
                            if (this.LabelIDsToRemove.Contains(value))
                            {
                                break;
                            }
                            this.LabelIDsToRemove.Add(value);

                            if (msg.LabelIds.Contains(value))
                            {
                                msg.LabelIds.Remove(value);
                            }
                        }
                        break;


                    case "body":
                    case "payloadbody":
                        // The payload part is created on demand here and in the payload cases
                        // below, so these fields can be set on a message from NewRecord.
                        if (msg.Payload == null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        // SetBody stores the text as UTF-8 in Base64url, the form GetBody reads
                        // back.
                        msg.Payload.Body = this.SetBody(value);
                        break;

                    case "payloadetag":
                        if (msg.Payload == null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.ETag = value;
                        break;

                    case "payloadfilename":
                        if (msg.Payload == null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.Filename = value;
                        break;

                    case "payloadmimetype":
                        if (msg.Payload == null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.MimeType = value;
                        break;

                    case "payloadpartid":
                        if (msg.Payload == null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.PartId = value;
                        break;

                    case "payloadparts":
                        this.lastError.SetError("This field is a read-only field.", GMError.GF_Error_30Invalid_Field_Name, field);
                        break;

                    case "raw":
                        this.lastError.SetError("This field is a read-only field.", GMError.GF_Error_30Invalid_Field_Name, field);
                        break;

                    case "sizeestimate":
                        // A value that is not an integer makes Convert.ToInt32 throw
                        // FormatException, which the catch below turns into a false return.
                        msg.SizeEstimate = Convert.ToInt32(value);
                        break;

                    case "snippet":
                        msg.Snippet = value;
                        break;

                    case "threadid":
                        msg.ThreadId = value;
                        break;

                    default:
                        // Both branches add the header the same way; this branch first creates
                        // whichever of the payload or header list is missing.
                        if (msg.Payload == null || msg.Payload.Headers == null)
                        {
                            MessagePartHeader payField = this.SetPayloadField(field, value);

                            if (payField != null)
                            {
                                if (msg.Payload == null)
                                {
                                    msg.Payload = new MessagePart();
                                }
                                if (msg.Payload.Headers == null)
                                {
                                    msg.Payload.Headers = new List<MessagePartHeader>();
                                }

                                // Headers are appended, never replaced. Setting "subject" twice
                                // leaves two Subject headers, and GetPayloadField returns the
                                // first non-empty one.
                                msg.Payload.Headers.Add(payField);
                            }
                            else
                            {
                                this.lastError.SetError("Invalid field name specified.", GMError.GF_Error_154Undefined_Field, field);
                                retVal = false;
                            }
                        }
                        else
                        {
                            MessagePartHeader payField = this.SetPayloadField(field, value);

                            if (payField != null)
                            {
                                msg.Payload.Headers.Add(payField);
                            }
                            else
                            {
                                this.lastError.SetError("Invalid field name specified.", GMError.GF_Error_154Undefined_Field, field);
                                retVal = false;
                            }
                        }


                        break;


                }
            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception setting field data", GMError.GF_Error_400Misc, ex.Message);
                retVal = false;
            }

            return retVal;
        }


        /// <summary>
        /// Reads one field of a Gmail message by name, case-insensitively, and returns it as text.
        /// Properties and body parts are read directly; any other name is looked up among the
        /// top-level payload headers by GetPayloadField, where an unknown name just gives "". Any
        /// exception, such as a missing payload or label list, gives "" with lastError set.
        /// </summary>
        public string GetFieldData(Google.Apis.Gmail.v1.Data.Message msg, string field)
        {
            string retVal = "";

            try
            {
                string snippet = "";

                switch (field.ToLower())
                {
                    case "etag":
                        retVal = msg.ETag;
                        break;

                    case "historyid":
                        retVal = msg.HistoryId.HasValue ? msg.HistoryId.ToString() : "";
                        break;

                    case "id":
                    case "resourcename":
                        retVal = msg.Id;
                        break;
                    case "internaldate":
                    case "creationdate":
                    case "created":
                        // InternalDate counts milliseconds since the epoch and is shown in UTC
                        // with the current culture's format. Example: 86,400,000 gives one day
                        // after the epoch at midnight. "creationdate" and "created" read this
                        // value, not a header.
                        if (msg.InternalDate.HasValue)
                        {
                            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            retVal = epoch.AddMilliseconds(msg.InternalDate.Value).ToString();
                        }
                        break;

                    case "internaldateraw":
                        if (msg.InternalDate.HasValue)
                        {
                            // Returned as the plain millisecond count, with no conversion.
                            retVal = msg.InternalDate.Value.ToString();
                        }
                        break;

                    case "labelids":
                        // Ids are joined with "\n". Example: ["INBOX", "UNREAD"] gives
                        // "INBOX\nUNREAD", and an empty list gives "".
                        if (msg.LabelIds.Count > 0)
                        {
                            retVal += msg.LabelIds[0];
                            for (int k = 1; k < msg.LabelIds.Count; k++)
                            {
                                retVal += "\n";
                                retVal += msg.LabelIds[k];
                            }
                        }
                        break;

                    case "body":
                    case "payloadbody":
                        // A payload with no parts but a body is read directly, and only when its
                        // MIME type contains "plain"; any other single-part type, such as
                        // text/html, gives "". A payload with parts, or with neither parts nor
                        // body, goes to GetNestedBody, which gives "" for a null list.
                        if (msg.Payload.Parts == null && msg.Payload.Body != null)
                        {
                            if (!msg.Payload.MimeType.ToLower().Contains("plain"))
                                break;

                            retVal = this.GetBody(msg.Payload.Body);
                        }
                        else
                        {
                            retVal = this.GetNestedBody(msg.Payload.Parts, "");
                        }
                        break;

                    case "htmlbody":
                        // Same rules as "body", but this case selects parts whose MIME type
                        // contains "html".
                        if (msg.Payload.Parts == null && msg.Payload.Body != null)
                        {
                            if (!msg.Payload.MimeType.ToLower().Contains("html"))
                                break;

                            retVal = this.GetHTMLBody(msg.Payload.Body);
                        }
                        else
                        {
                            retVal = this.GetNestedHTMLBody(msg.Payload.Parts, "");
                        }
                        break;


                    case "isbodyhtml":
                        if (msg.Payload.Parts == null && msg.Payload.Body != null)
                        {
                            // For a single-part payload the answer comes from a case-sensitive
                            // test on the MIME type; a payload with parts is searched by
                            // GetBodyHTML. Either way the result is "true" or "false".
                            retVal = msg.Payload.MimeType.Contains("html") ? "true" : "false";
                        }
                        else
                        {
                            retVal = this.GetBodyHTML(msg.Payload.Parts);
                        }
                        break;

                    case "payloadetag":
                        retVal = msg.Payload.ETag;
                        break;

                    case "payloadfilename":
                        retVal = msg.Payload.Filename;
                        break;

                    case "payloadmimetype":
                        retVal = msg.Payload.MimeType;
                        break;

                    case "payloadpartid":
                        retVal = msg.Payload.PartId;
                        break;


                    case "sizeestimate":
                        retVal = msg.SizeEstimate.HasValue ? msg.SizeEstimate.ToString() : "";
                        break;

                    case "snippet":
                        snippet = msg.Snippet;

                        if (!string.IsNullOrEmpty(snippet))
                        { 
                            // Gmail returns snippets with HTML entities. "&amp;" is replaced after
                            // the others, so text such as "&amp;lt;" becomes "&lt;" rather than
                            // "<".
                            retVal = snippet.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&").Replace("&#39;", "'");
                        }
                        else
                        {
                            retVal = "";
                        }

                        break;

                    case "threadid":
                        retVal = msg.ThreadId;
                        break;

                    default:
                        // Only the top-level payload headers are searched; headers of nested parts
                        // are not read here.
                        if (msg.Payload.Headers != null)
                        {
                            retVal = this.GetPayloadField(msg.Payload.Headers, field);
                        }
                        else
                        { 
                            this.lastError.SetError("Invalid field name specified.", GMError.GF_Error_154Undefined_Field, field);
                            retVal = "";
                        }

                        break;
                }

            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception setting field data", GMError.GF_Error_400Misc, ex.Message);
                retVal = "";
            }

            return retVal;
        }



        /// <summary>
        /// Writes one field of a MailMessage by name, case-insensitively. Recipient fields take
        /// ';'-separated lists and append to what the message already holds, and choice fields map
        /// known words with the fallbacks shown in each case. Returns false with lastError set for
        /// an unknown name or when a value throws, such as an address MailAddress cannot parse.
        /// </summary>
        public bool SetFieldData(System.Net.Mail.MailMessage msg, string field, string value)
        {
            bool retVal = true;

            try
            {
                switch (field.ToLower())
                {
                    case "body":
                        msg.Body = value;
                        // "body" and "htmlbody" share Body and differ only in IsBodyHtml, so the
                        // later of the two calls wins.
                        msg.IsBodyHtml = false;
                        break;

                    case "htmlbody":
                        msg.Body = value;
                        msg.IsBodyHtml = true;
                        break;

                    case "bcc":
                        if (value != "")
                        {
                            // Each ';'-separated piece is added on its own. Example:
                            // "first;second" adds two recipients. A trailing ';' leaves an empty
                            // last piece whose Add throws, so the pieces before it stay on the
                            // message and false is returned.
                            string[] bccs = value.Split(';');
                            for (int k = 0; k < bccs.Length; k++)
                            {
                                msg.Bcc.Add(bccs[k]);
                            }
                        }
                        break;

                    case "bodyencoding":
                        // Only "utf8" and "unicode" are recognised; any other value selects
                        // Encoding.Default.
                        if (value.ToLower() == "utf8")
                        {
                            msg.BodyEncoding = System.Text.Encoding.UTF8;
                        }
                        else if (value.ToLower() == "unicode")
                        {
                            msg.BodyEncoding = System.Text.Encoding.Unicode;
                        }
                        else
                        {
                            msg.BodyEncoding = System.Text.Encoding.Default;
                        }
                        break;


                    // Values other than the four listed set TransferEncoding.Unknown.
                    case "bodytransferencoding":
                        if (value.ToLower() == "base64")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                        }
                        else if (value.ToLower() == "8bit")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.EightBit;
                        }
                        else if (value.ToLower() == "quotedprintable")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.QuotedPrintable;
                        }
                        else if (value.ToLower() == "7bit")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.SevenBit;
                        }
                        else
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.Unknown;
                        }
                        break;

                    case "cc":
                        if (value != "")
                        {
                            string[] ccs = value.Split(';');
                            for (int k = 0; k < ccs.Length; k++)
                            {
                                msg.CC.Add(ccs[k]);
                            }
                        }
                        break;


                    case "deliverynotificationoptions":
                        // A value that matches none of the five names leaves the option unchanged.
                        if (value.ToLower() == "delay")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.Delay;
                        }
                        else if (value.ToLower() == "never")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.Never;
                        }
                        else if (value.ToLower() == "none")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.None;
                        }
                        else if (value.ToLower() == "onfailure")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.OnFailure;
                        }
                        else if (value.ToLower() == "onsuccess")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.OnSuccess;
                        }
                        break;

                    case "from":
                        if (value != "")
                        {
                            // An empty value is ignored. A value MailAddress cannot parse throws
                            // FormatException, which the catch below handles.
                            msg.From = new System.Net.Mail.MailAddress(value);
                        }
                        break;

                    // "bodyformat" takes "html" and "isbodyhtml" takes "true"; any other value
                    // turns HTML off in both cases.
                    case "bodyformat":
                        if (value.ToLower() == "html")
                        {
                            msg.IsBodyHtml = true;
                        }
                        else
                        { 
                            msg.IsBodyHtml = false;
                        }
                        break;

                    case "isbodyhtml":
                        msg.IsBodyHtml = value.ToLower() == "true" ? true : false;
                        break;

                    case "priority":
                        if (value.ToLower() == "high")
                        {
                            msg.Priority = System.Net.Mail.MailPriority.High;
                        }
                        else if (value.ToLower() == "low")
                        {
                            msg.Priority = System.Net.Mail.MailPriority.Low;
                        }
                        else
                        {
                            // Anything other than "high" or "low" gives Normal.
                            msg.Priority = System.Net.Mail.MailPriority.Normal;
                        }
                        break;

                    case "replyto":
                    case "replytolist":
                        if (value != "")
                        {
                            string[] reps = value.Split(';');
                            for (int k = 0; k < reps.Length; k++)
                            {
                                msg.ReplyToList.Add(reps[k]);
                            }
                        }
                        break;

                    case "sender":
                        if (value != "")
                        {
                            msg.Sender = new System.Net.Mail.MailAddress(value);
                        }
                        break;

                    case "subject":
                        msg.Subject = value;
                        break;


                    case "subjectencoding":
                        if (value.ToLower() == "utf8")
                        {
                            msg.SubjectEncoding = System.Text.Encoding.UTF8;
                        }
                        else if (value.ToLower() == "unicode")
                        {
                            msg.SubjectEncoding = System.Text.Encoding.Unicode;
                        }
                        else
                        {
                            msg.SubjectEncoding = System.Text.Encoding.Default;
                        }
                        break;

                    case "to":
                        if (value != "")
                        {
                            string[] tos = value.Split(';');
                            for (int k = 0; k < tos.Length; k++)
                            {
                                msg.To.Add(tos[k]);
                            }
                        }
                        break;

                    default:
                        this.lastError.SetError("Invalid field name specified.", GMError.GF_Error_154Undefined_Field, field);
                        retVal = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                this.lastError.SetError("Exception setting field data", GMError.GF_Error_400Misc, ex.Message);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Encodes text as UTF-8 in Base64url for a Gmail body. Unlike Encode it keeps the '='
        /// padding. Example: "Hi" gives "SGk=".
        /// </summary>
        private MessagePartBody SetBody(string value)
        {
            MessagePartBody retVal = new MessagePartBody();

            string rawData = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
            rawData = rawData.Replace("+", "-");
            rawData = rawData.Replace("/", "_");

            retVal.Data = rawData;

            return retVal;
        }


        /// <summary>
        /// Walks a part tree and appends to curr the Content-Type header of each leaf part that has
        /// body data. When it meets a part with children it returns that subtree's result at once,
        /// so parts after it in the same list are not read.
        /// </summary>
        private string GetBodyEncoding(IList<MessagePart> part, string curr)
        {

            string retVal = curr;

            if (part != null)
            {
                foreach (MessagePart body in part)
                {
                    if (body.Parts == null)
                    {
                        if (body.Body != null && body.Body.Data != null)
                        {
                            foreach (MessagePartHeader header in body.Headers)
                            {
                                if (header.Name.ToLower() == "content-type")
                                {
                                    retVal += header.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        return (GetBodyEncoding(body.Parts, retVal));
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Returns "true" when a leaf part with a body has a MIME type containing "html". As soon
        /// as a part with children is met, that subtree's answer is returned and later siblings are
        /// not examined.
        /// </summary>
        private string GetBodyHTML(IList<MessagePart> part)
        {

            string retVal = "false";

            if (part != null)
            {
                foreach (MessagePart body in part)
                {

                    if (body.Parts == null)
                    {
                        if (body.Body != null && body.MimeType.Contains("html"))
                        {
                            retVal = "true";
                            break;
                        }
                    }
                    else
                    {
                        return (GetBodyHTML(body.Parts)); // Recursive to find text/html records
                    }
                }
            }

            return retVal;


        }


        /// <summary>
        /// Collects the decoded text of text/plain leaves, joining plain leaves in one list in
        /// order. The first part with children ends the walk with its subtree's result. Example:
        /// for [alternative[plain "Hello", html], attachment] the result is "Hello", and the
        /// attachment after the alternative part is never reached.
        /// </summary>
        private string GetNestedBody(IList<MessagePart> part, string curr)
        {

            string retVal = curr;

            if (part != null)
            {
                foreach (MessagePart body in part)
                {

                    if (body.Parts == null)
                    {
                        if (body.MimeType.ToLower().Contains("plain"))
                        {
                            if (body.Body != null && body.Body.Data != null)
                            {
                                // curr carries the text gathered so far down into the recursion,
                                // so leaves met before a nested part keep their text in front of
                                // the nested text.
                                retVal += this.GetBody(body.Body);
                            }
                        }
                    }
                    else
                    {
                        return (GetNestedBody(body.Parts, retVal)); // Recursive to find text/plain records
                    }
                }
            }

            return retVal;


        }

        /// <summary>
        /// Same walk as GetNestedBody, but it collects the decoded text of leaves whose MIME type
        /// contains "html".
        /// </summary>
        private string GetNestedHTMLBody(IList<MessagePart> part, string curr)
        {

            string retVal = curr;

            if (part != null)
            {
                foreach (MessagePart body in part)
                {

                    if (body.Parts == null)
                    {
                        if (body.MimeType.ToLower().Contains("html"))
                        {
                            if (body.Body != null && body.Body.Data != null)
                            {
                                retVal += this.GetHTMLBody(body.Body);
                            }
                        }
                    }
                    else
                    {
                        return (GetNestedHTMLBody(body.Parts, retVal));
                    }
                }
            }

            return retVal;


        }

        /// <summary>
        /// Turns Base64url body data back into text. '-' and '_' are mapped to '+' and '/', and the
        /// bytes are read as UTF-8, the encoding SetBody writes.
        /// </summary>
        private string GetBody(MessagePartBody body)
        {
            byte[] valueBytes = Convert.FromBase64String(body.Data.Replace("-", "+").Replace("_", "/"));
            return System.Text.Encoding.UTF8.GetString(valueBytes);

        }


        /// <summary>
        /// Decodes exactly as GetBody does; HTML text needs no other handling.
        /// </summary>
        private string GetHTMLBody(MessagePartBody body)
        {
            byte[] valueBytes = Convert.FromBase64String(body.Data.Replace("-", "+").Replace("_", "/"));
            return System.Text.Encoding.UTF8.GetString(valueBytes);
            
        }


        /// <summary>
        /// Maps a lowercase field name to a header with its usual spelling and the given value. It
        /// returns null for names it does not know, and SetFieldData turns that into an
        /// undefined-field error. Most names mirror GetPayloadField, so a header set under a name
        /// can be read back under the same name.
        /// </summary>
        private MessagePartHeader SetPayloadField(string field, string value)
        {
            MessagePartHeader retVal = null;

            switch (field.ToLower())
            {
                case "to":
                    retVal = new MessagePartHeader { Name = "To", Value = value };
                    break;

                case "from":
                    retVal = new MessagePartHeader { Name = "From", Value = value };
                    break;

                case "cc":
                    retVal = new MessagePartHeader { Name = "Cc", Value = value };
                    break;

                case "bcc":
                    retVal = new MessagePartHeader { Name = "Bcc", Value = value };
                    break;

                case "subject":
                    retVal = new MessagePartHeader { Name = "Subject", Value = value };
                    break;

                // "creationdate" is written as X-Mail-Created-Date, one of the two names
                // GetPayloadField accepts for it.
                case "creationdate":
                    retVal = new MessagePartHeader { Name = "X-Mail-Created-Date", Value = value };
                    break;

                case "date":
                    retVal = new MessagePartHeader { Name = "Date", Value = value };
                    break;

                case "uniqueid":
                    retVal = new MessagePartHeader { Name = "X-Universally-Unique-Identifier", Value = value };
                    break;

                case "messageid":
                    retVal = new MessagePartHeader { Name = "Message-ID", Value = value };
                    break;

                case "mimeversion":
                    retVal = new MessagePartHeader { Name = "MIME-Version", Value = value };
                    break;

                // "encoding" and "contentencoding" both write Content-Encoding.
                case "encoding":
                    retVal = new MessagePartHeader { Name = "Content-Encoding", Value = value };
                    break;

                case "contenttype":
                    retVal = new MessagePartHeader { Name = "Content-Type", Value = value };
                    break;

                case "contentlanguage":
                    retVal = new MessagePartHeader { Name = "Content-Language", Value = value };
                    break;

                case "typeidentifier":
                    retVal = new MessagePartHeader { Name = "Type-ID", Value = value };
                    break;

                case "threadtopic":
                    retVal = new MessagePartHeader { Name = "Thread-Topic", Value = value };
                    break;

                case "threadindex":
                    retVal = new MessagePartHeader { Name = "Thread-Index", Value = value };
                    break;

                case "importance":
                    retVal = new MessagePartHeader { Name = "Importance", Value = value };
                    break;

                case "acceptlanguage":
                    retVal = new MessagePartHeader { Name = "Accept-Language", Value = value };
                    break;

                case "accept":
                    retVal = new MessagePartHeader { Name = "Accept", Value = value };
                    break;

                case "acceptcharset":
                    retVal = new MessagePartHeader { Name = "Accept-Charset", Value = value };
                    break;

                case "acceptencoding":
                    retVal = new MessagePartHeader { Name = "Accept-Encoding", Value = value };
                    break;

                case "acceptpost":
                    retVal = new MessagePartHeader { Name = "Accept-Post", Value = value };
                    break;

                case "acceptranges":
                    retVal = new MessagePartHeader { Name = "Accept-Ranges", Value = value };
                    break;

                case "age":
                    retVal = new MessagePartHeader { Name = "Age", Value = value };
                    break;

                case "authorization":
                    retVal = new MessagePartHeader { Name = "Authorization", Value = value };
                    break;

                case "contentdisposition":
                    retVal = new MessagePartHeader { Name = "Content-Disposition", Value = value };
                    break;

                case "contentencoding":
                    retVal = new MessagePartHeader { Name = "Content-Encoding", Value = value };
                    break;

                case "contentlength":
                    retVal = new MessagePartHeader { Name = "Content-Length", Value = value };
                    break;

                case "contentrange":
                    retVal = new MessagePartHeader { Name = "Content-Range", Value = value };
                    break;

                case "depth":
                    retVal = new MessagePartHeader { Name = "Depth", Value = value };
                    break;

                case "destination":
                    retVal = new MessagePartHeader { Name = "Destination", Value = value };
                    break;

                case "expect":
                    retVal = new MessagePartHeader { Name = "Expect", Value = value };
                    break;

                case "forwarded":
                    retVal = new MessagePartHeader { Name = "Forwarded", Value = value };
                    break;

                case "host":
                    retVal = new MessagePartHeader { Name = "Host", Value = value };
                    break;

                case "lastmodified":
                    retVal = new MessagePartHeader { Name = "Last-Modified", Value = value };
                    break;

                case "origin":
                    retVal = new MessagePartHeader { Name = "Origin", Value = value };
                    break;

                case "position":
                    retVal = new MessagePartHeader { Name = "Position", Value = value };
                    break;

                case "prefer":
                    retVal = new MessagePartHeader { Name = "Prefer", Value = value };
                    break;

                case "range":
                    retVal = new MessagePartHeader { Name = "Range", Value = value };
                    break;

                case "referer":
                    retVal = new MessagePartHeader { Name = "Referer", Value = value };
                    break;

                case "retryafter":
                    retVal = new MessagePartHeader { Name = "Retry-After", Value = value };
                    break;

                case "schedulereply":
                    retVal = new MessagePartHeader { Name = "Schedule-Reply", Value = value };
                    break;

                case "scheduletag":
                    retVal = new MessagePartHeader { Name = "Schedule-Tag", Value = value };
                    break;

                case "topic":
                    retVal = new MessagePartHeader { Name = "Topic", Value = value };
                    break;

                case "transferencoding":
                    retVal = new MessagePartHeader { Name = "Transfer-Encoding", Value = value };
                    break;

                case "ttl":
                    retVal = new MessagePartHeader { Name = "TTL", Value = value };
                    break;

                case "urgency":
                    retVal = new MessagePartHeader { Name = "Urgency", Value = value };
                    break;

                case "useragent":
                    retVal = new MessagePartHeader { Name = "User-Agent", Value = value };
                    break;

                case "warning":
                    retVal = new MessagePartHeader { Name = "Warning", Value = value };
                    break;

                case "alternates":
                    retVal = new MessagePartHeader { Name = "Alternates", Value = value };
                    break;

                case "contentid":
                    retVal = new MessagePartHeader { Name = "Content-ID", Value = value };
                    break;

                case "digest":
                    retVal = new MessagePartHeader { Name = "Digest", Value = value };
                    break;

                case "ext":
                    retVal = new MessagePartHeader { Name = "Ext", Value = value };
                    break;

                case "organization":
                    retVal = new MessagePartHeader { Name = "Organization", Value = value };
                    break;

                case "archivedat":
                    retVal = new MessagePartHeader { Name = "Archived-At", Value = value };
                    break;

                case "authenticationresults":
                    retVal = new MessagePartHeader { Name = "Authentication-Results", Value = value };
                    break;

                case "autosubmitted":
                    retVal = new MessagePartHeader { Name = "Auto-Submitted", Value = value };
                    break;

                case "comments":
                    retVal = new MessagePartHeader { Name = "Comments", Value = value };
                    break;

                case "inreplyto":
                    retVal = new MessagePartHeader { Name = "In-Reply-To", Value = value };
                    break;

                case "keywords":
                    retVal = new MessagePartHeader { Name = "Keywords", Value = value };
                    break;

                case "mtpriority":
                    retVal = new MessagePartHeader { Name = "MT-Priority", Value = value };
                    break;

                case "originalfrom":
                    retVal = new MessagePartHeader { Name = "Original-From", Value = value };
                    break;

                case "originalrecipient":
                    retVal = new MessagePartHeader { Name = "Original-Recipient", Value = value };
                    break;

                case "originalsubject":
                    retVal = new MessagePartHeader { Name = "Original-Subject", Value = value };
                    break;

                case "received":
                    retVal = new MessagePartHeader { Name = "Received", Value = value };
                    break;

                case "replyto":
                    retVal = new MessagePartHeader { Name = "Reply-To", Value = value };
                    break;

                case "sender":
                    retVal = new MessagePartHeader { Name = "Sender", Value = value };
                    break;


                default:
                    retVal = null;
                    break;
            }

            return retVal;

        }


        /// <summary>
        /// Finds the value of one header in a list, comparing header names exactly and
        /// case-sensitively. The first header that yields a non-empty value ends the search, and a
        /// matching header with an empty value is passed over. An unknown field name matches
        /// nothing and gives "", and a null list throws.
        /// </summary>
        private string GetPayloadField(IList<MessagePartHeader> headers, string field)
        {
            string retVal = "";
            foreach (MessagePartHeader header in headers)
            {

                // The field name is lowercased again for each header in the loop; each case only
                // compares the current header's name.
                switch (field.ToLower())
                {
                    case "to":
                        if (header.Name == "To")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "from":
                        if (header.Name == "From")
                        {
                            retVal = header.Value;
                        }
                        break;


                    case "cc":
                        if (header.Name == "Cc")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "bcc":
                        if (header.Name == "Bcc")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "subject":
                        if (header.Name == "Subject")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "creationdate":
                        // Either header name is accepted, and the value is parsed and written back
                        // in the current culture's date format.
                        if (header.Name == "Creation-Date" || header.Name == "X-Mail-Created-Date")
                        {
                            // Convert.ToDateTime parses with the current culture. A value it
                            // cannot parse throws FormatException, which the calling method either
                            // catches or rethrows.
                            retVal = Convert.ToDateTime(header.Value).ToString();
                        }
                        break;

                    case "date":
                    // "sentdate" is another name for the Date header.
                    case "sentdate":
                        if (header.Name == "Date")
                        {
                            retVal = Convert.ToDateTime(header.Value).ToString();
                        }
                        break;

                    case "uniqueid":
                        if (header.Name == "X-Universally-Unique-Identifier")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "messageid":
                        if (header.Name == "Message-ID")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "mimeversion":
                        if (header.Name == "MIME-Version")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "encoding":
                        if (header.Name == "Content-Encoding")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "contenttype":
                        if (header.Name == "Content-Type")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "contentlanguage":
                        if (header.Name == "Content-Language")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "hasattachment":
                        // Read-only name: SetPayloadField has no case that writes X-MS-Has-Attach.
                        if (header.Name == "X-MS-Has-Attach")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "typeidentifier":
                        if (header.Name == "Type-ID")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "threadtopic":
                        if (header.Name == "Thread-Topic")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "threadindex":
                        if (header.Name == "Thread-Index")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "importance":
                        if (header.Name == "Importance")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "acceptlanguage":
                        if (header.Name == "Accept-Language")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "accept":
                        if (header.Name == "Accept")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "acceptcharset":
                        if (header.Name == "Accept-Charset")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "acceptencoding":
                        if (header.Name == "Accept-Encoding")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "acceptpost":
                        if (header.Name == "Accept-Post")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "acceptranges":
                        if (header.Name == "Accept-Ranges")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "age":
                        if (header.Name == "Age")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "authorization":
                        if (header.Name == "Authorization")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "contentdisposition":
                        if (header.Name == "Content-Disposition")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "contentencoding":
                        if (header.Name == "Content-Encoding")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "contentlength":
                        if (header.Name == "Content-Length")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "contentrange":
                        if (header.Name == "Content-Range")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "depth":
                        if (header.Name == "Depth")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "destination":
                        if (header.Name == "Destination")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "expect":
                        if (header.Name == "Expect")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "forwarded":
                        if (header.Name == "Forwarded")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "host":
                        if (header.Name == "Host")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "lastmodified":
                        if (header.Name == "Last-Modified")
                        {
                            retVal = Convert.ToDateTime(header.Value).ToString();
                        }
                        break;

                    case "origin":
                        if (header.Name == "Origin")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "position":
                        if (header.Name == "Position")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "prefer":
                        if (header.Name == "Prefer")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "range":
                        if (header.Name == "Range")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "referer":
                        if (header.Name == "Referer")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "retryafter":
                        if (header.Name == "Retry-After")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "schedulereply":
                        if (header.Name == "Schedule-Reply")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "scheduletag":
                        if (header.Name == "Schedule-Tag")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "topic":
                        if (header.Name == "Topic")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "transferencoding":
                        // Both Transfer-Encoding and Content-Transfer-Encoding answer to
                        // "transferencoding".
                        if (header.Name == "Transfer-Encoding" || header.Name == "Content-Transfer-Encoding")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "ttl":
                        if (header.Name == "TTL")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "urgency":
                        if (header.Name == "Urgency")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "useragent":
                        if (header.Name == "User-Agent")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "warning":
                        if (header.Name == "Warning")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "alternates":
                        if (header.Name == "Alternates")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "contentid":
                        // Both spellings of the Content-ID header are accepted, since header names
                        // are compared case-sensitively.
                        if (header.Name == "Content-Id" || header.Name == "Content-ID")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "digest":
                        if (header.Name == "Digest")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "ext":
                        if (header.Name == "Ext")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "organization":
                        if (header.Name == "Organization")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "archivedat":
                        if (header.Name == "Archived-At")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "authenticationresults":
                        if (header.Name == "Authentication-Results")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "autosubmitted":
                        if (header.Name == "Auto-Submitted")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "comments":
                        if (header.Name == "Comments")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "inreplyto":
                        if (header.Name == "In-Reply-To")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "keywords":
                        if (header.Name == "Keywords")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "mtpriority":
                        if (header.Name == "MT-Priority")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "priority":
                        // "priority" reads X-Priority; SetPayloadField has no case that writes it.
                        if (header.Name == "X-Priority")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "originalfrom":
                        if (header.Name == "Original-From")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "originalrecipient":
                        if (header.Name == "Original-Recipient")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "originalsubject":
                        if (header.Name == "Original-Subject")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "received":
                        if (header.Name == "Received")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "replyto":
                        if (header.Name == "Reply-To")
                        {
                            retVal = header.Value;
                        }
                        break;

                    case "sender":
                        if (header.Name == "Sender")
                        {
                            retVal = header.Value;
                        }
                        break;
                }

                // The search stops at the first non-empty value, so the earliest matching header
                // wins.
                if (retVal != "")
                {
                    break;
                }
            }

            return retVal;
        }

        #endregion
    }
}
