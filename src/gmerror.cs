namespace DaldaLio
{
    /// <summary>
    /// Keeps a message, a numeric code and extended detail. Code 0 with "Success" means no error,
    /// and negative codes mark failures.
    /// </summary>
    class GMError
    {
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

        public void ClearError()
        {
            errorString  = "Success";
            errorCode = 0;
            errorExtString  = "";
        }
        /// <summary>
        /// Replaces all three fields together, so a previous ext value never survives under a new
        /// message.
        /// </summary>
        public void SetError(string msg, int code, string ext)
        {
            errorString = msg;
            errorCode = code;
            errorExtString = ext;
        }
        /// <summary>
        /// Copies the three values rather than keeping a reference, so later changes to the source
        /// do not affect this instance.
        /// </summary>
        public void SetError(GMError error)
        {
            errorString  = error.Error;
            errorCode = error.Code;
            errorExtString = error.ExtendedError;
        }
        #endregion
    }
}
