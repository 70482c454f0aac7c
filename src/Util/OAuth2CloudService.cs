using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Windows.Forms;

using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Xml.XPath;
using System.Timers;
using Galvira.AppBase;
using Quatetec.Helper;

namespace Galvira.Util
{
    /// <summary>
    /// Abstract base class containing common functionality for
    /// MS Live Connect and Google Drive cloud file hosting services.
    /// </summary>
    public abstract class OAuth2CloudService : ICloudService, IDisposable
    {

        #region Events

        // event that is fired whenever State changes
        public virtual event EventHandler StateChanged;
        // Event is raised when the authorization process ends.
        public virtual event EventHandler<OAuthResultEventArgs> OAuthResultEvent;

        // Further authorization is needed. The form with the login page is shown
        public virtual event AsyncCompletedEventHandler Authorization;
        // Further authorization is complete
        public virtual event AsyncCompletedEventHandler Authorized;

        // Event that is fired whenever AuthState changes
        public virtual event EventHandler AuthStateChanged;


        // Event that is raised when async FindAllFiles method has completed
        public virtual event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
        // Event that is raised when an async PullFile method has completed
        public virtual event AsyncCompletedEventHandler PullFileCompleted;
        // Event that is raised when an async PushFile method has completed
        public virtual event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
        // Event that is raised when an async DeleteFile method has completed
        public virtual event AsyncCompletedEventHandler DeleteFileCompleted;

        #endregion

        #region Property accessors

        // Name of the cloud service
        public string Name { get { return m_sName; } }
        private string m_sName;
        // Display of the cloud service
        public string DisplayName { get { return m_sDisplayName; } }
        private string m_sDisplayName;

        // Current OAuth state

        public OAuthState OAuthState { get { return m_nOAuthState; } }

        public string ResponseType{get{return m_sResponseType;}}

        public string DiscoveryUrl {get{return m_sDiscoveryUrl;}}
        public bool UseForwardUri { get { return m_bUseForwardUri; } }
        public string ForwardUri {
            get { return m_sForwardUri; }
            set { m_sForwardUri = value + this.Name.ToLower() + "auth/"; }
        }

        public bool UseWebView { get { return m_bUseWebView; } }
        public string RedirectUrl
        {
            get
            {
                return m_sRedirectUrl;
            }
            set
            {
                m_sRedirectUrl = value + this.Name.ToLower() + "auth/";
             }
        }

        #endregion


        #region Fields
        protected string m_strLog = "";

        // The requested access: Only access to SPM data files or the complete drive?
        protected string m_sRequestedScope;

        protected string m_sResponseType = "code";
        protected string m_sDiscoveryUrl = "";
        protected bool m_bUseForwardUri = false;
        protected string m_sForwardUri = "";
        private string m_sCodeVerifier = "";

        private OAuthState m_nOAuthState;

        protected WebClient m_aWebClient;

        protected CloudState m_nState;
        protected int m_nIgnoreUploadStringStatusCode = -1;

        protected System.Timers.Timer m_aAuthTimer;
        protected bool m_bUseWebView = true;
        protected string m_sRedirectUrl;
        protected bool m_bUseState = false;
        protected string m_sState;
        protected bool m_bUseCodeVerifier = false;

        protected string m_sAuthCheckResetUrl;
        protected string m_sAuthCheckUrl;

        protected string m_sClientId;
        protected string m_sClientSecret;

        protected Dictionary<string, JsonValue> m_aLinks;
        protected Dictionary<string, string> m_aUrls;

        // Authorization code string received from the server
        private string m_sAuthCode;
        // Ticks of starting Auth_CheckForCode
        private int m_nCheckStart;

        /// <summary>access token retrieved from Google. This will be different for different providers(used for interface and abstraction).</summary>
        protected string m_sAccessToken = "";

        protected string m_sRefreshToken = "";

        protected DateTime m_dtAccessTokenExpires = DateTime.MinValue;

        protected string m_sCurrentAction = "";
        private string m_sCurrentUrl = "";

        ///<summary>Used Encryption</summary>
        protected Galvira.Crypto.CrySimpleCrypt m_aCrypt;

        ///<summary>Application Settings</summary>
        internal Galvira.AppBase.AppSettings m_aSettings;

        ///<summary>Name of the Setting used for token secret</summary>
        protected string m_sSettingName;

        #endregion Fields

