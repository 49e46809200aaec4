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
    /// <summary>
    /// Wraps a Drive service behind folder and record calls. Failures are reported through
    /// lastError rather than by throwing, except in SetService.
    /// </summary>
    class GMDrive
    {
        /// <summary>
        /// Holds only the most recent failure. Successful calls do not clear it, so a caller should
        /// call ClearError first and check it afterwards.
        /// </summary>
        public GMError lastError;

        private DriveService service;

        private FileList m_currentFolder; // folder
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
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                // A null credential clears the service and still reports success, so true does not
                // mean a service is available.
                if (credentials == null)
                {
                    this.service = null;
                    return true;
                }
                this.service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName
                });

                // A constructor never returns null, so this branch cannot run. Construction
                // failures come back as exceptions through the rethrow below.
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
        public IList<FileList> GetFolderList()
        {
            
            return null;
        }
        public IList<File> GetRecordList(FileList filelist)
        {
            
            return null;
        }
        /// <summary>
        /// Returns -1 rather than 0, so callers can tell "not counted" apart from an empty folder.
        /// </summary>
        public int GetCount(FileList calendar)
        {
            return -1;
        }
        public string GetFolderProperty(FileList calendar, string propName)
        {
            return "";
        }
        public FileList OpenFolder(string folderID)
        {
            return null;
        }
        public bool ClearDeletedRecords()
        {
            bool bSuccess = false;

            try
            {

                // Sets error -16006 and leaves bSuccess false, so this method always returns
                // false.
                lastError.SetError("Clearing deleted records is not supported for Calendar folders.", -16006, "");

            }
            catch (Exception ex)
            {
                lastError.SetError("Exception clearing deleted records.",  -400, ex.Message);
            }

            return bSuccess;
        }

        
        public bool NewFolder(FileList  folder, string folderName)
        {
            bool bSuccess = false;
            try
            { 
                bSuccess = true;

            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new folder",  -400, ex.Message);
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns null and sets error -400 when no folder has been stored. m_currentFolder is
        /// never assigned in this class, so that is always the outcome here.
        /// </summary>
        public FileList GetCurrentFolder()
        {
            if (m_currentFolder == null)
            {
                lastError.SetError("No current calendar in memory.",   -400, "");
                return null;
            }

            return m_currentFolder;
        }

        // Record Actions
        public File OpenRecord(string eventID)
        {
         
            return null;
        }
        public File NewRecord()
        {
            File newFile = null;
            try
            {
                newFile = new File();
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new record",  -400, ex.Message);
                return null;
            }

            return newFile;
        }
        public bool RecordExists(string recordID)
        {

            return false;
        }
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
       
            return false;
        }
        /// <summary>
        /// Returns the sentinel "!!ERROR!!" instead of a record ID. Callers must compare against it
        /// before using the result as an ID.
        /// </summary>
        public string SaveRecord(File file, string parentID, string optParams, bool newRecord)
        {
        
            return "!!ERROR!!";
        }
        /// <summary>
        /// Always reports success, even though no field is written.
        /// </summary>
        public bool SetFieldData(File file, string field, string value)
        {

            return true;
        }
        public string GetFieldData(File file, string field)
        {

            return "";
        }
        
        #endregion
    }
}
