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
  public class Dropbox {

    public event EventHandler<DropboxFindAllFilesCompletedEventArgs> FindAllFilesCompleted;
    public event EventHandler<AsyncCompletedEventArgs> PullFileCompleted;
    public event EventHandler<DropboxPushFileCompletedEventArgs> PushFileCompleted;
    public event EventHandler StateChanged;

    private DropboxOAuth m_aOAuth;
    private DropboxState m_nState;
    private CrySimpleCrypt m_aCrypt;
    private AppSettings m_aSettings;
    private string m_sSettingName;

    private static readonly string[] MONTHS = new string[] {
      "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
    };

    /// <summary>
    /// Constructs the object that defines the Dropbox interface.
    /// </summary>
    public Dropbox(string sClientIdentifier, string sClientSecret) {
      m_aOAuth = new DropboxOAuth(sClientIdentifier, sClientSecret);
      //
      m_aCrypt = new CrySimpleCrypt();
      m_aCrypt.SetPassword(sClientSecret);
      m_aSettings = App.Singleton.Settings;
      m_sSettingName = "Dropbox_TokenSecret_" + sClientIdentifier;
      string sTokenSecret = m_aSettings.GetValue(m_sSettingName);
      if (sTokenSecret != null) {
        try {
          sTokenSecret = m_aCrypt.Decrypt(sTokenSecret);
          m_aOAuth.SetTokenSecret(sTokenSecret);
        } catch (Exception) {
        }
      }
      //
      m_aOAuth.StateChanged += OAuth_StateChanged;
      m_aOAuth.DownloadStringCompleted += OAuth_DownloadStringCompleted;
      m_aOAuth.UploadFileCompleted += OAuth_UploadFileCompleted;
      m_aOAuth.DownloadFileCompleted += OAuth_DownloadFileCompleted;
      m_nState = _StateFromOAuthState(m_aOAuth.State);
    }

    /// <summary>
    /// Returns the current operational state of the object.
    /// </summary>
    public DropboxState State {
      get {
        return m_nState;
      }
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
      m_aOAuth.CancelAsync();
      _UpdateStateFromOAuthState();
    }

    #region Public Methods

    internal void NotifyOpenAuthorizationUI() {
      State = DropboxState.Authorizing;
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
      m_aOAuth.Authenticate("GET", sUrl, vParams);
      UriBuilder aBuilder = new UriBuilder(sUrl);
      aBuilder.Query = vParams.ToString();
      //
      State = DropboxState.FindingAllFiles;
      m_aOAuth.DownloadStringAsync(aBuilder.Uri);
    }

    /// <summary>
    /// Pushes a local file to Dropbox.  The local file path will be stripped of all directories
    /// and the file name will be pushed into the Dropbox application root folder.
    /// Raises the <see cref="PushFileCompleted"/> event when done.
    /// </summary>
    public void PushFile(string sLocalFilePath) {
      string sFileName = Path.GetFileName(sLocalFilePath);
      UrlQueryParams vParams = new UrlQueryParams();
      string sUrl = "https://api-content.dropbox.com/1/files_put/sandbox/" + sFileName;
      m_aOAuth.Authenticate("PUT", sUrl, vParams);
      UriBuilder aBuilder = new UriBuilder(sUrl);
      aBuilder.Query = vParams.ToString();
      //
      State = DropboxState.PushingFile;
      m_aOAuth.UploadFileAsync(aBuilder.Uri, "PUT", sLocalFilePath);
    }

    /// <summary>
    /// Pulls the Dropbox file that has the file name of the specified local file path
    /// and saves it to that local file path.
    /// Raises the <see cref="PullFileCompleted"/> event when done.
    /// </summary>
    public void PullFile(string sLocalFilePath) {
      string sFileName = Path.GetFileName(sLocalFilePath);
      UrlQueryParams vParams = new UrlQueryParams();
      string sUrl = "https://api-content.dropbox.com/1/files/sandbox/" + sFileName;
      m_aOAuth.Authenticate("GET", sUrl, vParams);
      UriBuilder aBuilder = new UriBuilder(sUrl);
      aBuilder.Query = vParams.ToString();
      //
      State = DropboxState.PullingFile;
      m_aOAuth.DownloadFileAsync(aBuilder.Uri, sLocalFilePath);
    }

    #endregion

    #region Callback Methods

    private void OAuth_StateChanged(object sender, EventArgs e) {
      OAuthState nState = m_aOAuth.State;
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

    private void OAuth_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e) {
      if (m_nState != DropboxState.FindingAllFiles)
        return;
      DropboxFindAllFilesCompletedEventArgs aCompletedArgs = null;
      List<DropboxFile> vFiles = new List<DropboxFile>();
      try {
        m_aOAuth.CheckUnauthorizedError(e);
        if (!e.Cancelled && e.Error == null && e.Result != null) {
          JsonValue aROOT = JsonValue.Parse(e.Result);
          JsonValue aContents = aROOT["contents"];
          if (aContents != null) {
            JsonValue[] vFileObjects = aContents.ValueAsArray;
            if (vFileObjects != null) {
              for (int i = 0; i < vFileObjects.Length; i++) {
                JsonValue aFileObject = vFileObjects[i];
                bool bIsDirectory = aFileObject["is_dir"].ValueAsBoolean;
                if (!bIsDirectory) {
                  DropboxFile aFile = _GetFileInfo(aFileObject);
                  vFiles.Add(aFile);
                }
              }
            }
          }
        }
        aCompletedArgs = new DropboxFindAllFilesCompletedEventArgs(vFiles.ToArray(), e);
      } catch (Exception e1) {
        AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(e1, false, e.UserState);
        aCompletedArgs = new DropboxFindAllFilesCompletedEventArgs(null, aArgs);
      }
      _UpdateStateFromOAuthState();
      OnFindAllFilesCompleted(aCompletedArgs);
    }

    private void OAuth_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e) {
      if (m_nState != DropboxState.PushingFile)
        return;
      DropboxPushFileCompletedEventArgs aCompletedArgs = null;
      DropboxFile aDropboxFile = null;
      try {
        m_aOAuth.CheckUnauthorizedError(e);
        if (!e.Cancelled && e.Error == null && e.Result != null) {
          string sResponse = Encoding.UTF8.GetString(e.Result);
          JsonValue aFileObject = JsonValue.Parse(sResponse);
          aDropboxFile = _GetFileInfo(aFileObject);
        }
        aCompletedArgs = new DropboxPushFileCompletedEventArgs(aDropboxFile, e);
      } catch (Exception e1) {
        AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(e1, false, e.UserState);
        aCompletedArgs = new DropboxPushFileCompletedEventArgs(null, aArgs);
      }
      _UpdateStateFromOAuthState();
      OnPushFileCompleted(aCompletedArgs);
    }

    private void OAuth_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
      if (m_nState != DropboxState.PullingFile)
        return;
      m_aOAuth.CheckUnauthorizedError(e);
      _UpdateStateFromOAuthState();
      OnPullFileCompleted(e);
    }

    #endregion

    protected virtual void OnStateChanged(EventArgs e) {
      if (StateChanged != null)
        StateChanged(this, e);
    }

    protected virtual void OnFindAllFilesCompleted(DropboxFindAllFilesCompletedEventArgs e) {
      if (FindAllFilesCompleted != null)
        FindAllFilesCompleted(this, e);
    }

    protected virtual void OnPullFileCompleted(AsyncCompletedEventArgs e) {
      if (PullFileCompleted != null)
        PullFileCompleted(this, e);
    }

    protected virtual void OnPushFileCompleted(DropboxPushFileCompletedEventArgs e) {
      if (PushFileCompleted != null)
        PushFileCompleted(this, e);
    }

    private void _UpdateStateFromOAuthState() {
      State = _StateFromOAuthState(m_aOAuth.State);
    }

    private static DropboxState _StateFromOAuthState(OAuthState nOAuthState) {
      switch (nOAuthState) {
        case OAuthState.Null:
          return DropboxState.Null;
        case OAuthState.RequestingTemporaryCredentials:
        case OAuthState.TemporaryCredentials:
        case OAuthState.RequestingToken:
          return DropboxState.Authorizing;
        case OAuthState.Authorized:
          return DropboxState.Authorized;
        default:
          return DropboxState.Null;
      }
    }

    #region JSON Helpers

    private static DropboxFile _GetFileInfo(JsonValue aFileObject) {
      DropboxFile aFile = new DropboxFile();
      string sPath = aFileObject["path"].ValueAsString;
      int nSep = sPath.LastIndexOf('/') + 1;
      string sFileName = sPath.Substring(nSep);
      aFile.FileName = sFileName;
      aFile.FileSize = (int) aFileObject["bytes"].ValueAsNumber;
      aFile.Modified = _ParseDateTime(aFileObject["modified"].ValueAsString);
      aFile.RevisionID = aFileObject["rev"].ValueAsString;
      return aFile;
    }

    private static DateTime _ParseDateTime(string s) {
      if (s == null || s == "")
        return DateTime.MinValue;
      DateTime dt = DateTime.MinValue;
      try {
        Regex regex = new Regex(@"^\w\w\w,\s(\d\d?)\s(\w\w\w)\s(\d\d\d\d)\s(\d\d?):(\d\d):(\d\d)\s((\+|-)\d\d\d\d)$");
        Match match = regex.Match(s);
        if (match.Success) {
          int nDate = int.Parse(match.Groups[1].Value);
          string sMonth = match.Groups[2].Value;
          int nYear = int.Parse(match.Groups[3].Value);
          int nHour = int.Parse(match.Groups[4].Value);
          int nMinute = int.Parse(match.Groups[5].Value);
          int nSecond = int.Parse(match.Groups[6].Value);
          string sZone = match.Groups[7].Value;
          int nMonth = Array.IndexOf(MONTHS, sMonth) + 1;
          dt = new DateTime(nYear, nMonth, nDate, nHour, nMinute, nSecond, DateTimeKind.Utc);
        }
      } catch (Exception) {
      }
      return dt;
    }

    #endregion
  }

}