        #region Abstract methods

        protected abstract void OnPrepare_Finish();

        protected abstract void OnUploadStringCompleted(Object sender, UploadStringCompletedEventArgs e);
        protected abstract void OnDownloadStringCompleted(Object sender, DownloadStringCompletedEventArgs e);

        protected abstract void OnUploadDataCompleted(Object sender, UploadDataCompletedEventArgs e);
        protected abstract void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e);

        public abstract void FindAllFiles();
        public abstract void PushFile(string sLocalFilePath);
        public abstract void PullFile(string sLocalFilePath);
        public virtual void DeleteFile(string sLocalFilePath)
        {
            throw new NotSupportedException();
        }

        #endregion Abstract methods

        private void Log(string strMessage, bool bAddTimestamp=false)
        {
            m_strLog += strMessage + "\n";
            
        }


        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <remarks>Derived classes must call Prepare() since this can
        /// only happen after the creation of derived objects</remarks>
        public OAuth2CloudService(string sName, string sDisplayName,
                                   string sClientId, string sClientSecret,
                                   bool bUseState = false) {
            m_sName = sName;
            m_sDisplayName = sDisplayName;
            m_sClientId = sClientId;
            m_sClientSecret = sClientSecret;
            m_bUseState = bUseState;
            m_aUrls = new Dictionary<string, string>();

            // Create WebClient for async communication with server.
            m_aWebClient = new WebClient();
            m_aWebClient.Encoding = System.Text.Encoding.UTF8;

            // Create Encoder
            m_aCrypt = new Galvira.Crypto.CrySimpleCrypt();
            m_aCrypt.SetPassword(sClientId);

            // Get Settings
            m_aSettings = App.Singleton.Settings;

            // Read stored Token Secret

            m_sSettingName = this.m_sName + "_TokenSecret";
            m_nOAuthState = OAuthState.Null;

            // Try Reading Settings - If found totally, we are authorized
            string sTokenSecret = m_aSettings.GetValue(m_sSettingName);
            if (sTokenSecret != null)
            {
                try
                {
                    sTokenSecret = m_aCrypt.Decrypt(sTokenSecret);
                    string[] aSecrets = sTokenSecret.Split('&');
                    this.LoadCredential(aSecrets);
                    this.m_dtAccessTokenExpires = m_aSettings.GetDateTimeValue(m_sSettingName+"_AccessTokenExpires");
                    this.State = CloudState.Authorized;
                    this.m_nOAuthState = OAuthState.Authorized;
                }
                catch (Exception)
                {
                }
            }

            // Create a timer to poll for the authentication code
            m_aAuthTimer = new System.Timers.Timer();
            m_aAuthTimer.Interval = 10000;
            m_aAuthTimer.Elapsed += new ElapsedEventHandler(AuthTimer_Elapsed);
            m_sAuthCode = "";
            // Register event handlers
            m_aWebClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
            m_aWebClient.UploadStringCompleted += WebClient_UploadStringCompleted;
            m_aWebClient.UploadDataCompleted += WebClient_UploadDataCompleted;
            m_aWebClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
        }

        protected virtual void LoadCredential(string[] vsClientCredentials)
        {
            m_sAccessToken = vsClientCredentials[0];
            m_sRefreshToken = vsClientCredentials[1];
        }

        #endregion Constructor


        #region Discover config and refresh token

