/*
 * Holds the error state that handlers fill on failure, together with the tables of numeric codes
 * they report. A GMError keeps one message, one code and one extended text, starting at "Success",
 * 0 and an empty string. SetError overwrites all three, and ClearError restores the starting
 * values. GMDrive casts GMConstants members to int when it calls SetError.
 */
namespace DaldaLio
{
    class GMError
    {
        /// <summary>
        /// Plain integer codes; -400 here equals gmGenericError below.
        /// </summary>
        public const int GF_Error_14Bad_Index = -14;
        public const int GF_Error_15Missing_Param = -15;
        public const int GF_Error_30Invalid_Field_Name = -30;
        public const int GF_Error_154Undefined_Field = -154;
        public const int GF_Error_400Misc = -400;
        public const int GF_Error_3001Invalid_Rec_Num = -3001;

        private string errorString;
        private int 	errorCode;
        private string errorExtString;
        
        public GMError()
        {
            errorString = "Success";
            errorCode = 0;
            errorExtString = "";
        }
        public string Error {
            get { return errorString; }
            set { errorString = value; }
        } 
        public int Code { 
            get { return errorCode; }
            set { errorCode = value; }
        }
        public string ExtendedError { 
            get { return errorExtString; }
            set { errorExtString = value; }
        }

        #region Public Methods

        /// <summary>
        /// Resets all three parts together, so Code 0 pairs with "Success" again.
        /// </summary>
        public void ClearError()
        {
            errorString  = "Success";
            errorCode = 0;
            errorExtString  = "";
        }
        public void SetError(string msg, int code, string ext)
        {
            errorString = msg;
            errorCode = code;
            errorExtString = ext;
        }
        /// <summary>
        /// Copies the three values rather than keeping a reference, so the source can be changed or
        /// cleared afterwards without touching this one.
        /// </summary>
        public void SetError(GMError error)
        {
            errorString  = error.Error;
            errorCode = error.Code;
            errorExtString = error.ExtendedError;
        }
        #endregion
    }

    /// <summary>
    /// Error codes of the Calendar and Drive handlers.
    /// </summary>
    enum GMConstants
    {
        gmGenericError = -400,
        gmNotImplemented = -16006,
        gmFunctionNotSupported = -16012,
        gmInvalidFieldName = -16013,
        gmInvalidFieldValue = -16014,
        gmInvalidPropertyName = -16015,
        gmNotFound = -16016,
        gmReadOnlyField = -16017,
        gmSaveFailed = -16018
    }

    /// <summary>
    /// Error codes of the Tasks handler.
    /// </summary>
    enum GMErrCodes
    {
        ERR_GOOGLE_API = -16019,
        ERR_INVALID_METH_PARAM = -16020,
        /// <summary>
        /// Shares -16017 with gmReadOnlyField and ERR_READONLYDATA, so a read-only failure carries
        /// the same number whichever handler reports it.
        /// </summary>
        ERR_TASK_FIELD_READONLY = -16017
    }

    /// <summary>
    /// Error codes of the Contacts handler.
    /// </summary>
    static class PCGMErrorCode
    {
        /// <summary>
        /// Each value repeats a GMConstants code: -16016 not found, -16013 invalid field name,
        /// -16017 read-only and -400 generic.
        /// </summary>
        public const int ERR_INFOLDERNOTFOUND = -16016;
        public const int ERR_INVALIDDATANAME = -16013;
        public const int ERR_READONLYDATA = -16017;
        public const int ERR_UNKNOWNERROR = -400;
    }
}
