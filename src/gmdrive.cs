/*
 * Wraps a Google Drive v3 service so that folders, and the non-folder files inside them, can be
 * listed, opened, created, edited through named fields, saved and deleted. SetService must run
 * first with credentials, since every Drive call goes through the service it builds. OpenFolder
 * and NewFolder keep the last folder for later calls, and OpenRecord and SaveRecord keep the last
 * file. Most failures are caught and written to lastError with a GMConstants code, and the method
 * then returns null, false, -1 or "!!ERROR!!". Nothing here clears lastError after a success.
 */
using System;
using System.Collections.Generic;

using System.Globalization;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Drive.v3;
using Google.Apis.Util.Store;
using Google.Apis.Drive.v3.Data;


namespace DaldaLio
{
    class GMDrive
    {
        /// <summary>
        /// Holds only the latest failure. Each failing method overwrites it, and a later success
        /// leaves the old message in place, so read it right after a failing return.
        /// </summary>
        public GMError lastError;

        /// <summary>
        /// Null until SetService gets credentials. Any Drive method called while it is null throws
        /// a NullReferenceException, which the methods with a catch record as an error.
        /// </summary>
        private DriveService service;
        private const string FolderMimeType = "application/vnd.google-apps.folder";

        /// <summary>
        /// Set by OpenFolder and NewFolder and read by GetCurrentFolder; a failed open leaves the
        /// earlier folder in place.
        /// </summary>
        private File m_currentFolder; // folder
        /// <summary>
        /// Set by OpenRecord and by a successful SaveRecord, which stores the file Drive sent back
        /// rather than the one passed in.
        /// </summary>
        public File m_currentFile; // record
        private FileList m_currentFiles;