        /// <summary>
        /// Two steps need to be taken before we can authenticate the user. First, we
        /// have to read out all urls from the discoveryUrl link we got from the config file.
        /// Second (if authorized before and we have had an access token) we need to check, if
        /// we need to use the refreshToken to refresh the old accessToken, which is now expired.
        /// 
        /// Both steps are performed here. Since the first step uses a web request, they have to be
        /// executed successively.
        /// 
        /// After this is finished, the main loop should advance to the next step: requesting the
        /// temporary token or checkForAccessToken, depending on the state of NextStep.
        /// </summary>
        protected void _Prepare() {
            if (m_sDiscoveryUrl != "" && m_aLinks == null) {
                m_aWebClient.Headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;
                this._DownloadString(new System.Uri(m_sDiscoveryUrl), "DISCOVER_CONFIG");
            }
            else {
                if (State == CloudState.Authorizing) {
                    this._Prepare_Finish();
                }
                else {
                    this._Prepare_RefreshToken();
                }
            }
        }
        protected void SetRedirectUrl(string sRedirectUrl = "", string sAuthCheckUrl = "", string sAuthCheckResetUrl = "") {
            m_sRedirectUrl = sRedirectUrl;
            m_sAuthCheckUrl = sAuthCheckUrl;
            m_sAuthCheckResetUrl = sAuthCheckResetUrl;
        }
        protected void SetRedirectUrl() {
            var serverUrl = "https://auth-relay.example/scripts/products/" + "spm17" + "/extauth/index.php";
            var saveUrl = serverUrl + "?servicename=" + m_sName;
            m_sState = "guid=" + App.Singleton.Manifest.AppInstallationGUID + "&lang=" + App.Singleton.Manifest.LanguageId;

            m_sRedirectUrl = saveUrl + "&action=save";
            if (!m_bUseState) {
                m_sRedirectUrl += "&" + m_sState;
            }
            // Poll from the extauth php script for the code
            m_sAuthCheckUrl = saveUrl + "&action=get&guid=" + App.Singleton.Manifest.AppInstallationGUID;
            // Reset the stored code
            m_sAuthCheckResetUrl = saveUrl + "&action=reset&guid=" + App.Singleton.Manifest.AppInstallationGUID;
        }

        /// <summary>
        /// SetUrls needs to be overridden by the specialized classes. It reads out all needed uri's from all links
        /// as provided by the discoveryUrl config.
        /// </summary>
        protected virtual void SetUrls() {
        }
        
        /// <summary>
        /// Continuation of the discovery step. This method is called when the DISCOVER_CONFIG download returns.
        /// When the result is returned, it continues the ladder of prepare.
        /// </summary>
        private void _Prepare_DiscoverConfig_Continue(string response) {
            JsonParser p = new JsonParser(response);
            Dictionary<string, JsonValue> dValues = p.Parse().Value as Dictionary<string, JsonValue>;
            m_aLinks = dValues["links"].Value as Dictionary<string, JsonValue>;
            this.SetUrls();
            if (this.State == CloudState.Authorizing) {
                this._Prepare_Finish();
            }
            else {
                this._Prepare_RefreshToken();
            }
        }

        /// <summary>
        /// This method checks if the accessToken (access to the users cloud documents) is expired or not.
        /// If it is expired, we need to send a refresh request to the authnz service.
        /// 
        /// After this is done, we continue preparation with _Prepare_Finish / OnPrepare_Finish
        /// </summary>
        protected virtual void _Prepare_RefreshToken() {
            if (m_dtAccessTokenExpires <= DateTime.Now && this.State != CloudState.Authorizing) {
                m_aWebClient.Headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;
                Dictionary<string, string> postParameters = new Dictionary<string, string>();
                postParameters["client_id"] = m_sClientId;
                postParameters["grant_type"] = "refresh_token";
                postParameters["refresh_token"] = m_sRefreshToken;
                ExtendRefreshTokenParams(postParameters);
                this._UploadString(new System.Uri(m_aUrls["authnz.oauth2.tokens"]), "POST",
                                   WebHelper.GetQueryString(postParameters), "CHECK_FOR_ACCESS_TOKEN");
            }
            else {
                this._Prepare_Finish();
            }
        }

        /// <summary>
        /// Some addons to the default RefreshToken request. Intended to be overridden.
        /// </summary>
        /// <param name="postParameters">POST method parameters et cetera</param>
        protected virtual void ExtendRefreshTokenParams(Dictionary<string, string> postParameters) {
        }

        /// <summary>
        /// Finishes the preparation: while authorizing, the authorization continues;
        /// otherwise the specialized class continues in OnPrepare_Finish.
        /// </summary>
        protected void _Prepare_Finish() {
            if (this.State == CloudState.Authorizing) {
                this._Auth_AfterPrepare();
            }
            else {
                this.OnPrepare_Finish();
            }

        }
        #endregion


        #region Authenticating / Authorizing


        public void DoAuth() {
            m_nState = CloudState.Authorizing;
            this._Prepare();
        }

        // Disposes the credentials, so that the client can start
        // the authorization process again
        public void DeleteCredentials()
        {
            this.DeleteTokenSecret();
            this.State = CloudState.Null;
        }

