/*
 * Connects the application to a cloud storage service over OAuth 2, and lists, uploads and
 * downloads files kept in one application folder there. Each public operation sets the state and
 * calls _Prepare, which fetches the discovery document once, refreshes an expired access token if
 * needed, and then lets _Prepare_Finish dispatch on the state to the operation's next step. All
 * requests share one WebClient whose completion handlers switch on each request's string user
 * token and start the next request, so every operation is a chain of asynchronous callbacks and
 * only one can run at a time. Authorization opens the browser with a relay URL as redirect target,
 * polls that relay on a timer until a code appears, and exchanges the code for tokens that are
 * stored encrypted in the application settings. A failure in any step goes through
 * OnCancelledComplete, which resets the state from the tokens and raises the completion event of
 * the operation that was running.
 */
namespace Galvira.Util
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Net;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.Timers;
    using System.Threading;
    using System.Globalization;

    using Quatetec.Helper;

    using Galvira.Crypto;
    using Galvira.AppBase;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// State is both what callers observe and the dispatch key for every asynchronous step, so
    /// changing State in the middle of an operation changes which branch the next completion
    /// handler takes.
    /// </summary>
    public class CloudTelekom : ICloudService, IDisposable
    {
        /// <summary>
        /// Becomes TemporaryCredentials just before the browser opens; BuildAuthorizationUrl and
        /// RequestToken both throw unless it has that value.
        /// </summary>
        private OAuthState  m_nOAuthState = OAuthState.Null;  // state of OAuth handshake

        // TelekomCloud
        private WebClient           m_aWebClient;

        /// <summary>
        /// The public operations assign this field directly, while completion handlers go through
        /// the State setter; _Prepare_Finish and the handlers branch on its value.
        /// </summary>
        private CloudState          m_nState;
        /// <summary>
        /// Drives polling while authorization waits: each Elapsed stops it, and it is restarted
        /// only after a poll that found no code yet.
        /// </summary>
        private Timer               m_aAuthTimer;

        private const int m_nMaxBuffer = 100;

        /// <summary>
        /// Fetched once per instance by _Prepare; the 'links' object in its response supplies every
        /// other endpoint this class calls.
        /// </summary>
        string m_sDiscoveryUrl = "https://gateway.plone.telekom.com/plone/dlsn/rest/discovery?v=1";

        /// <summary>
        /// Save, get and reset actions of the same relay, all keyed by the installation GUID, so a
        /// poll reads back only the code saved for this installation.
        /// </summary>
        string m_sRedirectUrl;

        string m_sAuthCheckResetUrl;
        string m_sAuthCheckUrl;
        
        /// <summary>
        /// Sent as client_id in the authorization URL, the code exchange and the refresh request.
        /// </summary>
        string m_sClientId;

        /// <summary>
        /// Null until discovery succeeds. Keys read later are authnz.oauth2.tokens,
        /// authnz.oauth2.authorize, authnz.realm, res.folder and res.upload; a key absent from the
        /// response throws KeyNotFoundException at the point of use.
        /// </summary>
        Dictionary<string, JsonValue> m_aLinks;
        /// <summary>
        /// Set by RequestToken or by a successful poll, then sent in the authorization_code
        /// exchange.
        /// </summary>
        string m_sAuthCode;
        
        /// <summary>
        /// Environment.TickCount when polling began; the 120-second poll limit is measured from
        /// here.
        /// </summary>
        int m_nCheckStart;

        /// <summary>
        /// An empty string means no token; GetAuthState reports Authorized only when both tokens
        /// are non-empty.
        /// </summary>
        string m_sAccessToken = "";
        string m_sRefreshToken = "";
        /// <summary>
        /// Until a token response or the stored setting supplies a time, this stays at MinValue, so
        /// the check in _Prepare_RefreshToken requests a refresh.
        /// </summary>
        DateTime m_dtAccessTokenExpires = DateTime.MinValue;

        /// <summary>
        /// Remote folder name for this application's files; the upload body also uses it as a path
        /// prefix on the file name.
        /// </summary>
        const string APP_FOLDER = "Quatetec";
        /// <summary>
        /// Filled by the FIND_APP_FOLDER or CREATE_APP_FOLDER completion; an empty string means no
        /// folder with that name was listed.
        /// </summary>
        string m_sAppFolderId = "";

        // for push & pull
        string m_sFileToPull = "";
        /// <summary>
        /// Path given to _FindFileByName; the FIND_FILE handler compares only its file-name part.
        /// </summary>
        string m_sFilenameToFind = "";
        /// <summary>
        /// Local path read and uploaded by _PushFile_PushFile; the push result also takes name,
        /// size and write time from this file.
        /// </summary>
        string m_sFileToPush = "";

        /// <summary>
        /// Tokens persist between runs in the settings under m_sSettingName, encrypted with
        /// m_aCrypt; the expiry time is kept under the same name plus '_AccessTokenExpires'.
        /// </summary>
        CrySimpleCrypt  m_aCrypt;
        AppSettings     m_aSettings;
        string          m_sSettingName;

        public OAuthState OAuthState
        {
            get { return m_nOAuthState; }
        }

        /// <summary>
        /// Removes the persisted token settings and sets State to Null, which raises StateChanged
        /// unless the state was already Null.
        /// </summary>
        public void DeleteCredentials()
        {
            DeleteTokenSecret();
            this.State = CloudState.Null;
        }

        /// <summary>
        /// Completion events carry the args of the request that finished or failed; on failure the
        /// list or file payload is null.
        /// </summary>
        public event EventHandler StateChanged;
        public event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
        public event AsyncCompletedEventHandler PullFileCompleted;
        public event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
        public event AsyncCompletedEventHandler DeleteFileCompleted;
        #region Methods related to OAuth

        /// <summary>
        /// Raised with Ok or Error when an authorization attempt ends, either from _Auth_Finish or
        /// from OnCancelledComplete.
        /// </summary>
        public event EventHandler<OAuthResultEventArgs> OAuthResultEvent;

        public event AsyncCompletedEventHandler Authorization;
        public event AsyncCompletedEventHandler Authorized;

        public event EventHandler AuthStateChanged;

        /// <summary>
        /// Reads the installation GUID and language id from the application manifest and the
        /// settings from App.Singleton, so that singleton must be set up before construction.
        /// </summary>
        public CloudTelekom(string sClientId, string sClientSecret)
        {
            sClientId = "YOUR_CLIENT_ID";
            this.m_sClientId = sClientId;

            // redirect to our own php url which takes care of further redirection
            string productName = "spm15";
            string basePhpUrl = "https://extauth.example/scripts/products/" + productName + "/extauth/TelekomCloud.php";
            // All three relay URLs share the installation GUID; the save URL is the redirect
            // target handed to the authorization page.
            m_sRedirectUrl = basePhpUrl + "?action=save&guid=" + App.Singleton.Manifest.AppInstallationGUID + "&lang=" + App.Singleton.Manifest.LanguageId;
            m_sAuthCheckUrl = basePhpUrl + "?action=get&guid=" + App.Singleton.Manifest.AppInstallationGUID;
            m_sAuthCheckResetUrl = basePhpUrl + "?action=reset&guid=" + App.Singleton.Manifest.AppInstallationGUID;

            m_aWebClient = new WebClient();
            m_aWebClient.Encoding = Encoding.UTF8;

            m_aCrypt = new CrySimpleCrypt();
            m_aCrypt.SetPassword(sClientId); // use same password as client id

            m_aSettings = Galvira.AppBase.App.Singleton.Settings;

            m_sSettingName = "Telekom_TokenSecret";

            m_nOAuthState = OAuthState.Null;

            // check if we already have a valid token/secret
            string s = m_aSettings.GetValue(m_sSettingName);
            // The stored value is the encrypted 'access&refresh' string written by _StoreTokens.
            if (s != null)
            {
                // decrypt
                try
                {
                    s = m_aCrypt.Decrypt(s);
                    // Splitting on '&' recovers the two tokens. A value with fewer than two parts
                    // throws at parts[1] and, like a failed decrypt, is swallowed by the catch,
                    // leaving State at Null.
                    string[] parts = s.Split('&');
                    m_sAccessToken = parts[0];
                    m_sRefreshToken = parts[1];

                    // get expire time
                    m_dtAccessTokenExpires = m_aSettings.GetDateTimeValue(m_sSettingName + "_AccessTokenExpires");

                    // Restored tokens mark the service Authorized even when the access token has
                    // already expired; the next operation refreshes it in _Prepare_RefreshToken.
                    this.State = CloudState.Authorized;
                    m_nOAuthState = OAuthState.Authorized;
                }
                catch (Exception)
                {
                    // bad encryption? bad deserialization?
                }
            }

            // AutoReset keeps its default of true, so AuthTimer_Elapsed stops the timer itself to
            // keep one poll in flight at a time.
            m_aAuthTimer = new Timer();
            m_aAuthTimer.Interval = 10000;
            m_aAuthTimer.Elapsed += new ElapsedEventHandler(AuthTimer_Elapsed);

            m_sAuthCode = "";

            // These handlers stay attached for the object's lifetime and are removed in Dispose;
            // each one dispatches on the user token of the finished request.
            m_aWebClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(WebClient_DownloadStringCompleted);
            m_aWebClient.UploadStringCompleted += new UploadStringCompletedEventHandler(WebClient_UploadStringCompleted);
            m_aWebClient.UploadDataCompleted += new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);
            m_aWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);
        }

        /// <summary>
        /// First stage of every operation. Discovery runs only while m_aLinks is null, so after one
        /// success each operation goes straight to the state check; authorization skips the token
        /// refresh because it is about to obtain new tokens.
        /// </summary>
        void _Prepare()
        {
            // discover links
            if (m_aLinks == null)
            {
                // discover
                m_aWebClient.Headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;

                // The DISCOVER_CONFIG completion calls _Prepare_DiscoverConfig_Continue, which
                // repeats the state check from the else branch below.
                _DownloadString(new Uri(m_sDiscoveryUrl), "DISCOVER_CONFIG");
            }
            else
            {
                // check state
                if (this.State == CloudState.Authorizing)
                {
                    _Prepare_Finish();
                }
                else
                {
                    _Prepare_RefreshToken();
                }
            }
        }

        /// <summary>
        /// Expects a JSON object with a 'links' object. A missing key or a non-object throws inside
        /// the DownloadString handler, whose catch ends the operation through OnCancelledComplete.
        /// </summary>
        void _Prepare_DiscoverConfig_Continue(string response)
        {
            // parse
            JsonParser parser = new JsonParser(response);
            JsonValue jsonValue = parser.Parse();

            Dictionary<string, JsonValue> responseDict = jsonValue.Value as Dictionary<string, JsonValue>;

            m_aLinks = responseDict["links"].Value as Dictionary<string, JsonValue>;

            // check state
            if (this.State == CloudState.Authorizing)
            {
                _Prepare_Finish();
            }
            else
            {
                _Prepare_RefreshToken();
            }
        }

        /// <summary>
        /// Refreshes only when the access token has expired; otherwise the operation continues at
        /// once through _Prepare_Finish.
        /// </summary>
        void _Prepare_RefreshToken()
        {
            // check token expired
            if (m_dtAccessTokenExpires > DateTime.Now)
            {
                // token still valid, don't need to refresh
                _Prepare_Finish();
            }
            else
            {
                m_aWebClient.Headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;

                // Form-encoded refresh_token grant; the REFRESH_TOKEN branch of
                // WebClient_UploadStringCompleted handles the response.
                Dictionary<string, string> query = new Dictionary<string, string>();
                query["client_id"] = m_sClientId;
                query["scope"] = "dlsnplone offline_access";
                query["grant_type"] = "refresh_token";
                query["refresh_token"] = m_sRefreshToken;

                _UploadString(new Uri(m_aLinks["authnz.oauth2.tokens"].ValueAsString), "POST", WebHelper.GetQueryString(query), "REFRESH_TOKEN");
            }
        }

        /// <summary>
        /// An 'error' member throws. The exception reaches the catch in
        /// WebClient_UploadStringCompleted, so the pending operation ends with its completion event
        /// carrying the error while the old tokens keep State Authorized.
        /// </summary>
        void _Prepare_RefreshToken_Continue(string response)
        {
            // parse
            JsonParser parser = new JsonParser(response);
            JsonValue jsonValue = parser.Parse();

            Dictionary<string, JsonValue> responseDict = jsonValue.Value as Dictionary<string, JsonValue>;

            if (responseDict.ContainsKey("error"))
            {
                string error = responseDict["error"].ValueAsString;
                // error
                throw new Exception("Error refreshing token: " + error);
            }
            else
            {
                m_sAccessToken = responseDict["access_token"].ValueAsString;
                // The refresh token is replaced only when the response carries a new one;
                // otherwise the old one stays in use.
                if (responseDict.ContainsKey("refresh_token"))
                {
                    m_sRefreshToken = responseDict["refresh_token"].ValueAsString;
                }
                string expiresIn = responseDict["expires_in"].ValueAsString;

                // expires
                int expires = Convert.ToInt32(expiresIn);
                // Example: an expires_in of '3600' sets the expiry one hour after this line runs.
                // A non-numeric value makes Convert.ToInt32 throw, which fails the operation.
                m_dtAccessTokenExpires = DateTime.Now + new TimeSpan(0, 0, expires);

                // now store tokens encrypted
                _StoreTokens();

                _Prepare_Finish();
            }            
        }

        /// <summary>
        /// Dispatches on the state set by the public operation; any other state, such as Null or
        /// Authorized, ends the chain here without raising an event.
        /// </summary>
        private void _Prepare_Finish()
        {
            switch (this.State)
            {
                case CloudState.Authorizing:
                    _Auth_AfterPrepare();
                    break;

                case CloudState.PushingFile:
                    _PushFile_AfterPrepare();
                    break;

                case CloudState.PullingFile:
                    _PullFile_AfterPrepare();
                    break;

                case CloudState.FindingAllFiles:
                    _FindAllFiles_AfterPrepare();
                    break;
            }
        }

        /// <summary>
        /// Assigns the field rather than the property, so entering Authorizing raises no
        /// StateChanged; State changes through the property later, in _Auth_Finish or
        /// OnCancelledComplete.
        /// </summary>
        public void DoAuth()
        {
            m_nState = CloudState.Authorizing;
            _Prepare();
        }

        /// <summary>
        /// Calls the relay's reset action before the browser opens; the RESET_CODE completion
        /// continues in _Auth_AfterResetCode whatever the response body contains.
        /// </summary>
        void _Auth_AfterPrepare()
        {
            _DownloadString(new Uri(m_sAuthCheckResetUrl), "RESET_CODE");
        }

        /// <summary>
        /// The OAuth state must be TemporaryCredentials before BuildAuthorizationUrl runs, because
        /// it throws otherwise. The authorization page opens through the shell, the first poll
        /// follows 10 seconds later, and m_nCheckStart marks the start of the 120-second limit.
        /// </summary>
        void _Auth_AfterResetCode(DownloadStringCompletedEventArgs e)
        {
            m_nOAuthState = OAuthState.TemporaryCredentials;
            // start user process
            System.Diagnostics.Process.Start(this.BuildAuthorizationUrl());

            m_nCheckStart = System.Environment.TickCount;
            m_aAuthTimer.Start();
        }

        /// <summary>
        /// A new Random for each call is seeded from the system clock.
        /// </summary>
        string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            Random random = new Random();
            char ch;
            for (int i = 0; i < size; i++)
            {
                // NextDouble lies in [0, 1); multiplied by 26, plus 65, and floored, it gives 65
                // to 90, so each character is an uppercase letter A to Z.
                ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                
                builder.Append(ch);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Needs the links from discovery and the TemporaryCredentials state; it throws
        /// InvalidOperationException otherwise.
        /// </summary>
        public string BuildAuthorizationUrl()
        {
            if (m_nOAuthState != OAuthState.TemporaryCredentials)
            {
                throw new InvalidOperationException();
            }

            string authorizeUrl = m_aLinks["authnz.oauth2.authorize"].ValueAsString;

            // The redirect URL is percent-encoded because it carries its own query string, which
            // would otherwise merge into the parameters of this URL.
            return authorizeUrl + "?client_id=" + m_sClientId + "&response_type=code&scope=dlsnplone+offline_access&redirect_uri=" + UrlQueryParam.PercentEncode(m_sRedirectUrl);
        }

        /// <summary>
        /// State is set before either event is raised, so handlers of Authorized and
        /// OAuthResultEvent see Authorized or Null. Failure also removes the stored tokens from the
        /// settings.
        /// </summary>
        void _Auth_Finish(AsyncCompletedEventArgs e, bool bSuccess)
        {
            if (bSuccess)
            {
                // save tokens
                _StoreTokens();
                this.State = CloudState.Authorized;
            }
            else
            {
                DeleteTokenSecret();
                this.State = CloudState.Null;
            }


            OnAuthorized(e);

            
            this.OnOAuthResultEvent(new OAuthResultEventArgs(bSuccess ? Result.Ok : Result.Error));
        }

        /// <summary>
        /// Writes the pair that the constructor reads back by splitting on '&amp;'. The expiry is
        /// stored unencrypted as a separate setting.
        /// </summary>
        void _StoreTokens()
        {
            string s = m_sAccessToken + "&" + m_sRefreshToken;
            s = m_aCrypt.Encrypt(s);

            m_aSettings.SetValue(m_sSettingName, s);
            m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);
        }

        public void DeleteTokenSecret()
        {
            m_aSettings.DeleteValue(m_sSettingName);
            m_aSettings.DeleteValue(m_sSettingName + "_AccessTokenExpires");
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the poll request, and the events raised from
        /// its completion, start from there rather than from the thread that called DoAuth.
        /// </summary>
        void AuthTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_aAuthTimer.Stop();

            // now poll to see whether the user clicked on ok
            _DownloadString(new Uri(m_sAuthCheckUrl), "POLL_FOR_CODE");
        }

        /// <summary>
        /// Lets a caller pass the authorization code directly instead of waiting for the poll. Null
        /// restarts the whole authorization, and both paths need the TemporaryCredentials state set
        /// when the browser opened.
        /// </summary>
        public void RequestToken(string sVerifier)
        {
            if (m_nOAuthState != OAuthState.TemporaryCredentials)
            {
                throw new InvalidOperationException();
            }

            this.m_sAuthCode = sVerifier;

            if (sVerifier == null)
            {
                DoAuth();
            }
            else
            {
                _Auth_CheckForAccessToken();
            }
        }

        /// <summary>
        /// Exchanges m_sAuthCode under the authorization_code grant. The CHECK_FOR_ACCESS_TOKEN
        /// completion either stores the new tokens or fails the attempt.
        /// </summary>
        void _Auth_CheckForAccessToken()
        {
            // build request token
            Dictionary<string, string> query = new Dictionary<string, string>();
            query["client_id"] = m_sClientId;
            query["grant_type"] = "authorization_code";
            query["code"] = m_sAuthCode;
            query["scope"] = "dlsnplone";
            // Repeats the relay URL that was sent as redirect_uri with the authorization request.
            query["redirect_uri"] = m_sRedirectUrl;

            _UploadString(new Uri(m_aLinks["authnz.oauth2.tokens"].ValueAsString), "POST", WebHelper.GetQueryString(query), "CHECK_FOR_ACCESS_TOKEN");
        }

        #endregion

        #region ICloudService Members

        /// <summary>
        /// Guarded by State, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.State != CloudState.Disposed)
            {
                m_aAuthTimer.Stop();
                m_aAuthTimer.Dispose();

                // Removing handlers with newly built delegates works because delegate equality
                // compares target and method.
                m_aWebClient.DownloadStringCompleted -= new DownloadStringCompletedEventHandler(WebClient_DownloadStringCompleted);
                m_aWebClient.UploadDataCompleted -= new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);
                m_aWebClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);
                m_aWebClient.UploadStringCompleted -= new UploadStringCompletedEventHandler(WebClient_UploadStringCompleted);

                m_aWebClient.Dispose();
                m_aWebClient = null;

                m_aCrypt = null;
                m_aSettings = null;
                m_sSettingName = null;

                this.State = CloudState.Disposed;
            }
        }

        public const string SERVICENAME = "Telekom";
        public string Name
        {
            get { return SERVICENAME; }
        }

        public const string SERVICEDISPLAYNAME = "Mediencenter";
        public string DisplayName
        {
            get { return SERVICEDISPLAYNAME; }
        }

        /// <summary>
        /// The private setter raises StateChanged only on a real change; assigning the current
        /// value is silent.
        /// </summary>
        public CloudState State
        {
            get
            {
                return m_nState;
            }
            private set
            {
                if (value != m_nState)
                {
                    m_nState = value;
                    OnStateChanged(EventArgs.Empty);
                }
            }
        }

        public bool SupportsDeleteFile
        {
            get { return false; }
        }

        /// <summary>
        /// Cancels only an active request; its completion handler then sees Cancelled and ends the
        /// operation. Between authorization polls no request is active, so this does nothing and
        /// the timer keeps running.
        /// </summary>
        public void Cancel()
        {
            if (m_aWebClient.IsBusy)
            {
                m_aWebClient.CancelAsync();
            }
        }

        /// <summary>
        /// Holds the user token of the latest request; each request helper overwrites it.
        /// </summary>
        private string m_sCurrentAction = "";

        /// <summary>
        /// Must run after _Prepare, because it reads the realm from the discovered links and the
        /// access token that may just have been refreshed.
        /// </summary>
        void SetupWebClientAuthHeaders()
        {
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "TAuth realm=" + m_aLinks["authnz.realm"].ValueAsString + ",tauth_token=" + m_sAccessToken;
            m_aWebClient.Headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;
        }

        void LogRequest(Uri uri, string method, string action, string data = "")
        {
        }

        /// <summary>
        /// Each request helper starts an asynchronous call on the shared WebClient, which throws if
        /// another call is still running, so the next request of a chain is started only from a
        /// completion handler.
        /// </summary>
        void _UploadString(Uri uri, string method, string data, object userToken)
        {
            m_sCurrentAction = userToken.ToString();
            LogRequest(uri, method, m_sCurrentAction, data);
            m_aWebClient.UploadStringAsync(uri, method, data, userToken);
        }

        void _DownloadString(Uri uri, object userToken)
        {
            m_sCurrentAction = userToken.ToString();
            LogRequest(uri, "GET", m_sCurrentAction);
            m_aWebClient.DownloadStringAsync(uri, userToken);            
        }
        
        void _UploadData(Uri uri, string method, byte[] data, object userToken)
        {
            m_sCurrentAction = userToken.ToString();

            LogRequest(uri, method, m_sCurrentAction);

            m_aWebClient.UploadDataAsync(uri, method, data, userToken);            
        }

        /// <summary>
        /// The user token is the array of temp and destination paths that
        /// WebClient_DownloadFileCompleted needs to move the file into place.
        /// </summary>
        void _DownloadFile(Uri uri, string fileName, object userToken)
        {
            m_sCurrentAction = userToken.ToString();
            LogRequest(uri, "GET", m_sCurrentAction);
            m_aWebClient.DownloadFileAsync(uri, fileName, userToken);            
        }

        /// <summary>
        /// Posts a JSON body naming APP_FOLDER; the CREATE_APP_FOLDER completion takes the new
        /// folder id from the last segment of the returned 'uri'.
        /// </summary>
        void _CreateAppFolder()
        {
            SetupWebClientAuthHeaders();

            // set content type to json
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";

            string syncFolderUri = m_aLinks["res.folder"].ValueAsString + "/";
            string body = "{ \"name\" : \"" + APP_FOLDER + "\" }";

            _UploadString(new Uri(syncFolderUri), "POST", body, "CREATE_APP_FOLDER");
        }

        /// <summary>
        /// Requests the listing at the discovered folder link with the query 'folder/0'; the
        /// FIND_APP_FOLDER completion searches it for an entry named APP_FOLDER and routes to the
        /// next step by State.
        /// </summary>
        void _FindAppFolder()
        {
            SetupWebClientAuthHeaders();

            string syncFolderUri = m_aLinks["res.folder"].ValueAsString + "?folder/0";

            _DownloadString(new Uri(syncFolderUri), "FIND_APP_FOLDER");
        }
        #endregion

        #region FindAllFiles
        
        /// <summary>
        /// Chain: _Prepare, _FindAppFolder, possibly _CreateAppFolder, then
        /// _FindAllFiles_FindAllFiles; the result arrives through FindAllFilesCompleted.
        /// </summary>
        public void FindAllFiles()
        {
            m_nState = CloudState.FindingAllFiles;
            _Prepare();
        }

        void _FindAllFiles_AfterPrepare()
        {
            _FindAppFolder();
        }

        /// <summary>
        /// Lists the app folder by id; the FIND_ALL_FILES completion keeps only non-folder entries
        /// whose parent id equals m_sAppFolderId.
        /// </summary>
        void _FindAllFiles_FindAllFiles()
        {
            // sync subdir
            SetupWebClientAuthHeaders();

            string syncFolderUri = m_aLinks["res.folder"].ValueAsString + "/" + m_sAppFolderId;

            _DownloadString(new Uri(syncFolderUri), "FIND_ALL_FILES");
        }

        #endregion


        #region PushFile

        /// <summary>
        /// Chain: _Prepare, _FindAppFolder, _FindFileByName to learn the id of an existing copy,
        /// then _PushFile_PushFile; PushFileCompleted reports the outcome. If no app folder is
        /// listed, the upload starts at once without an overwrite id.
        /// </summary>
        public void PushFile(string sLocalFilePath)
        {
            m_sFileToPush = sLocalFilePath;
            m_nState = CloudState.PushingFile;
            _Prepare();
        }

        /// <summary>
        /// Produces local time with a numeric offset and no colon in it.
        /// </summary>
        string FormatDateTime(DateTime date)
        {
            TimeSpan zone = TimeZone.CurrentTimeZone.GetUtcOffset(date);

            // Example: an offset of +02:00 gives the suffix '+0200', and -05:30 gives '-0530',
            // since Hours and Minutes are both negative and Math.Abs is applied to each; a zero
            // offset gives 'Z'.
            return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + ((zone != TimeSpan.Zero) ? string.Format("{0}{1:00}{2:00}", zone > TimeSpan.Zero ? "+" : "-",
                Math.Abs(zone.Hours), Math.Abs(zone.Minutes)) : "Z");
        }

        void _PushFile_AfterPrepare()
        {
            _FindAppFolder();
        }

        void _PushFile_FindFile()
        {
            _FindFileByName(m_sFileToPush);
        }

        /// <summary>
        /// Used when no remote copy is known: an empty id leaves 'overwrite' out of the control
        /// part.
        /// </summary>
        void _PushFile_PushFile()
        {
            _PushFile_PushFile("");
        }

        /// <summary>
        /// Builds a multipart/form-data body by hand: a 'control' part with JSON metadata and a
        /// 'file' part with the raw bytes, each opened by '--' plus the boundary, and the whole
        /// closed by the boundary followed by '--'.
        /// </summary>
        void _PushFile_PushFile(string sId)
        {
            string sFileName = Path.GetFileName(m_sFileToPush);

            // we override revision so that it will be automatically replaced in case it already exists
            // note that we could also differentiate between upload to create and upload to modify
            // this, however, is easier
            SetupWebClientAuthHeaders();

            // Every upload goes to 'folder/0' with autoconflict off; the file part names the file
            // as APP_FOLDER followed by '/' and the file name.
            string uploadUri = m_aLinks["res.upload"].ValueAsString;

            uploadUri += "/folder/0";
            uploadUri += "?autoconflict=false";

            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=\"" + _boundary + "\"";

            // Reading the file can throw. This method runs inside a completion handler, whose
            // catch turns the exception into a failed push through OnCancelledComplete.
            byte[] fileData = File.ReadAllBytes(m_sFileToPush);
            FileInfo fi = new FileInfo(m_sFileToPush);
            string CRLF = "\r\n";

            StringBuilder sb = new StringBuilder();
            sb.Append("--" + _boundary + CRLF);

            sb.Append("Content-Disposition: form-data;name=\"control\"" + CRLF);
            sb.Append(CRLF);
            sb.Append("{" + CRLF);
            // The boundary is also the transaction id, so every push made by one instance sends
            // the same value.
            sb.Append("\"transactionId\" : \"" + _boundary + "\"," + CRLF);
            sb.Append("\"filesize\" : " + fi.Length + "," + CRLF);
            // A non-empty id from the FIND_FILE step asks the service to replace that existing
            // entry.
            if (sId != "")
            {
                sb.Append("\"overwrite\" : \"" + sId + "\"," + CRLF);
            }
            sb.Append("\"createdAt\" : \"" + FormatDateTime(fi.CreationTime) + "\"," + CRLF);
            sb.Append("\"lastModifiedAt\" : \"" + FormatDateTime(fi.LastWriteTime) + "\"" + CRLF);
            sb.Append("}" + CRLF);
            sb.Append(CRLF);

            sb.Append("--" + _boundary + CRLF);
            sb.Append("Content-Disposition: form-data;name=\"file\";filename=\"" + APP_FOLDER + "/" + sFileName + "\"" + CRLF);
            sb.Append("Content-Type: application/octet-stream" + CRLF);
            sb.Append(CRLF);

            // BinaryWriter.Write(byte[]) writes the bytes without a length prefix, so the stream
            // holds exactly the header text, the file bytes and the closing boundary.
            MemoryStream body = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(body);
            bw.Write(Encoding.UTF8.GetBytes(sb.ToString()));

            bw.Write(fileData);
            bw.Write(Encoding.UTF8.GetBytes(CRLF + "--" + _boundary + "--" + CRLF));

            // Only a WebException thrown while the request is being started is handled here, as a
            // failed push; errors of the request itself arrive in WebClient_UploadDataCompleted.
            try
            {
                _UploadData(new Uri(uploadUri), "POST", body.ToArray(), "UPLOAD_FILE");
            }
            catch (System.Net.WebException wex)
            {
                if (wex.Response != null)
                {
                    Stream strm = wex.Response.GetResponseStream();
                    if (strm != null)
                    {
                        using (StreamReader streamReader = new StreamReader(strm))
                        {
                            string sError = streamReader.ReadToEnd();
                        }
                    }
                }
                OnCancelledComplete(new AsyncCompletedEventArgs(wex, false, "UPLOAD_FILE"));
            }
        }

        #endregion

        #region PullFile

        /// <summary>
        /// Downloads a file into the local file handle;
        /// </summary>
        /// <param name="sLocalFilePath"></param>
        public void PullFile(string sLocalFilePath)
        {
            // Chain: _Prepare, _FindAppFolder or _CreateAppFolder, _FindFileByName, then
            // _PullFile_PullFile; PullFileCompleted reports the outcome.
            m_sFileToPull = sLocalFilePath;
            m_nState = CloudState.PullingFile;
            _Prepare();
        }

        void _PullFile_AfterPrepare()
        {
            _FindAppFolder();
        }

        /// <summary>
        /// The download lands in a temp file that WebClient_DownloadFileCompleted moves to
        /// m_sFileToPull, so a failed download leaves the destination as it was.
        /// </summary>
        public void _PullFile_PullFile(string sUri)
        {
            // we use a temporary file we store the download into			
            SetupWebClientAuthHeaders();

            // a file that was not found has no download uri: fail before the temp file is made
            Uri aUri = new Uri(sUri);
            // GetTempFileName creates an empty file, which the download then overwrites.
            string sTempFile = Path.GetTempFileName();

            // download the file
            m_sCurrentAction = "DOWNLOAD_FILE";

            _DownloadFile(aUri, sTempFile, new string[] { sTempFile, m_sFileToPull });
        }

        /// <summary>
        /// Lists the app folder and remembers the name to match; the FIND_FILE completion hands the
        /// matching id and download URI, or empty strings, to _FindFileByName_Finish.
        /// </summary>
        void _FindFileByName(string sFilename)
        {
            SetupWebClientAuthHeaders();

            m_sFilenameToFind = sFilename;
            string syncFolderUri = m_aLinks["res.folder"].ValueAsString + "/" + m_sAppFolderId;

            // list files
            m_sCurrentAction = "FIND_FILE";
            _DownloadString(new Uri(syncFolderUri), "FIND_FILE");
        }

        /// <summary>
        /// Continues whichever operation is running: a pull needs the download URI, a push only the
        /// id. With no match both are empty, so the push uploads without overwrite, and the pull
        /// fails when new Uri("") throws, which the FIND_FILE handler's catch reports as a failed
        /// pull.
        /// </summary>
        void _FindFileByName_Finish(string sId, string sDownloadUri)
        {
            if (State == CloudState.PullingFile)
            {
                _PullFile_PullFile(sDownloadUri);
            }
            else if (State == CloudState.PushingFile)
            {
                _PushFile_PushFile(sId);
            }
        }

        #endregion

        /// <summary>
        /// Matches SupportsDeleteFile, which returns false.
        /// </summary>
        public void DeleteFile(string sLocalFilePath)
        {
            throw new NotSupportedException();
        }

        #region helper

        void HandleDiscoveryResult(string sResult)
        {
            App.Singleton.Logging.Message("DiscoveryResult: " + sResult);
        }

        /// <summary>
        /// Handles folder creation, the code-for-token exchange and the token refresh. A transport
        /// error, a cancel, or an exception thrown in any branch ends the running operation through
        /// OnCancelledComplete after the branch logic.
        /// </summary>
        void WebClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {

            AsyncCompletedEventArgs cancelEvent = null;
            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null)
                {
                    Console.WriteLine("Error on UploadString: " + e.Error.Message + " " + e.UserState.ToString());
                    App.Singleton.Logging.Message("Error on UploadString: " + e.Error.Message + " " + e.UserState.ToString());
                }
                else
                {
                    Console.WriteLine("UploadString cancelled");
                }

                // e is itself an AsyncCompletedEventArgs, so it is passed on with its Error and
                // Cancelled values intact.
                cancelEvent = e;
            }
            else
            {
                string type = e.UserState.ToString();

                try
                {
                    if (type == "CREATE_APP_FOLDER")
                    {
                        // parse
                        JsonParser parser = new JsonParser(e.Result);
                        JsonValue jsonValue = parser.Parse();

                        Dictionary<string, JsonValue> values = jsonValue.Value as Dictionary<string, JsonValue>;

                        // we just created it
                        string uri = values["uri"].ValueAsString;
                        m_sAppFolderId = GetIdFromUri(uri);

                        // The next step depends on which operation needed the folder.
                        if (m_nState == CloudState.FindingAllFiles)
                        {
                            _FindAllFiles_FindAllFiles();
                        }
                        else if (m_nState == CloudState.PushingFile)
                        {
                            // does nothing
                        }
                        else if (m_nState == CloudState.PullingFile)
                        {
                            _FindFileByName(Path.GetFileName(m_sFileToPull));
                        }
                    }
                    else if (type == "CHECK_FOR_ACCESS_TOKEN")
                    {
                        // parse
                        JsonParser parser = new JsonParser(e.Result);
                        JsonValue jsonValue = parser.Parse();

                        Dictionary<string, JsonValue> responseDict = jsonValue.Value as Dictionary<string, JsonValue>;

                        // An 'error' member fails the attempt through _Auth_Finish, which also
                        // removes the stored tokens.
                        if (responseDict.ContainsKey("error"))
                        {
                            // error
                            this._Auth_Finish(e, false);
                        }
                        else
                        {
                            m_sAccessToken = responseDict["access_token"].ValueAsString;
                            // Unlike a refresh, this exchange requires 'refresh_token'; if the key
                            // is absent the lookup throws, and the catch below fails the attempt.
                            m_sRefreshToken = responseDict["refresh_token"].ValueAsString;
                            string expiresIn = responseDict["expires_in"].ValueAsString;

                            // expires
                            int expires = Convert.ToInt32(expiresIn);
                            m_dtAccessTokenExpires = DateTime.Now + new TimeSpan(0, 0, expires);

                            this._Auth_Finish(e, true);
                        }
                    }
                    else if (type == "REFRESH_TOKEN")
                    {
                        _Prepare_RefreshToken_Continue(e.Result);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    cancelEvent = new AsyncCompletedEventArgs(ex, false, e.UserState);
                }
            }

            if (cancelEvent != null)
            {
                OnCancelledComplete(cancelEvent);
            }
        }

        /// <summary>
        /// Example: 'a/b/xyz' gives 'xyz'. With no '/' LastIndexOf returns -1, so Substring(0)
        /// returns the whole string.
        /// </summary>
        string GetIdFromUri(string uri)
        {
            // we need to split of the last path part
            int iFind = uri.LastIndexOf("/");
            string uid = uri.Substring(iFind + 1);

            return uid;
        }

        /// <summary>
        /// Handles discovery, the relay reset, folder and file lookups, the full listing and the
        /// authorization polls, dispatching on the user token. Errors and exceptions end the
        /// running operation through OnCancelledComplete unless a branch has already returned.
        /// </summary>
        void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs cancelEvent = null;
            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null)
                {
                    Console.WriteLine("Error on DownloadString: " + e.Error.Message + " " + e.UserState.ToString());
                    App.Singleton.Logging.Message("Error on DownloadString: " + e.Error.Message + " " + e.UserState.ToString());
                }
                else
                {
                    Console.WriteLine("DownloadString cancelled");
                }

                cancelEvent = e;
            }
            else
            {
                string type = e.UserState.ToString();

                try
                {
                    if (type == "DISCOVER_CONFIG")
                    {
                        _Prepare_DiscoverConfig_Continue(e.Result);
                    }
                    else if (type == "RESET_CODE")
                    {
                        _Auth_AfterResetCode(e);
                    }
                    else if (type == "FIND_APP_FOLDER")
                    {
                        // parse
                        JsonParser parser = new JsonParser(e.Result);
                        JsonValue jsonValue = parser.Parse();

                        Dictionary<string, JsonValue> values = jsonValue.Value as Dictionary<string, JsonValue>;
                        // The listing must be an object with a 'list' array whose entries have
                        // 'name' and 'id'; the first entry named APP_FOLDER wins.
                        JsonValue[] jsonArray = values["list"].ValueAsArray;

                        m_sAppFolderId = "";
                        foreach (JsonValue v in jsonArray)
                        {
                            Dictionary<string, JsonValue> subValues = v.Value as Dictionary<string, JsonValue>;

                            if (subValues["name"].ValueAsString == APP_FOLDER)
                            {
                                m_sAppFolderId = subValues["id"].ValueAsString;
                                break;
                            }
                        }
                        // With no folder, a push uploads straight away without looking for an
                        // existing copy, while the other operations create the folder first.
                        if (m_sAppFolderId == "")
                        {
                            // create it, we need that anyway
                            // however, in case of a push we need to create it and attach it

                            if (m_nState == CloudState.PushingFile)
                            {
                                _PushFile_PushFile();
                            }
                            else
                            {
                                _CreateAppFolder();
                            }
                        }
                        else
                        {
                            // Folder found: a listing goes on to list its contents, while a push
                            // or pull first looks for the file by name.
                            if (m_nState == CloudState.FindingAllFiles)
                            {
                                _FindAllFiles_FindAllFiles();
                            }
                            else if (m_nState == CloudState.PushingFile)
                            {
                                _PushFile_FindFile();
                            }
                            else if (m_nState == CloudState.PullingFile)
                            {
                                _FindFileByName(Path.GetFileName(m_sFileToPull));
                            }
                        }
                    }
                    else if (type == "FIND_ALL_FILES")
                    {
                        // Builds the result from entries that are files directly inside the app
                        // folder.
                        List<CloudFile> allFiles = new List<CloudFile>();
                        CloudFindAllFilesAsyncCompletedEventArgs resultEvent = null;

                        // parse
                        JsonParser parser = new JsonParser(e.Result);
                        JsonValue jsonValue = parser.Parse();

                        Dictionary<string, JsonValue> values = jsonValue.Value as Dictionary<string, JsonValue>;
                        JsonValue[] fileArray = values["list"].ValueAsArray;

                        foreach (JsonValue v in fileArray)
                        {
                            Dictionary<string, JsonValue> fileObject = v.Value as Dictionary<string, JsonValue>;

                            // Folders are skipped, and so are files whose parent id, taken from
                            // the last segment of 'parentUri', differs from the app folder id.
                            if (fileObject["type"].ValueAsString == "folder")
                            {
                                continue;
                            }

                            // check if it's in the right folder first
                            string parentUri = fileObject["parentUri"].ValueAsString;
                            string parentId = GetIdFromUri(parentUri);

                            if (parentId != m_sAppFolderId)
                            {
                                continue;
                            }

                            // found it								
                            CloudFile fileInfo = _GetFileInfo(v);

                            // add it
                            allFiles.Add(fileInfo);
                        }

                        // State goes back to Authorized before the event, so handlers of
                        // StateChanged and FindAllFilesCompleted both see the finished state.
                        resultEvent = new CloudFindAllFilesAsyncCompletedEventArgs(allFiles.ToArray(), e);
                        State = CloudState.Authorized;
                        OnFindAllFilesCompleted(resultEvent);
                    }
                    else if (type == "FIND_FILE")
                    {
                        // parse
                        JsonParser parser = new JsonParser(e.Result);
                        JsonValue jsonValue = parser.Parse();

                        Dictionary<string, JsonValue> values = jsonValue.Value as Dictionary<string, JsonValue>;
                        JsonValue[] fileArray = values["list"].ValueAsArray;
                        string fileId = "";
                        string downloadUri = "";
                        // For a push m_sFilenameToFind is the full local path, so only its file
                        // name is compared.
                        string filename = Path.GetFileName(m_sFilenameToFind);

                        foreach (JsonValue v in fileArray)
                        {
                            Dictionary<string, JsonValue> fileObject = v.Value as Dictionary<string, JsonValue>;

                            if (fileObject["type"].ValueAsString == "folder")
                            {
                                continue;
                            }

                            // check if it's in the right folder first
                            string parentUri = fileObject["parentUri"].ValueAsString;
                            string parentId = GetIdFromUri(parentUri);

                            if (parentId != m_sAppFolderId)
                            {
                                continue;
                            }

                            // check filename
                            string fn = v["name"].ValueAsString;
                            // String == is ordinal and case-sensitive; the first matching entry
                            // wins.
                            if (fn == filename)
                            {
                                // what a luck
                                fileId = v["id"].ValueAsString;
                                downloadUri = v["downloadUri"].ValueAsString;
                                break;
                            }
                        }

                        // finish
                        _FindFileByName_Finish(fileId, downloadUri);
                    }
                    else if (type == "POLL_FOR_CODE")
                    {
                        // parse
                        JsonParser parser = new JsonParser(e.Result);
                        JsonValue jsonValue = parser.Parse();

                        Dictionary<string, JsonValue> values = jsonValue.Value as Dictionary<string, JsonValue>;
                        // Poll outcomes: status 'fail' ends the attempt, a result object with a
                        // code exchanges it, a result object with an empty code ends the attempt,
                        // and anything else means the user has not finished yet.
                        if (values["status"].ValueAsString == "fail")
                        {
                            this._Auth_Finish(e, false);
                            return;
                        }

                        // A 'result' that is not an object gives null here and keeps polling; a
                        // missing 'result' key throws and fails the attempt through the catch.
                        Dictionary<string, JsonValue> innerValues = values["result"].Value as Dictionary<string, JsonValue>;

                        if (innerValues != null)
                        {
                            string sCode = innerValues["code"].ValueAsString;

                            // The code that appears is stored and exchanged at once, and return
                            // skips the timer restart below.
                            if (sCode != "")
                            {
                                // exchange this code for an token
                                m_sAuthCode = sCode;
                                _Auth_CheckForAccessToken();
                                return;
                            }
                            else
                            {
                                this._Auth_Finish(e, false);
                                return;
                            }
                        }

                        // The difference stays correct across TickCount's wrap-around because int
                        // subtraction is unchecked by default. With the 10-second interval plus
                        // request time, polls run at about 10, 20, 30 seconds and so on, so at
                        // most about twelve are made before nDiff reaches 120000.
                        int nDiff = Environment.TickCount - m_nCheckStart;

                        if (nDiff < 120000)
                        {
                            m_aAuthTimer.Start();
                        }
                        else
                        {
                            // The timeout goes to _Auth_Finish, and return skips
                            // OnCancelledComplete, so only one OAuthResultEvent with Error is
                            // raised.
                            cancelEvent = new AsyncCompletedEventArgs(new Exception("Timeout"), false, Result.Timeout);
                            this._Auth_Finish(cancelEvent, false);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    cancelEvent = new AsyncCompletedEventArgs(ex, false, e.UserState);
                }
            }

            if (cancelEvent != null)
            {
                OnCancelledComplete(cancelEvent);
            }
        }

        /// <summary>
        /// Ends a failed or cancelled operation. The previous state is captured first because State
        /// is then reset from the tokens, Authorized when both are non-empty and Null otherwise,
        /// and the captured value picks which completion event carries the failure.
        /// </summary>
        void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
        {
            CloudState ePreCancelState = State;
            State = GetAuthState();

            EventArgs evt = null;

            if (ePreCancelState == CloudState.Authorizing)
            {
                evt = new OAuthResultEventArgs(Result.Error);
            }
            else if (ePreCancelState == CloudState.FindingAllFiles)
            {
                evt = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
            }
            else if (ePreCancelState == CloudState.PullingFile)
            {
                evt = aAsyncArgs;
            }
            else if (ePreCancelState == CloudState.PushingFile)
            {
                evt = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
            }

            if (evt != null)
            {
                switch (ePreCancelState)
                {
                    case CloudState.Authorizing:
                        OnOAuthResultEvent(evt as OAuthResultEventArgs);
                        break;

                    case CloudState.FindingAllFiles:
                        OnFindAllFilesCompleted(evt as CloudFindAllFilesAsyncCompletedEventArgs);
                        break;

                    case CloudState.PullingFile:
                        OnPullFileCompleted(evt as AsyncCompletedEventArgs);
                        break;

                    case CloudState.PushingFile:
                        OnPushFileCompleted(evt as CloudPushFileAsyncCompletedEventArgs);
                        break;
                }
            }
        }

        /// <summary>
        /// The service counts as authorized while both tokens are non-empty, whatever the access
        /// token's expiry.
        /// </summary>
        CloudState GetAuthState()
        {
            // at least, this is what it says in the doc
            // frankly speaking, it is not clear what an application
            // should show if the refresh token expires
            bool bAuthorized = (m_sAccessToken != "" && m_sRefreshToken != "");

            return bAuthorized ? CloudState.Authorized : CloudState.Null;
        }

        /// <summary>
        /// Completes a push; in any other State this handler returns without raising anything.
        /// </summary>
        void WebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            // we just need to handle the push file here			
            if (this.State != CloudState.PushingFile)
            {
                return;
            }

            CloudPushFileAsyncCompletedEventArgs result = null;
            // A null Result counts as a failure, as do an error and a cancel.
            if (e.Cancelled || e.Error != null || e.Result == null)
            {
                if (e.Error != null)
                {
                    Console.WriteLine("Error on UploadData: " + e.Error.Message + " " + e.UserState.ToString());
                    App.Singleton.Logging.Message("Error on UploadData: " + e.Error.Message + " " + e.UserState.ToString());

                    try
                    {
                        string s = e.Result.ToString();
                    }

                    catch (System.Net.WebException wex)
                    {
                        if (wex.Response != null)
                        {
                            Stream strm = wex.Response.GetResponseStream();
                            if (strm != null)
                            {
                                using (StreamReader streamReader = new StreamReader(strm))
                                {
                                    string sError = streamReader.ReadToEnd();
                                }
                            }
                        }
                        // do nothing
                    }                
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    Console.WriteLine("UploadData cancelled");
                }

                // Failure reports a null file together with the request's args.
                result = new CloudPushFileAsyncCompletedEventArgs(null, e);
            }
            else
            {
                // parse
                string type = e.UserState.ToString();

                if (type == "UPLOAD_FILE")
                {
                    try
                    {
                        // parse
                        JsonValue jsonValue = JsonValue.Parse(Encoding.UTF8.GetString(e.Result));

                        // get info about file from cloud
                        FileInfo fi = new FileInfo(m_sFileToPush);
                        // The returned CloudFile describes the local file, with RevisionID taken
                        // from the last segment of the 'uri' in the response.
                        result = new CloudPushFileAsyncCompletedEventArgs(new CloudFile() { FileName = fi.Name, FileSize = (int)fi.Length, Modified = fi.LastWriteTime, RevisionID = GetIdFromUri(jsonValue["uri"].ValueAsString) }, e);

                    }
                    catch (Exception ex)
                    {
                        AsyncCompletedEventArgs evt = new AsyncCompletedEventArgs(ex, false, e.UserState);
                        result = new CloudPushFileAsyncCompletedEventArgs(null, evt);
                    }

                }
            }

            // State is restored from the tokens before PushFileCompleted, as on the other
            // completion paths.
            State = GetAuthState();

            OnPushFileCompleted(result);
        }

        /// <summary>
        /// Completes a pull; in any other State this handler returns without raising anything. On
        /// failure the temp file is deleted and the destination is left as it was.
        /// </summary>
        void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // we just need to handle the pull file here			
            if (this.State != CloudState.PullingFile)
            {
                return;
            }

            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null)
                {
                    Console.WriteLine("Error on DownloadFile: " + e.Error.Message);
                    App.Singleton.Logging.Message("Error on DownloadFile: " + e.Error.Message + " " + e.UserState.ToString());
                }
                else
                {
                    Console.WriteLine("UploadFile cancelled");
                }

                // drop the temp file
                File.Delete((e.UserState as string[])[0]);
            }
            else
            {
                // move temp file to destination					
                try
                {
                    if (!e.Cancelled && e.Error == null)
                    {
                        string[] fileStrings = e.UserState as string[];
                        string sTmpFile = fileStrings[0];
                        string sDestFile = fileStrings[1];

                        // overwrite destination file							
                        File.Delete(sDestFile);
                        // File.Delete above does nothing when the destination is absent, so a
                        // first download moves straight into place; File.Move would throw if the
                        // destination still existed.
                        File.Move(sTmpFile, sDestFile);
                    }
                }
                catch (Exception ex)
                {
                    // An IO failure replaces e, so PullFileCompleted reports that exception while
                    // keeping the user token.
                    e = new AsyncCompletedEventArgs(ex, false, e.UserState);
                }
            }

            State = GetAuthState();

            OnPullFileCompleted(e);
        }

        #endregion

        #region Events

        /// <summary>
        /// Each On method raises its event only when a handler is attached; handlers run
        /// synchronously on the thread that delivered the WebClient completion.
        /// </summary>
        protected virtual void OnStateChanged(EventArgs e)
        {
            if (StateChanged != null)
            {
                StateChanged(this, e);
            }
        }

        protected virtual void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e)
        {
            if (FindAllFilesCompleted != null)
            {
                FindAllFilesCompleted(this, e);
            }
        }

        protected virtual void OnPullFileCompleted(AsyncCompletedEventArgs e)
        {
            if (PullFileCompleted != null)
            {
                PullFileCompleted(this, e);
            }
        }

        protected virtual void OnPushFileCompleted(CloudPushFileAsyncCompletedEventArgs e)
        {
            if (PushFileCompleted != null)
            {
                PushFileCompleted(this, e);
            }
        }

        protected virtual void OnDeleteFileCompleted(AsyncCompletedEventArgs e)
        {
            if (DeleteFileCompleted != null)
            {
                DeleteFileCompleted(this, e);
            }
        }

        protected virtual void OnAuthorization(AsyncCompletedEventArgs e)
        {
            if (Authorization != null)
            {
                Authorization(this, e);
            }
        }

        protected virtual void OnAuthorized(AsyncCompletedEventArgs e)
        {
            if (Authorized != null)
            {
                Authorized(this, e);
            }
        }

        protected virtual void OnAuthStateChanged(EventArgs e)
        {
            if (AuthStateChanged != null)
            {
                AuthStateChanged(this, e);
            }
        }

        #endregion

        /// <summary>
        /// A change of the OAuth state raises StateChanged, the same event as the State setter, and
        /// not AuthStateChanged.
        /// </summary>
        private void _SetAuthState(OAuthState nNewState)
        {
            if (nNewState != m_nOAuthState)
            {
                m_nOAuthState = nNewState;

                this.OnStateChanged(EventArgs.Empty);
            }
        }

        private void _UpdateStateFromOAuthState()
        {
        }

        /// <summary>
        /// The three intermediate handshake states map to Authorizing; Authorized maps to
        /// Authorized and everything else to Null.
        /// </summary>
        private static CloudState _StateFromOAuthState(OAuthState nOAuthState)
        {
            switch (nOAuthState)
            {
                case OAuthState.Null: return CloudState.Null;

                case OAuthState.RequestingTemporaryCredentials:
                case OAuthState.TemporaryCredentials:
                case OAuthState.RequestingToken:
                    return CloudState.Authorizing;

                case OAuthState.Authorized: return CloudState.Authorized;

                default: return CloudState.Null;
            }
        }


        /// <summary>
        /// Expects 'name', 'size', 'lastModifiedAt' and 'id'; a missing key throws, which the
        /// calling handler's catch turns into a failed listing.
        /// </summary>
        private static CloudFile _GetFileInfo(JsonValue aFileObject)
        {
            CloudFile fileInfo = new CloudFile();

            fileInfo.FileName = aFileObject["name"].ValueAsString;
            fileInfo.FileSize = (int)aFileObject["size"].ValueAsNumber;
            string s = aFileObject["lastModifiedAt"].ValueAsString;

            // The format needs an offset with a colon, such as +02:00, and the result is converted
            // to UTC; any other format throws.
            fileInfo.Modified = DateTime.ParseExact(s, "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            fileInfo.Modified = fileInfo.Modified.ToUniversalTime();
            fileInfo.RevisionID = aFileObject["id"].ValueAsString;

            return fileInfo;
        }

        protected internal virtual void OnOAuthResultEvent(OAuthResultEventArgs aEvent)
        {
            if (OAuthResultEvent != null)
                OAuthResultEvent(this, aEvent);
        }

        /// <summary>
        /// Set once at construction from the current tick count in lowercase hex; every multipart
        /// body from this instance uses this boundary, and the control part reuses it as
        /// transaction id.
        /// </summary>
        string _boundary = DateTime.Now.Ticks.ToString("x");
    }
}
