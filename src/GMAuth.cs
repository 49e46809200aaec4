/*
 * Signs a user in to Google for Gmail, Calendar, contacts and Tasks access, and keeps the
 * resulting UserCredential in a static field shared by every instance. Authenticate() runs the
 * library's browser broker on a worker thread. The clientless route goes through BeginSession,
 * which builds a consent URL, and then Authenticate(true, response), which decodes the returned
 * code and trades it for tokens over HTTP. Both routes leave the token in a FileDataStore folder
 * under the key "user", which SaveSession exports as base64 and LoadSession imports. Client secret
 * JSON is copied out of embedded resources before each step and deleted by CleanupSecrets
 * afterwards; failures are recorded in lastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Calendar.v3;
using Google.Apis.Drive.v3;
using Google.Apis.Util.Store;
using Google.Apis.PeopleService.v1;
using Google.Apis.Gmail.v1;
using Google.Apis.Tasks.v1;
using Google.Apis.Admin.Directory.directory_v1;
using System.Reflection;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Google.Apis.Auth.OAuth2.Responses;
using System.Diagnostics;

namespace DaldaLio
{
    /// <summary>
    /// Instances share the credential, the scopes and the save path through static fields, but each
    /// instance keeps its own lastError and logging flag.
    /// </summary>
    class GMAuth
    {    
        /// <summary>
        /// Set by Authenticate and LoadSession, and cleared by a successful Disconnect; the
        /// Credentials property hands out this same static value from any instance.
        /// </summary>
        static UserCredential credential;
        /// <summary>
        /// Static, and the constructor reassigns it, so creating any new GMAuth resets the scopes
        /// that every instance requests.
        /// </summary>
        public static string[] Scopes { set { theScopes = value; } get { return theScopes; } }
        /// <summary>
        /// After a successful sign-in or load, this holds the FileDataStore folder that contains
        /// the token file, not the file itself.
        /// </summary>
        public static string CredentialsSavePath { set { credSavePath = value; } get { return credSavePath; } }
        public UserCredential Credentials { get { return credential; } }
        /// <summary>
        /// Each failing step overwrites it with a title, a code and a message; nothing here resets
        /// it on success, so read it after a false or error return.
        /// </summary>
        public GMError lastError;     

        public bool m_bLogging;
        /// <summary>
        /// Log file inside a folder on the desktop; StartLog hands this path to a
        /// TextWriterTraceListener.
        /// </summary>
        private string m_strLogFile = 
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + 
                    "\\GARNOVIO\\GMANIPULATOR\\LogFile_DaldaLio.txt";

        static string[] theScopes;
        static string credSavePath;

        public GMAuth()
        {
            // Created per instance so that every method can call SetError without a null check.
            lastError = new GMError();
            
            // Gmail send and read-only, Calendar, contacts and Tasks; FlattenScopes and both
            // broker calls read this list.
            Scopes = new string[] {
                        GmailService.Scope.GmailSend, 
                        GmailService.Scope.GmailReadonly, 
                        CalendarService.Scope.Calendar, 
                        PeopleServiceService.Scope.Contacts, 
                        TasksService.Scope.Tasks
            };
        }

        public void StartLog()
        {
            // Set first so that the WriteLog call at the end of this method is not skipped.
            m_bLogging = true;

            // The file listener is added only when the collection already holds a listener. Trace
            // starts with its default listener, so this normally passes; a cleared collection
            // leaves logging without a file.
            if(Trace.Listeners.Count > 0)
            {
                bool bFoundExisting = false;
                for (int i = 0; i < Trace.Listeners.Count; i++)
                {
                    // Matching by name stops repeated StartLog calls, from this or any other
                    // instance, from attaching a second writer to the same file, since Trace
                    // listeners are process-wide.
                    if (Trace.Listeners[i].Name == "BRAVAZA Logger")
                    {
                        bFoundExisting = true;
                        break;
                    }
                }

                if (!bFoundExisting)
                {
                    Trace.Listeners.Add(new TextWriterTraceListener(m_strLogFile, "BRAVAZA Logger"));
                    // Makes every write reach the file at once; the setting applies to all Trace
                    // output in the process.
                    Trace.AutoFlush = true;
                }
            }   

            WriteLog("Starting Authenticator logging");
        }

        public void StopLog()
        {
            // Logged before the flag drops, because WriteLog writes nothing once m_bLogging is
            // false.
            WriteLog("Stopping Authenticator logging");
            m_bLogging = false;
        }

        public void WriteLog(string contents)
        {
            // With logging off the call returns silently; listeners stay attached after StopLog,
            // and only this flag gates output.
            if (m_bLogging)
            {
                Trace.Indent();
                // WriteLine adds its own line end after the embedded \r\n, so a blank line follows
                // each entry; the timestamp uses the current culture's format.
                Trace.WriteLine(String.Format("{0} - {1}\r\n", DateTime.Now.ToString(), contents));
                Trace.Unindent();
                Trace.Flush();
            }
        }

        /// <summary>
        /// Base of the OAuth endpoints from DALDALIO_OAUTH_URL; null when unset, which keeps
        /// Google's own endpoints.
        /// </summary>
        static string OAuthBaseUrl()
        {
            string baseUrl = Environment.GetEnvironmentVariable("DALDALIO_OAUTH_URL");
            // An empty variable is treated the same as a missing one.
            return String.IsNullOrEmpty(baseUrl) ? null : baseUrl;
        }

        /// <summary>
        /// Every flow built here takes its token and revoke endpoints from DALDALIO_OAUTH_URL,
        /// so refresh and revoke reach the same server as the sign-in.
        /// </summary>
        static GoogleAuthorizationCodeFlow.Initializer FlowInitializer(ClientSecrets secrets)
        {
            // With the variable set, the token and revoke URLs come from that base; the
            // authorization URL stays Google's in either case.
            GoogleAuthorizationCodeFlow.Initializer initializer = OAuthBaseUrl() != null
                ? new EndpointsInitializer(OAuthBaseUrl())
                : new GoogleAuthorizationCodeFlow.Initializer();
            initializer.ClientSecrets = secrets;
            return initializer;
        }

        /// <summary>
        /// The token and revoke URLs of an initializer can be set only through this constructor.
        /// </summary>
        class EndpointsInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            /// <summary>
            /// The base is joined by plain concatenation, so it needs its trailing slash: "X/"
            /// gives "X/token", while "X" would give "Xtoken".
            /// </summary>
            public EndpointsInitializer(string baseUrl)
                : base(GoogleAuthConsts.OidcAuthorizationUrl, baseUrl + "token", baseUrl + "revoke")
            {
            }
        }

        /// <summary>
        /// Joins Scopes with single spaces, as the OAuth scope parameter expects: {"a","b","c"}
        /// gives "a b c", a single scope comes back unchanged, and an empty array gives "".
        /// </summary>
        string FlattenScopes()
        {
            string strFlattenedScopes = "";
            for(int i = 0; i < Scopes.Length; i++)
            {
                strFlattenedScopes += Scopes[i];
                if (i != Scopes.Length - 1)
                    strFlattenedScopes += " ";
            }

            return strFlattenedScopes;
        }

        /// <summary>
        /// Reads from disk the auth2.json that ExtractClientSecretClientless writes, so that call
        /// must come first; FileMode.Open throws FileNotFoundException when the file is absent.
        /// </summary>
        void GetClientIDSecretFromResources(ref string clientID, ref string clientSecret)
        {
            string CredPath = System.IO.Path.Combine(
                              System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                              @"\PCINC\GMANIPULATOR\DaldaLio", "auth2.json");

            using (FileStream stream = new FileStream(CredPath, FileMode.Open, FileAccess.Read))
            {
                // GoogleClientSecrets.Load parses the client secret JSON; only the ID and the
                // secret are taken from it.
                GoogleClientSecrets secrets = GoogleClientSecrets.Load(stream);
                clientID = secrets.Secrets.ClientId;
                clientSecret = secrets.Secrets.ClientSecret;
            }
        }

        public string BeginSession()
        {
            // Writes auth2.json so the client ID can be read below; CleanupSecrets removes the
            // file again before the method returns.
            ExtractClientSecretClientless();

            string oauthEndPoint = "https://accounts.google.com/o/oauth2/v2/auth";
            string flattenedScopes = FlattenScopes();
            // Must match the redirect_uri that ExchangeCodeForAccessToken sends, because the token
            // endpoint rejects a code whose redirect URI differs from the one used to obtain it.
            string redirectURIOnly = @"https://www.vendor.example/authorize/gmanipulator";
            string ClientID = "";
            string ClientSecret = "";        
         
            GetClientIDSecretFromResources(ref ClientID, ref ClientSecret);

            // access_type=offline together with prompt=consent asks for a refresh token, which the
            // clientless path of Authenticate needs in the token JSON. UrlEncode turns the spaces
            // between scopes into "+".
            string URL = String.Format("{0}?scope={1}&access_type=offline&include_granted_scopes=true&response_type=code&redirect_uri={2}&client_id={3}&prompt=consent",
                                oauthEndPoint, 
                                WebUtility.UrlEncode(flattenedScopes),
                                WebUtility.UrlEncode(redirectURIOnly),
                                ClientID
                                );

            CleanupSecrets();
            return URL;
        }     
      
        /// <summary>
        /// Fills iss, code and scopes from the base64 reply of the consent step; any ref argument
        /// whose key is absent keeps its incoming value.
        /// </summary>
        bool ParseTokenResponse(string response, ref string iss, ref string code, ref string scopes)
        {
            bool success = true;
            // The response arrives base64-encoded and decodes to a query string such as
            // "iss=...&code=...&scope=...". Input that is not valid base64 is reported through
            // lastError.
            byte[] data;
            try
            {
                data = Convert.FromBase64String(response);
            }
            catch (FormatException)
            {
                lastError.SetError("Authentication Error", -16009, "Invalid token response string provided.");
                return false;
            }
            string parseResponseString = UTF8Encoding.UTF8.GetString(data);

            // A string without "code=" still goes through the loop below, so iss or scope may be
            // filled, but the method returns false.
            if (!parseResponseString.Contains("code="))
            {
                lastError.SetError("Authentication Error", -16009, "Invalid token response string provided.");
                success = false;
            }

            string[] responseElements = parseResponseString.Split('&');
            if (responseElements.Length > 0)
            {
                for (int i = 0; i < responseElements.Length; i++)
                {
                    // Each element is matched by its prefix. For "iss=A&code=B&scope=C" this
                    // yields iss "A", code "B" and scopes "C"; a repeated key keeps its last
                    // value, and values stay URL-encoded.
                    if (responseElements[i].StartsWith("iss="))
                    {
                        iss = responseElements[i].Replace("iss=", "");
                    }
                    else if (responseElements[i].StartsWith("code="))
                    {
                        code = responseElements[i].Replace("code=", "");
                    }
                    else if (responseElements[i].StartsWith("scope="))
                    {
                        scopes = responseElements[i].Replace("scope=", "");
                    }
                }
            }
            else
            {
                lastError.SetError("Authentication Error", -16009, "Invalid token response string provided.");
                success = false;
            }

            return success;
        }

        bool ExchangeCodeForAccessToken(ref string tokenResponse, string authCode, string clientId, string clientSecret)
        {
            bool success = true;
            // Follows DALDALIO_OAUTH_URL the same way FlowInitializer does, so the code exchange
            // and later refreshes reach the same server.
            string endpointDomainURL = OAuthBaseUrl() != null ? OAuthBaseUrl() + "token" : @"https://oauth2.googleapis.com/token";
            string redirectURIOnly = @"https://www.vendor.example/authorize/gmanipulator";

            string POST_DATA = "client_id={0}";
            POST_DATA += "&client_secret={1}";
            POST_DATA += "&code={2}";
            POST_DATA += "&redirect_uri={3}";
            POST_DATA += "&grant_type=authorization_code";

            // A standard authorization_code grant form; the four values are inserted exactly as
            // given.
            string postData = String.Format(POST_DATA, clientId, clientSecret, authCode, redirectURIOnly);
            byte[] data = UTF8Encoding.UTF8.GetBytes(postData);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpointDomainURL);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // Must equal the number of bytes written to the request stream below.
            req.ContentLength = data.Length;

            WebResponse webResponse;
            try
            {
                Stream reqStream = req.GetRequestStream();
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();
                // GetResponse sends the body and waits for the reply; 4xx and 5xx statuses raise
                // WebException.
                webResponse = req.GetResponse();
            }
            catch (WebException e)
            {
                // A refused code (4xx/5xx, e.g. expired or already used) is reported like the
                // other failures, and Authenticate then deletes the extracted secrets.
                lastError.SetError("Authentication Error", -16009, "Failed to exchange authorization code for access token. " + e.Message);
                return false;
            }
            HttpStatusCode statusCode = ((HttpWebResponse)webResponse).StatusCode;

            string tokenResponseString = "";
            // Only the success codes read the body. GetResponse throws on 4xx and 5xx statuses
            // (caught above), so the default branch sees only other codes, and those leave
            // tokenResponseString empty.
            switch (statusCode)
            {
                case HttpStatusCode.Created:
                case HttpStatusCode.NoContent:
                case HttpStatusCode.OK:
                case HttpStatusCode.Accepted:
                    {
                        using (Stream responseStream = webResponse.GetResponseStream())
                        {
                            tokenResponseString = new StreamReader(responseStream).ReadToEnd();

                            DateTime now = DateTime.Now;
                            // The local issue time carries its UTC offset through zzz, and the UTC
                            // copy ends in a literal Z; Authenticate parses both back into the
                            // TokenResponse.
                            string issued = now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
                            string issuedUTC = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ssZ");

                            // The two fields are spliced in before the last closing brace, so
                            // {"access_token":"x"} becomes
                            // {"access_token":"x","issued":"…","issued_utc":"…"}. A body with no
                            // brace passes on unchanged.
                            int injectIndex = tokenResponseString.LastIndexOf('}');
                            if (injectIndex != -1)
                            {
                                string insertText = String.Format(",\"issued\":\"{0}\",\"issued_utc\":\"{1}\"", issued, issuedUTC);
                                tokenResponseString = tokenResponseString.Insert(injectIndex, insertText);
                            }
                        }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            // Releases the connection; the body stream was already disposed by the using block.
            webResponse.Close();

            // An empty string here means that no success status was read, so the method reports
            // failure instead of handing back an empty token.
            if (tokenResponseString != "")
            {
                tokenResponse = tokenResponseString;
            }
            else
            {
                lastError.SetError("Authentication Error", -16009, "Failed to exchange authorization code for access token. Please try again.");
                return false;
            }

            return success;
        }

        /// <summary>
        /// With clientless false, tokenResponse is ignored and the browser broker is used. The
        /// method returns true once the static credential has been replaced; otherwise lastError
        /// says which step failed.
        /// </summary>
        public bool Authenticate(bool clientless = false, string tokenResponse = "")
        {
            bool authenticationSucceeded = false;

            if (clientless)
            {
                // Rejected before any secret is extracted.
                if(string.IsNullOrEmpty(tokenResponse))
                {
                    lastError.SetError("Authentication Error", -16009, "Token response string is null or empty.");
                    CleanupSecrets();
                    return false;
                }

                // The ID and secret must be the clientless pair that BeginSession placed in the
                // consent URL, because the token endpoint ties the code to that client.
                ExtractClientSecretClientless();
                string ClientID = "";
                string ClientSecret = "";
                GetClientIDSecretFromResources(ref ClientID, ref ClientSecret);

                // If either value is missing from auth2.json, the attempt ends before the code is
                // sent.
                if (ClientID == "" || ClientSecret == "")
                {
                    lastError.SetError("Authentication Error", -16009, "Client ID and Secret could not be retrieved from resources.");
                    CleanupSecrets();
                    return false;
                }

                string iss = "";
                string code = "";
                string scopes = "";

                // The consent reply is decoded first; only its code is sent on, while scopes goes
                // into the TokenResponse below.
                authenticationSucceeded = ParseTokenResponse(tokenResponse, ref iss, ref code, ref scopes);
                if (!authenticationSucceeded)
                {
                    CleanupSecrets();
                    return false;
                }

                string tokenRsp = "";
                if (authenticationSucceeded)
                {
                    // OAuth 2.0 authorization codes are short-lived and single-use, so a failed
                    // exchange generally needs a new BeginSession rather than the same response
                    // string.
                    authenticationSucceeded = ExchangeCodeForAccessToken(ref tokenRsp, code, ClientID, ClientSecret);
                    if (!authenticationSucceeded)
                    {
                        CleanupSecrets();
                        return false;
                    }
                }

                string strAccessToken, strExpiresIn, strRefreshToken, strTokenType, strIssued, strIssuedUTC;
                try
                {
                    // Indexing a missing key yields null, and calling ToString on it throws, which
                    // the catch turns into an error; a reply without refresh_token or the injected
                    // issued fields fails here.
                    JObject joToken = JObject.Parse(tokenRsp);
                    strAccessToken = joToken["access_token"].ToString();
                    strExpiresIn = joToken["expires_in"].ToString();
                    strRefreshToken = joToken["refresh_token"].ToString();
                    strTokenType = joToken["token_type"].ToString();
                    strIssued = joToken["issued"].ToString();
                    strIssuedUTC = joToken["issued_utc"].ToString();
                }
                catch(Exception e)
                {
                    lastError.SetError("Authentication Error", -16009, "Failed to parse the token response string. " + e.Message);
                    CleanupSecrets();
                    return false;
                }

                // Built with the same client pair as the exchange, so later refreshes authenticate
                // as that client.
                GoogleAuthorizationCodeFlow.Initializer initializer = FlowInitializer(new ClientSecrets
                {
                    ClientId = ClientID,
                    ClientSecret = ClientSecret
                });
                // The broker's store, so a refresh updates the saved token and a revoke deletes it.
                initializer.DataStore = new FileDataStore(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PCINC\GMANIPULATOR\DaldaLio\.credentials", "quickstart.json"), true);

                GoogleAuthorizationCodeFlow flow = new GoogleAuthorizationCodeFlow(initializer);
                // Convert.ToInt64 turns "3599" into 3599. DateTime.Parse reads the trailing Z of
                // the UTC stamp and returns local time, so ToUniversalTime turns it back into UTC.
                TokenResponse initialToken = new TokenResponse
                {
                    AccessToken = strAccessToken,
                    ExpiresInSeconds = Convert.ToInt64(strExpiresIn),
                    RefreshToken = strRefreshToken,
                    Scope = scopes,
                    TokenType = strTokenType,
                    Issued = DateTime.Parse(strIssued),
                    IssuedUtc = DateTime.Parse(strIssuedUTC).ToUniversalTime()
                };

                // The user id is "user", as in the browser flow and LoadSession. The token is
                // saved by hand below under that key.
                credential = new UserCredential(flow, "user", initialToken);
                if (credential != null)
                {
                    //we were successful, save the token                  
                    string credPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // "quickstart.json" names a folder here: it is the FileDataStore root, and the
                    // token file goes inside it.
                    credPath = System.IO.Path.Combine(credPath + @"\PCINC\GMANIPULATOR\DaldaLio\.credentials", "quickstart.json");

                    if (!Directory.Exists(credPath))
                    {
                        Directory.CreateDirectory(credPath);
                    }

                    string serializedToken = JsonConvert.SerializeObject(initialToken);
                    // The file name follows FileDataStore's scheme of type full name, dash, key
                    // for key "user", so the store, SaveSession and LoadSession all find this
                    // token.
                    File.WriteAllText(Path.Combine(credPath, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"), serializedToken);

                    // Callers reading CredentialsSavePath get the store folder, not the token
                    // file.
                    CredentialsSavePath = credPath;
                    authenticationSucceeded = true;
                }
                else
                {
                    lastError.SetError("Authentication Error", -16009, "Failed to create user credentials from the provided token response.");
                }
            }
            else
            {
                //need to extract the secret json file from resources
                ExtractClientSecret();

                // auth.json holds the non-clientless client secret copied from resources just
                // above; it is deleted at the end of this method.
                string CredPath = System.IO.Path.Combine(
                                  System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + 
                                  @"\PCINC\GMANIPULATOR\DaldaLio", "auth.json");

                // The stream stays open until the wait below ends, because the worker thread reads
                // it inside AuthorizeAsync.
                using (var stream = new FileStream(CredPath, FileMode.Open, FileAccess.Read))
                {
                    string credPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    credPath = System.IO.Path.Combine(credPath + @"\PCINC\GMANIPULATOR\DaldaLio\.credentials", "quickstart.json");

                    // The worker lambda captures these locals: it fills cred or failure and sets
                    // threadDone, and this thread reads them after the wait.
                    UserCredential cred = null;

                    DateTime dtTimeBegin = DateTime.Now;
                    bool threadDone = false;
                    bool cancelOrTimeout = false;
                    string failure = null;

                    // The broker call runs on its own thread so that the wait below can give up if
                    // the browser step hangs.
                    Thread authThread = new Thread(() =>
                    {
                        using (CancellationTokenSource cts = new CancellationTokenSource())
                        {
                            // The broker is cancelled after one minute; the wait loop allows 65
                            // seconds so the thread has time to record the cancellation.
                            cts.CancelAfter(TimeSpan.FromMinutes(1));

                            try
                            {
                                // .Result blocks the worker until the browser step ends or the
                                // token is cancelled; FlowInitializer applies any
                                // DALDALIO_OAUTH_URL override, and the store keeps the token under
                                // "user" in credPath.
                                cred = GoogleWebAuthorizationBroker.AuthorizeAsync(
                                            FlowInitializer(GoogleClientSecrets.Load(stream).Secrets),
                                            Scopes,
                                            "user",
                                            cts.Token,
                                            new FileDataStore(credPath, true)).Result;

                                var token = cred.Token;
                            }
                            catch (Exception e)
                            {
                                // A cancellation is reported as a timeout, any other failure
                                // (e.g. access denied) with its own message. cred stays null.
                                cancelOrTimeout = cts.IsCancellationRequested;
                                failure = (e.InnerException ?? e).Message;
                            }

                            threadDone = true;
                        }
                    });
                    authThread.Name = "GManip_Auth";
                    authThread.Start();

                    // Polls without sleeping until the worker finishes or 65 seconds pass; after a
                    // break the results are read as they stand, so an attempt that is still
                    // running counts as a failure.
                    while (!threadDone)
                    {
                        TimeSpan elapsed = DateTime.Now - dtTimeBegin;
                        if (elapsed.TotalSeconds > 65)
                            break;
                    }

                    // cred is set only by a completed broker call, which has already stored the
                    // token in credPath.
                    if (cred != null)
                    {
                        authenticationSucceeded = true;
                        credential = cred;
                        CredentialsSavePath = credPath;
                    }
                    else
                    {
                        if (cancelOrTimeout)
                        {
                            lastError.SetError("Authentication Error", -16009, "Authorization attempt timed out. Please try authenticating again.");
                        }
                        else
                        {                        
                            // When no failure was recorded, for example because the wait ran out
                            // before the worker finished, the generic message is used.
                            lastError.SetError("Authentication Error", -16009, failure ?? "Credentials failed to save. Try authenticating again.");
                        }
                    }
                }
            }

            // Removes auth.json and auth2.json on the browser path and after a clientless run that
            // reaches the end; the clientless early returns call it themselves.
            CleanupSecrets();
            return authenticationSucceeded;
        }

        /// <summary>
        /// Returns base64 of "session_source=WIN&amp;" followed by the stored token JSON, or
        /// "!!ERROR!!" with lastError set when no token exists; LoadSession reverses this.
        /// </summary>
        public string SaveSession()
        {
            string CredPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The same token file that Authenticate writes and that FileDataStore reads for key
            // "user".
            CredPath = System.IO.Path.Combine(System.IO.Path.Combine(CredPath + @"\PCINC\GMANIPULATOR\DaldaLio\.credentials", "quickstart.json"), "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");

            if (!File.Exists(CredPath) && !Directory.Exists(CredPath))
            {
                lastError.SetError("System not authorized or credentials not properly saved.", -16001, "");
                return "!!ERROR!!";
            }

            string intro = "session_source=WIN&";
            string jsonContent = File.ReadAllText(CredPath);
            string encodedSession = intro + jsonContent;
            // For example, stored JSON {"a":1} becomes the base64 of session_source=WIN&{"a":1}.
            return Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(encodedSession));
        }

        public bool LoadSession(string encodedSession)
        {
            // Input must be base64: Convert.FromBase64String throws FormatException for anything
            // else, and nothing here catches it.
            bool success = false;

            //---PARSE THE sessionString----
            byte[] data = Convert.FromBase64String(encodedSession);
            byte[] byteTokenData = null;

            string sessionString = UTF8Encoding.UTF8.GetString(data);

            // The prefix test ignores case; the rest of the string is taken to be token JSON as
            // SaveSession wrote it.
            if (sessionString.StartsWith("session_source=WIN",StringComparison.CurrentCultureIgnoreCase))
            {
                sessionString = sessionString.Replace("session_source=WIN&","");
                byteTokenData = UTF8Encoding.UTF8.GetBytes(sessionString);
            }
            else
            {
                //handling for AppleScript... 
                //session contains parameters in returned order "session_source=MAC&access_token=asdfg&refresh_token=asdfg&scope=asdfg&expires_in=3600&token_type=Bearer
                sessionString = sessionString.Replace("session_source=MAC&", "");
                // Any other source is read as a query string of token fields; only scope,
                // access_token and refresh_token are used.
                string[] params_ = sessionString.Split('&');

                // The token is stamped as issued now, so with the fixed expires_in of 3600 below
                // it counts as valid for an hour after the load.
                DateTime now = DateTime.Now;
                string issued = now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
                string issuedUTC = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ssZ");

                string strAccessToken = "";
                string strRefreshToken = "";
                string strScopes = "";

                for (int i = 0; i < params_.Length; i++)
                {
                    if (params_[i].StartsWith("scope="))
                    {
                        strScopes = params_[i].Replace("scope=", "");
                    }
                    else if (params_[i].StartsWith("access_token="))
                    {
                        strAccessToken = params_[i].Replace("access_token=", "");
                    }
                    else if (params_[i].StartsWith("refresh_token="))
                    {
                        strRefreshToken = params_[i].Replace("refresh_token=", "");
                    }
                }

                // Values are decoded after splitting, so "a%2Fb" becomes "a/b", and an encoded "&"
                // inside a value does not break the split.
                strAccessToken = WebUtility.UrlDecode(strAccessToken);
                strRefreshToken = WebUtility.UrlDecode(strRefreshToken);
                strScopes = WebUtility.UrlDecode(strScopes);

                // Braces are doubled because String.Format treats single braces as placeholders;
                // token_type is fixed to Bearer.
                string jsonCredentialsFile = String.Format("{{\"access_token\":\"{0}\",\"token_type\":\"Bearer\",\"expires_in\":\"3600\",\"refresh_token\":\"{1}\",\"scope\":\"{2}\",\"Issued\":\"{3}\",\"IssuedUtc\":\"{4}\"}}",
                                                            strAccessToken, strRefreshToken, strScopes, issued, issuedUTC);

                byteTokenData = UTF8Encoding.UTF8.GetBytes(jsonCredentialsFile);
            }

            string CredPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            CredPath = System.IO.Path.Combine(CredPath + @"\PCINC\GMANIPULATOR\DaldaLio\.credentials", "quickstart.json");

            // Creates the FileDataStore folder named quickstart.json if it is missing, so the
            // token file can be written inside it.
            if (!Directory.Exists(CredPath))
            {
                Directory.CreateDirectory(CredPath);
            }

            // FileMode.Create replaces any token already stored for "user".
            FileStream fs = File.Open(System.IO.Path.Combine(CredPath, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"), FileMode.Create);
            fs.Write(byteTokenData, 0, byteTokenData.Length);
            fs.Flush();
            fs.Dispose();
           
            //---EXTRACT THE CLIENT SECRET FOR THE NON-CLIENTLESS VERSION---
            ExtractClientSecret();

            // The broker below needs the non-clientless secret in auth.json; CleanupSecrets
            // deletes it before the method returns.
            string SecretPath = System.IO.Path.Combine(
                              Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PCINC\GMANIPULATOR\DaldaLio", "auth.json");

            using (var stream = new FileStream(SecretPath, FileMode.Open, FileAccess.Read))
            {
                // With the token just written under "user" in CredPath, the broker can load it
                // from the store instead of starting a new sign-in. No cancellation token is
                // passed, so the call blocks until the broker returns.
                credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                    FlowInitializer(GoogleClientSecrets.Load(stream).Secrets),
                    Scopes,
                    "user",
                    CancellationToken.None,
                    new FileDataStore(CredPath, true)).Result;

                if (credential != null)
                {
                    success = true;
                    CredentialsSavePath = CredPath;
                }
                else
                {
                    lastError.SetError("Authentication Error", -16009, "Credentials failed to save. Try authenticating again.");
                }
            }

            CleanupSecrets();
            return success;
        }

        /// <summary>
        /// Copies the clientless client secret from its embedded resource to auth2.json, creating
        /// the folder first; File.Create overwrites any earlier copy.
        /// </summary>
        void ExtractClientSecretClientless()
        {
            string CredFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PCINC\GMANIPULATOR\DaldaLio";
            Assembly _assembly = Assembly.GetExecutingAssembly();
            Stream secretJSON = null;
            if (!Directory.Exists(CredFolder))
            {
                Directory.CreateDirectory(CredFolder);
            }
            using (Stream assemblyResourceStream = _assembly.GetManifestResourceStream("DaldaLio.Resources.client_secret_clientless.json"))
            {
                secretJSON = File.Create(System.IO.Path.Combine(CredFolder, "auth2.json"));
                assemblyResourceStream.CopyTo(secretJSON);
                secretJSON.Close();
            }
        }

        /// <summary>
        /// Same steps as ExtractClientSecretClientless, but for the other resource, written as
        /// auth.json; the browser path of Authenticate and LoadSession read this file.
        /// </summary>
        void ExtractClientSecret()
        {
            string CredFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PCINC\GMANIPULATOR\DaldaLio";
            Assembly _assembly = Assembly.GetExecutingAssembly();
            Stream secretJSON = null;
            if (!Directory.Exists(CredFolder))
            {
                Directory.CreateDirectory(CredFolder);
            }
            using (Stream assemblyResourceStream = _assembly.GetManifestResourceStream("DaldaLio.Resources.client_secret.json"))
            {
                secretJSON = File.Create(System.IO.Path.Combine(CredFolder, "auth.json"));
                assemblyResourceStream.CopyTo(secretJSON);
                secretJSON.Close();
            }
        }

        /// <summary>
        /// Deletes both extracted secret files when they are present; a missing folder or file is
        /// skipped without error.
        /// </summary>
        void CleanupSecrets()
        {
            string CredFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PCINC\GMANIPULATOR\DaldaLio";
            string CredPath = System.IO.Path.Combine(CredFolder, "auth.json");

            if (!Directory.Exists(CredFolder))
                return;

            if (File.Exists(CredPath))
            {
                File.Delete(CredPath);
            }

            CredPath = System.IO.Path.Combine(CredFolder, "auth2.json");
            if (!Directory.Exists(CredFolder))
                return;

            if (File.Exists(CredPath))
            {
                File.Delete(CredPath);
            }
        }

        /// <summary>
        /// Returns true at once when no one is signed in. Otherwise it refreshes, then revokes, and
        /// clears the static credential only when the revoke reports success.
        /// </summary>
        public bool Disconnect()
        {
            if (credential == null)
            {
                return true;
            }
            else
            {
                try
                {
                    // .Wait() and .Result block until the refresh and then the revoke finish, so a
                    // refused refresh ends in the catch below and can't delete a later saved token.
                    credential.RefreshTokenAsync(CancellationToken.None).Wait();

                    // On success the shared static credential is cleared for all instances.
                    Task<bool> revokeTask = credential.RevokeTokenAsync(CancellationToken.None);
                    // Result blocks just as Wait does; a false result leaves the credential in
                    // place and records the task status.
                    if (revokeTask.Result)
                    {
                        credential = null;
                        return true;
                    }
                    else
                    {
                        lastError.SetError("Error disconnecting the session", GMError.GF_Error_400Misc,  revokeTask.Status.ToString());
                        return false;
                    }
                }
                catch(Exception e)
                {
                    // Wait and Result wrap failures in AggregateException, so the inner exception
                    // carries the actual cause.
                    lastError.SetError("Error disconnecting the session", GMError.GF_Error_400Misc, e.InnerException.Message);
                    return false;
                }
            }
        }
    }
}