        /// <summary>
        /// FIRST STEP: Send a HTTP request to reset the stored code on the server.
        /// The server will drop the previous code, the new one will be loaded
        /// by our polling Timer.
        /// </summary>
        private void _Auth_AfterPrepare() {
            this._DownloadString(new Uri(m_sAuthCheckResetUrl), "RESET_CODE");
        }


        /// <summary>
        /// After the resetting of the code in the php script has been downloaded, we can go on to
        /// trigger the cloud service, then to start the polling of the code
        /// </summary>
        private void _Auth_AfterResetCode(DownloadStringCompletedEventArgs e) {
            this.m_nOAuthState = OAuthState.TemporaryCredentials;
            Process.Start(this.BuildAuthorizationUrl());

            this.m_nCheckStart = Environment.TickCount;
            this.m_aAuthTimer.Start();
        }


        private string RandomString(int size) {
            StringBuilder builder = new StringBuilder();
            Random random = new Random();
            char ch;
            for (int i = 0; i < size; i++) {
                ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(ch);
            }

            return builder.ToString();
        }



        /// <summary>
        /// Build Authorization url
        /// </summary>
        public virtual string BuildAuthorizationUrl() {

            if (m_nOAuthState != OAuthState.TemporaryCredentials)
            {
                throw new InvalidOperationException();
            }

            string sUrl = m_aUrls["authnz.oauth2.authorize"] +
                        "?client_id=" + m_sClientId +
                        "&response_type=" + this.m_sResponseType +
                        "&scope=" + UrlQueryParam.PercentEncode(m_sRequestedScope) +
                        "&redirect_uri=" + UrlQueryParam.PercentEncode(m_sRedirectUrl);

            if (m_bUseState) {
                sUrl += "&state=" + UrlQueryParam.PercentEncode(m_sState);
            }

            if (m_bUseForwardUri) {
                sUrl += "&state=" + UrlQueryParam.PercentEncode("forward_uri=" + m_sForwardUri);
            }

            return sUrl;
        }

        /// <summary>
        /// Logout from the current user account, by issuing the signout command of the
        /// authnz service.
        /// 
        /// After this finishes, the user needs to be re-authorized via DoAuth.
        /// </summary>
        public void SignOut() {
            string sUrl = m_aUrls["authnz.signout"] +
                        "?client_id=" + m_sClientId +
                        "&redirect_uri=" + UrlQueryParam.PercentEncode(m_sRedirectUrl);
            this._DownloadString(new System.Uri(sUrl), "SIGN_OUT");
        }

        // Always called if authorization succeeds or fails
        protected void _Auth_Finish(AsyncCompletedEventArgs e, bool bSuccess) {
            if (bSuccess)
            {
                this.State = CloudState.Authorized;
            }
            else
            {
                this.DeleteTokenSecret();
                this.State = CloudState.Null;
            }
            this.OnAuthorized(e);
            this.OnOAuthResultEvent(new OAuthResultEventArgs(bSuccess ? Result.Ok : Result.Error));
        }

