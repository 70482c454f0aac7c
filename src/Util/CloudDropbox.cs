/*
 * Connects the app's cloud-service interface to Dropbox. Each operation passes its request URL and
 * a parameter list to the OAuth client and uses whatever that adds as the query. It then records a
 * busy State and starts one asynchronous call on the shared WebClient. The matching completion
 * handler parses the JSON reply into CloudFile values and raises the completed event. Outside
 * operations, State mirrors the OAuth client's state, and the token secret is kept encrypted in
 * the app settings, restored on construction.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Galvira.AppBase;
using Galvira.Crypto;

namespace Galvira.Util {
  #region Public Types

  /// <summary>
  /// Holds information about a single Dropbox file.
  /// </summary>
  public class DropboxFile {
    public string FileName;
    public int FileSize;
    public DateTime Modified;
    public string RevisionID;
  }

  #endregion

  /// <summary>
  /// Defines an interface to the Dropbox API service: https://www.dropbox.com/developers/core/conduct
  /// </summary>
  public class CloudDropbox : ICloudService {
    public const string SERVICENAME = "Dropbox";
    public const string SERVICEDISPLAYNAME = "Dropbox";

    public event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
    public event AsyncCompletedEventHandler PullFileCompleted;
    public event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
    public event AsyncCompletedEventHandler DeleteFileCompleted;
    public event EventHandler StateChanged;

    private DropboxOAuth m_aOAuth;
    private WebClient m_aWebClient;
    private CloudState m_nState;
    /// <summary>
    /// Keyed with the client secret, so a value stored under one client secret cannot be decrypted
    /// under another.
    /// </summary>
    private CrySimpleCrypt m_aCrypt;
    private AppSettings m_aSettings;
    /// <summary>
    /// The settings key is "Dropbox_TokenSecret_" plus the client identifier, so each client
    /// identifier keeps its own stored secret.
    /// </summary>
    private string m_sSettingName;

    /// <summary>
    /// Matched against the month field in _ParseDateTime, where the index plus one gives the month
    /// number, e.g. "Mar" is index 2, giving 3.
    /// </summary>
    private static readonly string[] MONTHS = new string[] {
      "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
    };

    /// <summary>
    /// Constructs the object that defines the Dropbox interface.
    /// </summary>
    public CloudDropbox(string sClientIdentifier, string sClientSecret) {
      m_aOAuth = new DropboxOAuth(sClientIdentifier, sClientSecret);
      m_aWebClient = new WebClient();
      m_aWebClient.Encoding = Encoding.UTF8;
      //
      m_aCrypt = new CrySimpleCrypt();
      m_aCrypt.SetPassword(sClientSecret);
      m_aSettings = App.Singleton.Settings;
      m_sSettingName = "Dropbox_TokenSecret_" + sClientIdentifier;
      string sTokenSecret = m_aSettings.GetValue(m_sSettingName);
      // A stored value that fails to decrypt, for a different client secret or a damaged setting,
      // is ignored, and the OAuth client is left without a token secret.
      if (sTokenSecret != null) {
        try {
          sTokenSecret = m_aCrypt.Decrypt(sTokenSecret);
          m_aOAuth.SetTokenSecret(sTokenSecret);
        } catch (Exception) {
        }
      }
      //
      m_aOAuth.StateChanged += OAuth_StateChanged;
      m_aWebClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
      m_aWebClient.UploadFileCompleted += WebClient_UploadFileCompleted;
      m_aWebClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
      // Written to the field directly rather than through the State setter, so no StateChanged
      // event fires during construction.
      m_nState = _StateFromOAuthState(m_aOAuth.State);
    }

    public string Name {
      get {
        return SERVICENAME;
      }
    }

    public string DisplayName {
      get {
        return SERVICEDISPLAYNAME;
      }
    }

    public bool SupportsDeleteFile {
      get {
        // Kept in step with DeleteFile, which always throws NotSupportedException.
        return false;
      }
    }

    /// <summary>
    /// Returns the current operational state of the object.
    /// </summary>
    public CloudState State {
      get {
        return m_nState;
      }
      // Raises StateChanged only when the value actually changes, so assigning the current state
      // again is silent.
      private set {
        if (value != m_nState) {
          m_nState = value;
          OnStateChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Returns the OAuth client used for accessing Dropbox.
    /// </summary>
    public DropboxOAuth OAuth {
      get {
        return m_aOAuth;
      }
    }

    /// <summary>
    /// Stops any pending Dropbox operation.
    /// </summary>
    public void Cancel() {
      m_aWebClient.CancelAsync();
      // Resetting State means a completion for the cancelled call that arrives afterwards fails
      // its handler's state check and raises no completed event.
      _UpdateStateFromOAuthState();
    }

    /// <summary>
    /// Drops the stored token secret, so that the next use must authorize again.
    /// </summary>
    public void DeleteCredentials() {
      m_aOAuth.DeleteTokenSecret();
      _UpdateStateFromOAuthState();
    }

    public void Dispose() {
      // The Disposed state guards against a second call disposing the WebClient and OAuth client
      // again.
      if (m_nState != CloudState.Disposed) {
        m_aWebClient.Dispose();
        m_aOAuth.Dispose();
        State = CloudState.Disposed;
      }
    }

    #region Public Methods

    internal void NotifyOpenAuthorizationUI() {
      // Authorizing is forced while the authorization UI is open; closing it recomputes State from
      // the OAuth client's state.
      State = CloudState.Authorizing;
    }

    internal void NotifyCloseAuthorizationUI() {
      _UpdateStateFromOAuthState();
    }

    /// <summary>
    /// Returns the file name of all files in the Dropbox application folder.
    /// Raises the <see cref="FindAllFilesCompleted"/> event when done.
    /// </summary>
    public void FindAllFiles() {
      UrlQueryParams vParams = new UrlQueryParams();
      string sUrl = "https://api.dropbox.com/1/metadata/sandbox/";
      // Authenticate gets the HTTP method, the URL and the empty parameter list; whatever it adds
      // is written into the query below.
      m_aOAuth.Authenticate("GET", sUrl, vParams);
      UriBuilder aBuilder = new UriBuilder(sUrl);
      aBuilder.Query = vParams.ToString();
      //
      State = CloudState.FindingAllFiles;
      // State is set before the call starts, because the completion handler checks it and drops
      // the result otherwise.
      m_aWebClient.DownloadStringAsync(aBuilder.Uri);
    }

    /// <summary>
    /// Pushes a local file to Dropbox.  The local file path will be stripped of all directories
    /// and the file name will be pushed into the Dropbox application root folder.
    /// Raises the <see cref="PushFileCompleted"/> event when done.
    /// </summary>
    public void PushFile(string sLocalFilePath) {
      string sFileName = Path.GetFileName(sLocalFilePath);
      UrlQueryParams vParams = new UrlQueryParams();
      // Only the escaped bare file name goes into the URL, e.g. "C:\data\a b.txt" becomes
      // ".../sandbox/a%20b.txt".
      string sUrl = "https://api-content.dropbox.com/1/files_put/sandbox/" + Uri.EscapeDataString(sFileName);
      m_aOAuth.Authenticate("PUT", sUrl, vParams);
      UriBuilder aBuilder = new UriBuilder(sUrl);
      aBuilder.Query = vParams.ToString();
      //
      State = CloudState.PushingFile;
      // The reply body is the stored file's JSON metadata, which WebClient_UploadFileCompleted
      // turns into a CloudFile.
      m_aWebClient.UploadFileAsync(aBuilder.Uri, "PUT", sLocalFilePath);
    }

    /// <summary>
    /// Pulls the Dropbox file that has the file name of the specified local file path
    /// and saves it to that local file path.
    /// Raises the <see cref="PullFileCompleted"/> event when done.
    /// </summary>
    public void PullFile(string sLocalFilePath) {
      string sFileName = Path.GetFileName(sLocalFilePath);
      UrlQueryParams vParams = new UrlQueryParams();
      string sUrl = "https://api-content.dropbox.com/1/files/sandbox/" + Uri.EscapeDataString(sFileName);
      m_aOAuth.Authenticate("GET", sUrl, vParams);
      UriBuilder aBuilder = new UriBuilder(sUrl);
      aBuilder.Query = vParams.ToString();
      //
      State = CloudState.PullingFile;
      // Pulls into a temp file, which replaces the local file only when the download succeeded.
      string sTempFile = Path.GetTempFileName();
      // UserState carries the temp path at index 0 and the target path at index 1, which
      // WebClient_DownloadFileCompleted reads back.
      m_aWebClient.DownloadFileAsync(aBuilder.Uri, sTempFile, new string[] { sTempFile, sLocalFilePath });
    }

    /// <summary>
    /// Not supported by this service (see <see cref="SupportsDeleteFile"/>).
    /// </summary>
    public void DeleteFile(string sLocalFilePath) {
      throw new NotSupportedException();
    }

    #endregion

    #region Callback Methods

    private void OAuth_StateChanged(object sender, EventArgs e) {
      OAuthState nState = m_aOAuth.State;
      // An OAuth state of Null removes the stored secret, and Authorized encrypts and saves it.
      // Every other state leaves the settings unchanged.
      switch (nState) {
        case OAuthState.Null:
          m_aSettings.DeleteValue(m_sSettingName);
          break;
        case OAuthState.Authorized: {
          string sTokenSecret = m_aOAuth.GetTokenSecret();
          sTokenSecret = m_aCrypt.Encrypt(sTokenSecret);
          m_aSettings.SetValue(m_sSettingName, sTokenSecret);
          break;
        }
      }
      _UpdateStateFromOAuthState();
    }

    private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e) {
      // Completions that do not belong to the current operation, such as one cancelled by Cancel,
      // are dropped here.
      if (m_nState != CloudState.FindingAllFiles)
        return;
      CloudFindAllFilesAsyncCompletedEventArgs aCompletedArgs = null;
      List<CloudFile> vFiles = new List<CloudFile>();
      try {
        // Called inside the try, so any exception it throws reaches the listener as the event's
        // error instead of escaping the callback.
        m_aOAuth.CheckUnauthorizedError(e);
        if (!e.Cancelled && e.Error == null && e.Result != null) {
          JsonValue aRoot = JsonValue.Parse(e.Result);
          JsonValue aContents = aRoot["contents"];
          if (aContents != null) {
            JsonValue[] vFileObjects = aContents.ValueAsArray;
            if (vFileObjects != null) {
              for (int i = 0; i < vFileObjects.Length; i++) {
                JsonValue aFileObject = vFileObjects[i];
                // Folder entries are skipped, so the result lists files only.
                bool bIsDirectory = aFileObject["is_dir"].ValueAsBoolean;
                if (!bIsDirectory) {
                  CloudFile aFile = _GetFileInfo(aFileObject);
                  vFiles.Add(aFile);
                }
              }
            }
          }
        }
        // On cancellation or error the list stays empty, and the Cancelled and Error values pass
        // through from e.
        aCompletedArgs = new CloudFindAllFilesAsyncCompletedEventArgs(vFiles.ToArray(), e);
      } catch (Exception e1) {
        AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(e1, false, e.UserState);
        aCompletedArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aArgs);
      }
      // State leaves FindingAllFiles before the event is raised, so a listener can start the next
      // operation from inside its handler.
      _UpdateStateFromOAuthState();
      OnFindAllFilesCompleted(aCompletedArgs);
    }

    private void WebClient_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e) {
      if (m_nState != CloudState.PushingFile)
        return;
      CloudPushFileAsyncCompletedEventArgs aCompletedArgs = null;
      CloudFile aDropboxFile = null;
      try {
        m_aOAuth.CheckUnauthorizedError(e);
        if (!e.Cancelled && e.Error == null && e.Result != null) {
          string sResponse = Encoding.UTF8.GetString(e.Result);
          JsonValue aFileObject = JsonValue.Parse(sResponse);
          // A reply that fails to parse lands in the catch and is reported with a null file.
          aDropboxFile = _GetFileInfo(aFileObject);
        }
        aCompletedArgs = new CloudPushFileAsyncCompletedEventArgs(aDropboxFile, e);
      } catch (Exception e1) {
        AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(e1, false, e.UserState);
        aCompletedArgs = new CloudPushFileAsyncCompletedEventArgs(null, aArgs);
      }
      _UpdateStateFromOAuthState();
      OnPushFileCompleted(aCompletedArgs);
    }

    private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
      if (m_nState != CloudState.PullingFile)
        return;
      m_aOAuth.CheckUnauthorizedError(e);
      string[] vsFiles = (string[]) e.UserState;
      try {
        if (!e.Cancelled && e.Error == null) {
          // On success the old local file is deleted and the temp file moved into its place. On
          // failure only the temp file is deleted and the local file is left untouched.
          File.Delete(vsFiles[1]);
          File.Move(vsFiles[0], vsFiles[1]);
        } else {
          File.Delete(vsFiles[0]);
        }
      } catch (Exception e1) {
        // A file-system exception replaces the download's own result and is reported to the
        // listener as the error.
        e = new AsyncCompletedEventArgs(e1, false, e.UserState);
      }
      _UpdateStateFromOAuthState();
      OnPullFileCompleted(e);
    }

    #endregion

    protected virtual void OnStateChanged(EventArgs e) {
      if (StateChanged != null)
        StateChanged(this, e);
    }

    protected virtual void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e) {
      if (FindAllFilesCompleted != null)
        FindAllFilesCompleted(this, e);
    }

    protected virtual void OnPullFileCompleted(AsyncCompletedEventArgs e) {
      if (PullFileCompleted != null)
        PullFileCompleted(this, e);
    }

    protected virtual void OnPushFileCompleted(CloudPushFileAsyncCompletedEventArgs e) {
      if (PushFileCompleted != null)
        PushFileCompleted(this, e);
    }

    private void _UpdateStateFromOAuthState() {
      State = _StateFromOAuthState(m_aOAuth.State);
    }

    private static CloudState _StateFromOAuthState(OAuthState nOAuthState) {
      // The three intermediate OAuth states all map to Authorizing, and any state not listed maps
      // to Null.
      switch (nOAuthState) {
        case OAuthState.Null:
          return CloudState.Null;
        case OAuthState.RequestingTemporaryCredentials:
        case OAuthState.TemporaryCredentials:
        case OAuthState.RequestingToken:
          return CloudState.Authorizing;
        case OAuthState.Authorized:
          return CloudState.Authorized;
        default:
          return CloudState.Null;
      }
    }

    #region JSON Helpers

    private static CloudFile _GetFileInfo(JsonValue aFileObject) {
      CloudFile aFile = new CloudFile();
      string sPath = aFileObject["path"].ValueAsString;
      // Keeps the text after the last slash, e.g. "/notes/a.txt" gives nSep 7 and "a.txt"; a path
      // without a slash gives nSep 0 and is kept whole.
      int nSep = sPath.LastIndexOf('/') + 1;
      string sFileName = sPath.Substring(nSep);
      aFile.FileName = sFileName;
      // The JSON number is cast to int.
      aFile.FileSize = (int) aFileObject["bytes"].ValueAsNumber;
      aFile.Modified = _ParseDateTime(aFileObject["modified"].ValueAsString);
      aFile.RevisionID = aFileObject["rev"].ValueAsString;
      return aFile;
    }

    /// <summary>
    /// Empty or null input, a string not matching the pattern, or fields that make no valid date
    /// all give DateTime.MinValue. The pattern expects a three-letter weekday, a comma, a one- or
    /// two-digit day, a three-letter month, a four-digit year, H:MM:SS and a four-digit offset.
    /// </summary>
    private static DateTime _ParseDateTime(string s) {
      if (s == null || s == "")
        return DateTime.MinValue;
      DateTime dt = DateTime.MinValue;
      try {
        Regex regex = new Regex(@"^\w\w\w,\s(\d\d?)\s(\w\w\w)\s(\d\d\d\d)\s(\d\d?):(\d\d):(\d\d)\s((\+|-)\d\d\d\d)$");
        Match match = regex.Match(s);
        if (match.Success) {
          int nDay = int.Parse(match.Groups[1].Value);
          string sMonth = match.Groups[2].Value;
          int nYear = int.Parse(match.Groups[3].Value);
          int nHour = int.Parse(match.Groups[4].Value);
          int nMinute = int.Parse(match.Groups[5].Value);
          int nSecond = int.Parse(match.Groups[6].Value);
          string sZone = match.Groups[7].Value;
          // A month not in MONTHS gives IndexOf -1, so nMonth 0, which makes the DateTime
          // constructor throw; the catch then returns MinValue.
          int nMonth = Array.IndexOf(MONTHS, sMonth) + 1;
          // The fields are taken as they stand and marked as UTC.
          dt = new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSecond, DateTimeKind.Utc);
        }
      } catch (Exception) {
      }
      return dt;
    }

    #endregion
  }

}