        #region Logging Variables
        public bool m_bLogging;
        private string m_strLogFile = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\GARNOVIO\\GMANIPULATOR\\" + "LogFile_DaldaLio.txt";
        #endregion
        public GMDrive()
        {
            lastError = new GMError();
            this.service = null;
        }
        #region Drive Wrappers
        /// <summary>
        /// Null credentials clear the service and still return true, so the object can be reset;
        /// later Drive calls then fail until credentials are set again.
        /// </summary>
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                if (credentials == null)
                {
                    this.service = null;
                    return true;
                }
                this.service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName,
                    // Unset means Google's own Drive endpoint.
                    BaseUri = Environment.GetEnvironmentVariable("DALDALIO_DRIVE_URL")
                });

                if (this.service == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Every page of the files matching the query, with all their fields.
        /// </summary>
        private IList<File> ListFiles(string query)
        {
            FilesResource.ListRequest req = service.Files.List();
            req.Q = query;
            // The field mask must name nextPageToken as well as files, or the response would leave
            // the token out and the loop below would stop after the first page.
            req.Fields = "nextPageToken, files(*)";
            FileList files = req.Execute();
            // Later pages are appended to the first page's own list, so three pages cost three
            // Execute calls and come back as one list. Exceptions from any page reach the caller,
            // since nothing here catches them.
            IList<File> fileList = files.Files;
            while (files.NextPageToken != null)
            {
                req.PageToken = files.NextPageToken;
                files = req.Execute();
                foreach (File aFile in files.Files)
                {
                    fileList.Add(aFile);
                }
            }
            return fileList;
        }
        public IList<File> GetFolderList()
        {
            // Matches folders anywhere the credentials can see, not only those under one parent.
            return ListFiles("mimeType = '" + FolderMimeType + "' and trashed = false");
        }
        public IList<File> GetRecordList(File folder)
        {
            // Matches only direct children of the folder, leaving out subfolders and trashed
            // items. The ID is quoted inside the Drive query string, and a null folder throws
            // before any request is sent.
            return ListFiles("'" + folder.Id + "' in parents and mimeType != '" + FolderMimeType + "' and trashed = false");
        }
        /// <summary>
        /// Returns -1 on failure rather than 0, so callers can tell "not counted" apart from an
        /// empty folder.
        /// </summary>
        public int GetCount(File folder)
        {
            try
            {
                // Counting fetches every page of records through ListFiles, so the cost grows with
                // the size of the folder.
                return GetRecordList(folder).Count;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception counting the records", (int)GMConstants.gmGenericError, ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Accepts the same names as GetFieldData, including its aliases, and returns "!!ERROR!!"
        /// for unknown ones.
        /// </summary>
        public string GetFolderProperty(File folder, string propName)
        {
            return GetFieldData(folder, propName);
        }
        public File OpenFolder(string folderID)
        {
            try
            {
                FilesResource.GetRequest req = service.Files.Get(folderID);
                // The "*" mask asks Drive for every metadata field, which GetFieldData later reads
                // from the stored folder.
                req.Fields = "*";
                m_currentFolder = req.Execute();
                return m_currentFolder;
            }
            catch (Exception ex)
            {
                lastError.SetError("Folder not found", (int)GMConstants.gmNotFound, ex.Message);
                return null;
            }
        }
        public bool ClearDeletedRecords()
        {
            bool bSuccess = false;

            try
            {

                // Nothing is sent to Drive: the method records gmNotImplemented and returns false.
                lastError.SetError("Clearing deleted records is not supported for Calendar folders.", (int)GMConstants.gmNotImplemented, "");

            }
            catch (Exception ex)
            {
                lastError.SetError("Exception clearing deleted records.", (int)GMConstants.gmGenericError, ex.Message);
            }

            return bSuccess;
        }

        
        public bool NewFolder(File  folder, string folderName)
        {
            bool bSuccess = false;
            try
            { 
                // The new folder gets the given folder as its only parent. A null folder throws
                // here and is recorded as a generic error.
                File newFolder = new File() { Name = folderName, MimeType = FolderMimeType, Parents = new List<string>() { folder.Id } };
                FilesResource.CreateRequest req = service.Files.Create(newFolder);
                req.Fields = "*";
                // On success the new folder becomes the current folder, so GetCurrentFolder
                // returns it instead of the parent.
                m_currentFolder = req.Execute();
                bSuccess = true;

            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new folder", (int)GMConstants.gmGenericError, ex.Message);
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns null and sets error -400 when no folder has been stored.
        /// </summary>
        public File GetCurrentFolder()
        {
            if (m_currentFolder == null)
            {
                lastError.SetError("No current calendar in memory.", (int)GMConstants.gmGenericError, "");
                return null;
            }

            return m_currentFolder;
        }

        // Record Actions
        public File OpenRecord(string recordID)
        {
            try
            {
                FilesResource.GetRequest req = service.Files.Get(recordID);
                req.Fields = "*";
                // On failure m_currentFile keeps whatever it held before, and null is returned.
                m_currentFile = req.Execute();
                return m_currentFile;
            }
            catch (Exception ex)
            {
                lastError.SetError("No file found with that record ID", (int)GMConstants.gmNotFound, ex.Message);
                return null;
            }
        }
        public File NewRecord()
        {
            File newFile = null;
            try
            {
                // The record exists only in memory until SaveRecord is called with newRecord set;
                // fill it first through SetFieldData.
                newFile = new File();
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new record", (int)GMConstants.gmGenericError, ex.Message);
                return null;
            }

            return newFile;
        }
        /// <summary>
        /// A trashed file counts as gone. A 404 answers false without touching lastError.
        /// </summary>
        public bool RecordExists(string recordID)
        {
            try
            {
                FilesResource.GetRequest req = service.Files.Get(recordID);
                // Only id and trashed are requested, and a null Trashed value counts as present.
                req.Fields = "id,trashed";
                return req.Execute().Trashed != true;
            }
            catch (Google.GoogleApiException ex)
            {
                // Only a 404 stays silent; other HTTP errors are recorded. Exceptions that are not
                // GoogleApiException pass to the caller.
                if (ex.HttpStatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    lastError.SetError("Exception while testing for record existence", (int)GMConstants.gmGenericError, ex.Message);
                }
                return false;
            }
        }
        /// <summary>
        /// Moves the file to the trash, or deletes it for good when bPermanent is true.
        /// </summary>
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            try
            {
                if (bPermanent)
                {
                    service.Files.Delete(recordID).Execute();
                }
                else
                {
                    // Trashing is an update that sends only Trashed. The file can later be
                    // restored by saving it with trashed set to false.
                    service.Files.Update(new File() { Trashed = true }, recordID).Execute();
                }
                return true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception deleting a record", (int)GMConstants.gmGenericError, ex.Message);
                return false;
            }
        }
        public string SaveRecord(File file, string parentID, string optParams, bool newRecord)
        {
            try
            {
                File theOutputFile = null;
                if (newRecord)
                {
                    // The caller's file object gets its Parents replaced with the single parentID,
                    // so any parents it held before are dropped.
                    file.Parents = new List<string>() { parentID };
                    FilesResource.CreateRequest req = service.Files.Create(file);
                    req.Fields = "*";
                    theOutputFile = req.Execute();
                }
                else
                {
                    // Only the writable fields are sent; Drive refuses an update that carries
                    // read-only ones such as id or parents.
                    File patch = new File() { Name = file.Name, Description = file.Description, MimeType = file.MimeType, Starred = file.Starred, Trashed = file.Trashed };
                    // parentID is not used on this path, so the file stays in the folders it is
                    // already in.
                    FilesResource.UpdateRequest req = service.Files.Update(patch, file.Id);
                    req.Fields = "*";
                    theOutputFile = req.Execute();
                }
                m_currentFile = theOutputFile;
                // The ID comes from Drive's reply, so for a new record it is the ID Drive
                // assigned. A failure returns "!!ERROR!!" instead, which callers must compare for,
                // and leaves m_currentFile as it was.
                return theOutputFile.Id;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception saving the record", (int)GMConstants.gmGenericError, ex.Message);
                return "!!ERROR!!";
            }
        }
        /// <summary>
        /// Read-only and unknown names record an error and return false.
        /// </summary>
        public bool SetFieldData(File file, string field, string value)
        {
            bool retVal = true;
            try
            {
                // Names match without regard to case, and title is an alias for name; for example,
                // "Title" becomes "title" and sets Name.
                switch (field.ToLower())
                {
                    case "name":
                    case "title":
                        file.Name = value;
                        break;
                    case "description":
                        file.Description = value;
                        break;
                    case "mimetype":
                        file.MimeType = value;
                        break;
                    case "starred":
                        // Only "true" in any case gives true. "yes", "1" or an empty string all
                        // store false, and a null value throws and is recorded below.
                        file.Starred = (value.ToLower() == "true");
                        break;
                    case "trashed":
                        file.Trashed = (value.ToLower() == "true");
                        break;
                    // These are the names GetFieldData reads whose values Drive manages itself.
                    // They give gmReadOnlyField, with the field name as extended text.
                    case "id":
                    case "resourcename":
                    case "createdtime":
                    case "created":
                    case "modifiedtime":
                    case "updated":
                    case "parents":
                    case "size":
                        lastError.SetError("This field is read-only.", (int)GMConstants.gmReadOnlyField, field);
                        retVal = false;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified", (int)GMConstants.gmInvalidFieldName, field);
                        retVal = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception setting field data", (int)GMConstants.gmGenericError, ex.Message);
                retVal = false;
            }
            return retVal;
        }
        /// <summary>
        /// Dates are local times in the current culture; parents are joined with "\n". An unknown
        /// name records an error and returns "!!ERROR!!".
        /// </summary>
        public string GetFieldData(File file, string field)
        {
            // There is no catch here, so a null field name throws to the caller instead of setting
            // lastError.
            switch (field.ToLower())
            {
                case "id":
                case "resourcename":
                    return file.Id;
                case "name":
                case "title":
                    return file.Name;
                case "description":
                    return file.Description;
                case "mimetype":
                    return file.MimeType;
                case "starred":
                    // A null Starred or Trashed reads as "false".
                    return (file.Starred == true) ? "true" : "false";
                case "trashed":
                    return (file.Trashed == true) ? "true" : "false";
                case "createdtime":
                case "created":
                    // When Drive sent no time the nullable is null and Convert.ToString gives an
                    // empty string; size works the same way.
                    return Convert.ToString(file.CreatedTimeDateTimeOffset?.LocalDateTime);
                case "modifiedtime":
                case "updated":
                    return Convert.ToString(file.ModifiedTimeDateTimeOffset?.LocalDateTime);
                case "parents":
                    // For example, parents "a" and "b" come back as "a\nb", and no parents give an
                    // empty string.
                    return (file.Parents != null) ? string.Join("\n", file.Parents) : "";
                case "size":
                    return Convert.ToString(file.Size);
                default:
                    lastError.SetError("Invalid field name specified", (int)GMConstants.gmInvalidFieldName, field);
                    return "!!ERROR!!";
            }
        }
        
        #endregion
    }
}