        protected virtual void _StoreTokens() {
            m_aSettings.SetValue(m_sSettingName, m_aCrypt.Encrypt(m_sAccessToken + "&" + m_sRefreshToken));
            m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);
        }
        public void DeleteTokenSecret()
        {
            m_aSettings.DeleteValue(m_sSettingName);
            m_aSettings.DeleteValue(m_sSettingName + "_AccessTokenExpires");
        }

        private void AuthTimer_Elapsed(object sender, ElapsedEventArgs e) {
            m_aAuthTimer.Stop();
            this._DownloadString(new System.Uri(m_sAuthCheckUrl), "POLL_FOR_CODE");
            
        }

        /// <summary>
        /// Complete the authorization process.
        /// </summary>
        public bool RequestToken(string sVerifier) {
            if (m_nOAuthState != OAuthState.TemporaryCredentials) {
                throw new InvalidOperationException();
            }
            if(this.m_sCurrentAction == "CHECK_FOR_ACCESS_TOKEN"){
                return false;
            }
            // If we got a valid verifier, we can go on with "CheckForAccessToken". Otherwise,
            // we send another request.
            this.m_sAuthCode = sVerifier;   

            if (sVerifier == null) {
                this.DoAuth();
                return false;
            }
            else
            {
                this._Auth_CheckForAccessToken();
                return true;
            }
        }

        private void _Auth_CheckForAccessToken() {
            Dictionary<string, string> postParameters = new Dictionary<string, string>();
            postParameters["client_id"] = m_sClientId;
            postParameters["grant_type"] = "authorization_code";
            postParameters["code"] = m_sAuthCode;
            ExtendCheckForAccessTokenParams(postParameters);
            postParameters["redirect_uri"] = m_sRedirectUrl;

            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            this._UploadString(new System.Uri(m_aUrls["authnz.oauth2.tokens"]),
                                        "POST",
                                        WebHelper.GetQueryString(postParameters),
                                        "CHECK_FOR_ACCESS_TOKEN");
        }

        /// <summary>
        /// To be overridden...
        /// </summary>
        protected virtual void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters) {
        }

        #endregion

        #region IDisposable

        public virtual void Dispose() {
            if (m_nState != CloudState.Disposed) {
                // Detach event handlers
                m_aWebClient.DownloadStringCompleted -= this.WebClient_DownloadStringCompleted;
                m_aWebClient.UploadDataCompleted -= this.WebClient_UploadDataCompleted;
                m_aWebClient.DownloadFileCompleted -= this.WebClient_DownloadFileCompleted;
                m_aWebClient.UploadStringCompleted -= this.WebClient_UploadStringCompleted;

                // Dispose of member variables
                m_aAuthTimer.Dispose();
                m_aWebClient.Dispose();
                m_aWebClient = null;
                m_aCrypt = null;
                m_aSettings = null;
                m_sSettingName = null;
                // Reset state
                State = CloudState.Disposed;
            }
        }

        public CloudState State {
            get { return m_nState; }
            protected set {
                if (value != m_nState) {
                    m_nState = value;
                    this.OnStateChanged(EventArgs.Empty);
                }
            }
        }

        #endregion
        public bool SupportsDeleteFile
        {
            get { return false; }
        }

        /// <summary>
        /// Cancel a currently executing async operation
        /// </summary>
        public void Cancel()
        {
            if (m_aWebClient.IsBusy)
            {
                m_aWebClient.CancelAsync();
            }
        }

        protected virtual void SetupWebClientAuthHeaders() {
        }

        private void LogRequest(System.Uri uri, string method, string action, string data = "") {
        }

        protected void _UploadString(
            System.Uri uri,
            string method,
            string data,
            object userToken) 
        {

            try
            {
                this.m_sCurrentAction = userToken.ToString();
                this.m_sCurrentUrl = uri.AbsoluteUri;
                LogRequest(uri, method, m_sCurrentAction, data);
                m_aWebClient.UploadStringAsync(uri, method, data, userToken);
            }
            catch (WebException e) {
                Stream errorStream = e.Response.GetResponseStream();
                string sResponse = new StreamReader(errorStream).ReadToEnd();
            }
        }

        protected void _DownloadString(System.Uri uri, object userToken) {
            this.m_sCurrentAction = userToken.ToString();
            this.m_sCurrentUrl = uri.AbsoluteUri;
            LogRequest(uri, "GET", m_sCurrentAction);
            m_aWebClient.DownloadStringAsync(uri, userToken);
        }

        protected void _UploadData(System.Uri uri, string method, byte[] data, object userToken)
        {
            this.m_sCurrentAction = userToken.ToString();
            LogRequest(uri, method, m_sCurrentAction);
            m_aWebClient.UploadDataAsync(uri, method, data, userToken);
        }

        protected void _DownloadFile(System.Uri uri, string fileName, object userToken) {
            this.m_sCurrentAction = userToken.ToString();
            this.m_sCurrentUrl = uri.AbsoluteUri;
            LogRequest(uri, "GET", m_sCurrentAction);
            m_aWebClient.DownloadFileAsync(uri, fileName, userToken);
        }
        protected virtual string FormatDateTime(DateTime date) {
            TimeSpan localTimeZoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(date);
            return date.ToString("yyyy-MM-ddTHH:mm:ss") +
                    (localTimeZoneOffset == TimeSpan.Zero ? "Z" :
                     string.Format("{0}{1:00}:{2:00}",
                                    (localTimeZoneOffset > TimeSpan.Zero ? "+" : "-"),
                                    Math.Abs(localTimeZoneOffset.Hours),
                                    Math.Abs(localTimeZoneOffset.Minutes)));
        }

        protected HttpStatusCode GetContentFromErrorException(ref string sContent, Exception ex) {

            // Get Exception-Response
            if (ex is WebException) {
                // Created httpResponse
                HttpWebResponse httpResponse = (HttpWebResponse)((WebException)ex).Response;
                if (httpResponse != null) {
                    // Read Response
                    Stream responseStream = httpResponse.GetResponseStream();
                    StreamReader readStream = new StreamReader(responseStream, Encoding.Default);
                    sContent = readStream.ReadToEnd();
                    HttpStatusCode nStatusCode = httpResponse.StatusCode;

                    // Close used Stream
                    readStream.Close();
                    responseStream.Close();
                    httpResponse.Close();

                    // Return result
                    return nStatusCode;
                }
            }

            return HttpStatusCode.NoContent;
        }

        // Called when any UploadString request finishes
        // Handles refreshing of access token
        private void WebClient_UploadStringCompleted(Object sender, UploadStringCompletedEventArgs e) {
            AsyncCompletedEventArgs aAsyncArgs = null;
            
            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null) {
                    string sContent = ""; // Content containig error message
                    HttpStatusCode hsc = GetContentFromErrorException(ref sContent, e.Error);
                    if (m_nIgnoreUploadStringStatusCode != (int)hsc) {
                        Console.WriteLine("Error on UploadString: [" + hsc.ToString() + "] " + sContent + " | " + e.UserState);
                        App.Singleton.Logging.Message("Error on UploadString: [" + hsc.ToString() + "] " + sContent + " | " + e.UserState);
                    }
                    else {
                        m_nIgnoreUploadStringStatusCode = -1;
                        OnUploadStringCompleted(sender, e);
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("UploadString cancelled");
                }
                aAsyncArgs = e;
            }
            else
            {
                string sUserToken = e.UserState.ToString();

                try
                {
                    if (sUserToken == "CHECK_FOR_ACCESS_TOKEN")
                    {
                        string sAccessToken = "", sRefreshToken = "", sScope = "";
                        DateTime dtAccessTokenExpires = DateTime.Now;
                        if (!this.ParseTokensResponse(e.Result, ref sAccessToken, ref sRefreshToken, ref dtAccessTokenExpires, ref sScope))
                        {
                            if (m_nState == CloudState.Authorizing)
                            {
                                this._Auth_Finish(e, false);
                            }
                            else
                            {
                                throw new Exception("Error refreshing token");
                            }
                        }
                        else
                        {
                            if (this.HandleCheckForAccessToken(sAccessToken, sRefreshToken, dtAccessTokenExpires, sScope))
                            {

                                this._StoreTokens();
                                this._SetAuthState(OAuthState.Authorized);

                                if (m_nState == CloudState.Authorizing)
                                {
                                    this._Auth_Finish(e, true);
                                }
                                else
                                {
                                    this._Prepare_Finish();
                                }
                            }
                        }
                    }
                    else if (sUserToken == "REFRESH_TOKEN")
                    {
                    }
                    else
                    {
                        OnUploadStringCompleted(sender, e);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    aAsyncArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
                }
                
            }

            // OnCancelledComplete outside of previous if-else-block due to mono: Exceptions in methods triggered by an wm_notify are swallowed
            if (aAsyncArgs != null)
            {
                this.OnCancelledComplete(aAsyncArgs);
            }
        }

        protected virtual string GetAccessTokenFromUri(string sUri)
        {
            return "";
        }

        public bool SaveAccessTokenFromUri(string sUri)
        {
            m_sAccessToken = this.GetAccessTokenFromUri(sUri);
            if (m_sAccessToken != "") {
                m_dtAccessTokenExpires = DateTime.MaxValue;
                this._StoreTokens();
                this._SetAuthState(OAuthState.Authorized);

                if (m_nState == CloudState.Authorizing) {
                    this._Auth_Finish(null, true);
                }
                else {
                    this._Prepare_Finish();
                }
                return true;
            }
            return false;
        }

        protected virtual bool HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, string sScope) {
            m_sAccessToken = sAccessToken;
            if (sRefreshToken != "") {
                this.m_sRefreshToken = sRefreshToken;
            }
            m_dtAccessTokenExpires = dtAccessTokenExpires;
            return true;
        }



        /**
         * Process the result of the request for an access token.  Returns false
         * if an error is found, true otherwise.
         */
        protected bool ParseTokensResponse(string sResult, ref string sAccessToken, ref string sRefreshToken, ref DateTime dtAccessTokenExpires, ref String sScope) {
            JsonParser p = new JsonParser(sResult);
            Dictionary<string, JsonValue> dValues = p.Parse().Value as Dictionary<string, JsonValue>;
            if (dValues.ContainsKey("error")) {
                string sError = dValues["error"].ValueAsString;
                return false;
            }

            sAccessToken = dValues["access_token"].ValueAsString;
            sRefreshToken = dValues.ContainsKey("refresh_token") ? dValues["refresh_token"].ValueAsString : "";
            sScope = dValues.ContainsKey("scope") ? dValues["scope"].ValueAsString : "";
            if (dValues.ContainsKey("expires_in")) {
                int nExpires = Convert.ToInt32(dValues["expires_in"].ValueAsString);
                dtAccessTokenExpires = DateTime.Now + new TimeSpan(0, 0, nExpires);
            }
            else {
                dtAccessTokenExpires = DateTime.MaxValue;
            }
            return true;
        }

        private string GetIdFromUri(string uri) {
            int pos = uri.LastIndexOf("/");
            return uri.Substring(pos + 1);
        }

        private int GetHttpStatuscodeFromString(string sMessage) {
            try {
                return Convert.ToInt32(Regex.Match(sMessage, "\\(\\d+\\)").Value.Replace("(", "").Replace(")", ""));
            }catch(Exception){
                return 0;
            }
        }
        // Called when any DownloadString request finishes
        // Handles DISCOVER_CONFIG && RESET_CODE && POLL_FOR_CODE
        private void WebClient_DownloadStringCompleted(Object sender, DownloadStringCompletedEventArgs e) {
            AsyncCompletedEventArgs aAsyncArgs = null;
            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null)
                {
                    string sContent = "";//Content containig error message
                    HttpStatusCode hsc = GetContentFromErrorException(ref sContent, e.Error);
                    Console.WriteLine("Error on DownloadString: [" + hsc.ToString() + "] " + sContent + " | " + e.UserState);
                    App.Singleton.Logging.Message("Error on DownloadString: [" + hsc.ToString() + "] " + sContent + " | " + e.UserState);
                }
                else
                {
                    Console.WriteLine("DownloadString cancelled");
                }
                aAsyncArgs = e;
            }
            else
            {
                string sUserToken = e.UserState.ToString();
                try
                {
                    if (sUserToken == "DISCOVER_CONFIG") {
                        this._Prepare_DiscoverConfig_Continue(e.Result);
                    }
                    else if (sUserToken == "RESET_CODE") {
                        this._Auth_AfterResetCode(e);
                    }
                    else if (sUserToken == "POLL_FOR_CODE") {
                        JsonParser p = new JsonParser(e.Result);
                        Dictionary<string, JsonValue> dValues = p.Parse().Value as Dictionary<string, JsonValue>;
                        if (dValues["status"].ValueAsString == "fail") {
                            this._Auth_Finish(e, false);
                            return;
                        }
                        Dictionary<string, JsonValue> result = dValues["result"].Value as Dictionary<string, JsonValue>;

                        if (result != null)
                        {
                            string sCode = result["code"].ValueAsString;
                            if (sCode != "")
                            {
                                this.m_sAuthCode = sCode;
                                this._Auth_CheckForAccessToken();
                                return;
                            }
                            else
                            {
                                this._Auth_Finish(e, false);
                                return;
                            }
                        }
                        if (Environment.TickCount - this.m_nCheckStart < 120000) { // wait 120s (do nothing else) then kill checking for code
                            m_aAuthTimer.Start();
                        }
                        else
                        {
                            // Cancel authorization
                            Exception ex = new Exception("Timeout");
                            // We can use AsyncCompletedEventArgs instead of our own derived event because here,
                            // the event does not have to be handled by a worker thread.
                            aAsyncArgs = new AsyncCompletedEventArgs(ex, false, Result.Timeout);
                            // After proper cleanup and state transition, raise Authorized event
                            this._Auth_Finish(aAsyncArgs, false);
                        }
                        return;
                    }
                    else
                    {
                        OnDownloadStringCompleted(sender, e);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    aAsyncArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
                }
            }

            // OnCancelledComplete outside of previous if-else-block due to mono: Exceptions in methods triggered by an wm_notify are swallowed
            if (aAsyncArgs != null)
            {
                this.OnCancelledComplete(aAsyncArgs);
            }
        }

        protected virtual void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
        {
            CloudState nOldState = this.State;
            this.State = GetAuthState();
            OAuthResultEventArgs aEvent = null;
            if (nOldState == CloudState.Authorizing)
            {
                aEvent = new OAuthResultEventArgs(Result.Error);
            }

            if (aEvent != null)
            {
                if (nOldState == CloudState.Authorizing)
                {
                    this.OnOAuthResultEvent(aEvent);
                }
            }
        }

        protected virtual CloudState GetAuthState()
        {
            return (this.m_sAccessToken != "" && this.m_sRefreshToken != "") ? CloudState.Authorized : CloudState.Null;           
        }
        // Called when any UploadData request finishes
        private void WebClient_UploadDataCompleted(Object sender, UploadDataCompletedEventArgs e) {
            if (m_nState != CloudState.PushingFile) {
                return;
            }
            if (e.Cancelled || e.Error != null) {
                 if (e.Error != null)
                 {
                     string sContent = "";//Content containig error message
                     HttpStatusCode hsc = GetContentFromErrorException(ref sContent, e.Error);
                     Console.WriteLine("Error on _UploadData: [" + hsc.ToString() + "] " + sContent + " | " + e.UserState);
                     App.Singleton.Logging.Message("Error on _UploadData:  [" + hsc.ToString() + "] " + sContent + " " + e.UserState);
                 }
                 else
                 {
                    Console.WriteLine("_UploadData cancelled");
                 }
                this.OnCancelledComplete(new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
            else {
                try {
                    OnUploadDataCompleted(sender, e);
                }
                catch (Exception ex) {
                    this.OnCancelledComplete(new AsyncCompletedEventArgs(ex, e.Cancelled, e.UserState));
                }
            }

        }

        // Called when any DownloadFile request finishes
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
            if (m_nState != CloudState.PullingFile) {
                return;
            }
            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null)
                {
                    string sContent = "";//Content containig error message
                    HttpStatusCode hsc = GetContentFromErrorException(ref sContent, e.Error);
                    Console.WriteLine("Error on DownloadFile: [" + hsc.ToString() + "] " + sContent + " | " + e.UserState);
                    App.Singleton.Logging.Message("Error on DownloadFile:  [" + hsc.ToString() + "] " + sContent + " " + e.UserState);
                }
                else
                {
                    Console.WriteLine("DownloadFile cancelled");
                }
                this.OnCancelledComplete(new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
                return;
            }
            else
            {
                try
                {
                    OnDownloadFileCompleted(sender, e);
                }
                catch(Exception ex)
                {
                    this.OnCancelledComplete(new AsyncCompletedEventArgs(ex, e.Cancelled, e.UserState));
                }
            }
            State = GetAuthState();
        }

        #region Event Invocators

        // Invoker for StateChanged
        protected virtual void OnStateChanged(EventArgs e)
        {
            if (StateChanged != null)
            {
                StateChanged(this, e);
            }
        }

        // Invoker for Authorization
        protected virtual void OnAuthorization(AsyncCompletedEventArgs e)
        {
            if (Authorization != null)
            {
                Authorization(this, e);
            }
        }

        // Invoker for Authorized
        protected virtual void OnAuthorized(AsyncCompletedEventArgs e)
        {
            if (Authorized != null)
            {
                Authorized(this, e);
            }
        }

        // Invoker for AuthStateChanged
        protected virtual void OnAuthStateChanged(EventArgs e)
        {
            if (AuthStateChanged != null)
            {
                AuthStateChanged(this, e);
            }
        }

        #endregion

        protected void _SetAuthState(OAuthState nNewState)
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

        // Returns new state based on OAuth state
        private static CloudState _StateFromOAuthState(OAuthState nOAuthState)
        {
            switch (nOAuthState)
            {
                case OAuthState.Null:
                    return CloudState.Null;
                case OAuthState.RequestingTemporaryCredentials:
                case OAuthState.TemporaryCredentials:
                case OAuthState.RequestingToken:
                    return CloudState.Authorizing;
                case OAuthState.Authorized:
                    return CloudState.Authorized;
                default:
                    //  Should not get here
                    return CloudState.Null;
            }
        }
        protected internal virtual void OnOAuthResultEvent(OAuthResultEventArgs aEvent) {

            if (OAuthResultEvent != null) {
                OAuthResultEvent(this, aEvent);
            }
        }

    }
}
