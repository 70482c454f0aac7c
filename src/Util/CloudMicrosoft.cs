/*
 * Lists, uploads and downloads files in the app folder of a OneDrive account through its REST API,
 * on top of an OAuth2 base service. Each public operation (FindAllFiles, PushFile, PullFile)
 * stores its target path and a CloudState, then calls _Prepare; OnPrepare_Finish later dispatches
 * on that state to send the first request. Each request carries a tag or state array, and the
 * matching completion override reads it to pick the next step. A pull first looks the file up by
 * name to get a download URL, then downloads it to a temp file; a push is a single PUT. Outcomes
 * are reported through the completion events, and the target paths and State are single shared
 * fields, so an operation must finish before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

using Galvira.AppBase;

namespace Galvira.Util {
  /// <summary>
  /// Implements a cloud service interface for Microsoft OneDrive.  This implementation uses
  /// OAuth2 to authtenticate.  See "https://msdn.microsoft.com/en-us/library/hh826521.aspx".
  /// </summary>

  // About OAuth2 for Live Connect
  // See https://msdn.microsoft.com/office/office365/howto/authentication-quick-start
  // See https://msdn.microsoft.com/en-us/library/office/dn553761.aspx

  // OneDrive API
  // See https://msdn.microsoft.com/en-us/library/hh826521.aspx
  // See https://dev.onedrive.com/README.htm

  public class CloudMicrosoft : OAuth2CloudService {
    /// <summary>
    /// Name handed to the base class as the service key; SERVICEDISPLAYNAME is the user-facing
    /// label passed with it.
    /// </summary>
    public const string SERVICENAME = "Microsoft";
    public const string SERVICEDISPLAYNAME = "OneDrive";

    //
    // Public events
    //

    public override event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
    /// <summary>
    /// PullFile and DeleteFile report only success, error or cancel, so they use the plain
    /// AsyncCompletedEventHandler rather than a typed argument.
    /// </summary>
    public override event AsyncCompletedEventHandler PullFileCompleted;
    public override event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
    public override event AsyncCompletedEventHandler DeleteFileCompleted;

    #region -- Private Fields --

    /// <summary>
    /// Full local path given to PullFile; only its file name is sent to the service, and the
    /// downloaded file finally replaces this path.
    /// </summary>
    private string m_sFileToPull = "";
    /// <summary>
    /// Last name looked up by _FindFileByName, kept so the lookup's completion can be tied back to
    /// it.
    /// </summary>
    private string m_sFilenameToFind = "";
    /// <summary>
    /// Full local path given to PushFile; read in full when uploading and again afterwards to fill
    /// in the returned CloudFile.
    /// </summary>
    private string m_sFileToPush = "";

    /// <summary>
    /// Base for every request URL built in this class, with no trailing slash, so each path
    /// appended to it starts with "/".
    /// </summary>
    private string m_sRootUrl = "https://api.onedrive.com/v1.0";
    /// <summary>
    /// Name of the special folder that scopes all file access to this app's own folder.
    /// </summary>
    protected string m_sAppFolderId = "approot";

    private string _boundary = DateTime.Now.Ticks.ToString("x");

    #endregion

    /// <summary>
    /// The false argument and the scope set below are passed to or read by the base OAuth2 flow;
    /// the URL table must be filled before the redirect URL is set.
    /// </summary>
    public CloudMicrosoft (string sClientId, string sClientSecret)
      : base (SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, false) {

      // https://api.onedrive.com/v1.0/drive/special/approot

      // https://login.live.com/oauth20_authorize.srf?client_id={client_id}&scope={scopes}&response_type={response_type}&redirect_uri={redirect_uri}
      // https://login.live.com/oauth20_token.srf
      // https://login.live.com/oauth20_desktop.srf
      // https://login.microsoftonline.com/common/oauth2/logout
      // https://login.live.com/oauth20_logout.srf
      
      // Specify default scope. 
      m_sRequestedScope = "wl.signin wl.offline_access onedrive.appfolder";
      m_sDiscoveryUrl = "";

      // Test the relaxed redirect URI rules in MSA.
      m_bUseForwardUri = true;
      m_bUseCodeVerifier = false;

      // SetUrls writes into m_aUrls, so the dictionary has to exist before it is called.
      m_aUrls = new Dictionary<string, string>();
      SetUrls();
      SetRedirectUrl();
    }

    /// <summary>
    /// Set the URLs based on discovery or hard coded values.
    /// </summary>
    protected override void SetUrls () {
      // Sign-in, token and sign-out endpoints are fixed here rather than taken from discovery.
      m_aUrls["authnz.oauth2.authorize"] = "https://login.live.com/oauth20_authorize.srf";
      m_aUrls["authnz.oauth2.tokens"] = "https://login.live.com/oauth20_token.srf";
      m_aUrls["authnz.signout"] = "https://login.live.com/oauth20_logout.srf";

      // Both resource keys share the special-folder base; the request methods in this class build
      // their URLs from m_sRootUrl directly.
      m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
      m_aUrls["res.upload"] = m_sRootUrl + "/drive/special/";
    }

    /// <summary>
    /// Extend the refresh token request parameters.  Overridable.
    /// </summary>
    protected override void ExtendRefreshTokenParams (Dictionary<string, string> postParameters) {
      // The token endpoint gets the same redirect URI and client secret as the original code
      // exchange, posted as a form body.
      postParameters["redirect_uri"] = m_sRedirectUrl;
      postParameters["client_secret"] = m_sClientSecret;
      // This is set on the shared web client, so later requests must set their own ContentType, as
      // the upload does.
      m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
    }

    /// <summary>
    /// Extend the check for acccess token request parameters.  Overridable.
    /// </summary>
    protected override void ExtendCheckForAccessTokenParams (Dictionary<string, string> postParameters) {
      // The client secret is added to the access-token request on top of the base class
      // parameters.
      postParameters["client_secret"] = m_sClientSecret;
    }

    public override void Dispose () {
      base.Dispose();
    }

    protected override void SetupWebClientAuthHeaders () {
      // Each request method here calls this first, so the current m_sAccessToken, which a refresh
      // may have replaced, is sent as a bearer token.
      m_aWebClient.Headers[HttpRequestHeader.Authorization] = "bearer " + m_sAccessToken;
    }

    #region -- Async Prepare Overrides --

    /// <summary>
    /// Runs once preparation is done and picks the first request from the State set by the public
    /// entry point; any other state does nothing here.
    /// </summary>
    protected override void OnPrepare_Finish () {
      switch (State) {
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

    #endregion

    #region -- Find All Files Method --

    /// <summary>
    /// Find all files in the current folder or root folder.
    /// </summary>
    public override void FindAllFiles () {
      // The state has to be set before _Prepare, because OnPrepare_Finish dispatches on it.
      m_nState = CloudState.FindingAllFiles;

      // Start up the process of prepping the cloud service and then all files.
      _Prepare();
    }

    private void _FindAllFiles_AfterPrepare () {
      _FindAllFiles_FindAllFiles();
    }

    private void _FindAllFiles_FindAllFiles () {
      SetupWebClientAuthHeaders();

      // GET https://api.onedrive.com/v1.0/drive/items/{item-id}/children

      string sUrl = m_sRootUrl + "/drive/special/approot/children";
      // The tag has to match the one OnDownloadStringCompleted checks, or the listing is never
      // parsed.
      _DownloadString(new Uri(sUrl), "FIND_ALL_FILES");
    }

    #endregion

    #region -- Push File --

    // PUT https://api.onedrive.com/v1.0/drive/items/{parent-item-id}:/{filename}:/content

    public override void PushFile (string sLocalFilePath) {
      // The path and state have to be set before _Prepare, since the later steps read both from
      // these fields.
      m_sFileToPush = sLocalFilePath;
      m_nState = CloudState.PushingFile;

      // Start up the process of prepping the cloud service and then pushing the file.
      _Prepare();
    }

    private void _PushFile_AfterPrepare () {
      _PushFile_PushFile();
    }

    private void _PushFile_FindFile () {
      _FindFileByName(m_sFileToPush);
    }

    private void _PushFile_PushFile () {
      _PushFile_PushFile("");
    }

    private void _PushFile_PushFile (string sId) {
      // Only the leaf name is uploaded and then escaped; for example "C:\data\my notes.txt"
      // becomes "my notes.txt" and then "my%20notes.txt" in the URL.
      string sFilename = Path.GetFileName(m_sFileToPush);

      SetupWebClientAuthHeaders();
      // The body is raw file bytes; this replaces any form content type left on the shared client
      // by a token refresh.
      m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";

      // PUT https://api.onedrive.com/v1.0/drive/items/{parent-item-id}:/{filename}:/content
      string sUrl = m_sRootUrl + "/drive/special/approot:/" + Uri.EscapeDataString(sFilename) + ":/content";
      // A file of the same name already in the app folder is overwritten rather than causing a
      // conflict error.
      sUrl += "?@name.conflictBehavior=replace";

      // https://dev.onedrive.com/README.htm#how_to_create_a_file_at_a_specific_path_from_a_web_application
      
      byte[] fileData = File.ReadAllBytes(m_sFileToPush);

      // The whole file is read into memory and sent in one PUT; the tag is checked in
      // OnUploadDataCompleted before the response is parsed.
      _UploadData(new Uri(sUrl), "PUT", fileData, "UPLOAD_FILE");
    }

    #endregion

    #region -- Pull File --

    public override void PullFile (string sLocalFilePath) {
      m_sFileToPull = sLocalFilePath;
      // State PullingFile makes the FIND_FILE result continue into a download instead of an
      // upload.
      m_nState = CloudState.PullingFile;

      // Start up the process of prepping the cloud service and then pulling the file.
      _Prepare();

    }

    private void _PullFile_AfterPrepare () {
      // The lookup uses only the leaf name; the full local path stays in m_sFileToPull as the
      // final destination.
      _FindFileByName(Path.GetFileName(m_sFileToPull));
    }

    //
    // sUri is the download URL returned when looking up the file by name.
    //
    public void _PullFile_PullFile (string sUri) {
      SetupWebClientAuthHeaders();
      // Downloading to a temp file leaves the local file untouched until OnDownloadFileCompleted
      // swaps it in after a successful transfer.
      string sTempFile = Path.GetTempFileName();

      // The user state passed below is the array {temp path, destination path}, which
      // OnDownloadFileCompleted and OnCancelledComplete index as [0] and [1].
      m_sCurrentAction = "DOWNLOAD_FILE";

      // Use DownloadFileAsync here because we don't need the result returned (and don't want it).  Also, the We get to save
      // the response stream to a file and not memory, which is a much more efficient thing to do.
      _DownloadFile(new Uri(sUri), sTempFile, new string[] { sTempFile, m_sFileToPull });
    }

    #endregion

    /// <summary>
    /// Find the file id for a file.
    /// </summary>
    /// <param name="sFilename"></param>
    private void _FindFileByName (string sFilename) {
      SetupWebClientAuthHeaders();

      m_sFilenameToFind = sFilename;

      // Addressing the item by path returns its metadata, including the "id" and
      // "@content.downloadUrl" read in OnDownloadStringCompleted.
      var sUrl = m_sRootUrl + "/drive/special/approot:/" + Uri.EscapeDataString(m_sFilenameToFind);

      m_sCurrentAction = "FIND_FILE";
      _DownloadString(new Uri(sUrl), "FIND_FILE");
    }

    private void _FindFileByName_Finish (string sId, string sDownloadUri) {
      // The same lookup serves both pull and push; State decides which step follows, and other
      // states drop the result.
      if (State == CloudState.PullingFile) {
        _PullFile_PullFile(sDownloadUri);
      }
      else if (State == CloudState.PushingFile) {
        _PushFile_PushFile(sId);
      }
    }

    #region -- OnXXXCompleted Event Handlers --

    protected override void OnUploadStringCompleted (object sender, UploadStringCompletedEventArgs e) {
      AsyncCompletedEventArgs oArgs = null;
      var oUserState = e.UserState.ToString();

      if (oArgs != null) {
        OnCancelledComplete(oArgs);
      }
    }
    protected override void OnDownloadStringCompleted (object sender, DownloadStringCompletedEventArgs e) {
      AsyncCompletedEventArgs oArgs = null;
      var oUserState = e.UserState.ToString();

      try {
        // The tags compared here are the ones passed to _DownloadString by the find methods.
        if (oUserState == "FIND_ALL_FILES") {
          var oFiles = new List<CloudFile>();

          // If the account contained files.
          CloudFindAllFilesAsyncCompletedEventArgs oFindAllFilesArgs = null;

          // https://api.onedrive.com/v1.0/drive/special/approot/children

          var oParser = new JsonParser(e.Result);
          var oJsonDoc = oParser.Parse();
          // The children response holds its items in a top-level "value" array; a missing key
          // throws and is handled by the catch below.
          var oItems = (oJsonDoc.Value as Dictionary<string, JsonValue>)["value"].ValueAsArray;
          foreach (var oItem in oItems) {
            // Only entries with a "file" facet are kept, so folders in the app folder are left out
            // of the result.
            if ((oItem.Value as Dictionary<string, JsonValue>).ContainsKey("file")) {
              var oCloudFile = _GetFileInfo(oItem);
              oFiles.Add(oCloudFile);
            }
          }

          oFindAllFilesArgs = new CloudFindAllFilesAsyncCompletedEventArgs(oFiles.ToArray(), e);

          // State goes back to Authorized before the event so that a handler can start another
          // operation.
          State = CloudState.Authorized;
          OnFindAllFilesCompleted(oFindAllFilesArgs);
        }
        else if (oUserState == "FIND_FILE") {
          var oParser = new JsonParser(e.Result);
          var oJsonDoc = oParser.Parse();
          var oProps = oJsonDoc.Value as Dictionary<string, JsonValue>;

          // If the lookup failed, or the item has no download URL, reading these values throws and
          // the catch routes the error through OnCancelledComplete.
          string sDownloadUri = oProps["@content.downloadUrl"].ValueAsString;
          string id = oProps["id"].ValueAsString;
          _FindFileByName_Finish(id, sDownloadUri);
        }
      }
      catch (Exception ex) {
        Console.WriteLine(ex.Message);
        // A failure is reported as an error with cancelled set to false, carrying the original tag
        // as user state.
        oArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
      }

      // oArgs is set only by the catch, so successful results never reach this point.
      if (oArgs != null) {
        OnCancelledComplete(oArgs);
      }
    }

    /// <summary>
    /// Maps the interrupted operation to the argument type its completion event expects; states
    /// other than the three handled fall through to the base class.
    /// </summary>
    protected override void OnCancelledComplete (AsyncCompletedEventArgs aAsyncArgs) {
      CloudState oCancelledServiceState = State;
      EventArgs oArgs = null;

      // Handle a cancelation.
      switch (oCancelledServiceState) {
        case CloudState.FindingAllFiles:
          oArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
          break;
        case CloudState.PullingFile:
          // The temp file is deleted only when the user state is the download's array; a failed
          // name lookup carries the "FIND_FILE" tag instead, and no temp file exists yet.
          oArgs = aAsyncArgs;
          // Drops the temp file of a failed or cancelled download.
          if (aAsyncArgs.UserState is string[])
            File.Delete(((string[])aAsyncArgs.UserState)[0]);
          break;
        case CloudState.PushingFile:
          oArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
          break;
      }

      if (oArgs != null) {
        // State is reset from the auth state before the event is raised, so handlers see the
        // service idle again.
        State = GetAuthState();
        switch (oCancelledServiceState) {
          case CloudState.FindingAllFiles:
            OnFindAllFilesCompleted(oArgs as CloudFindAllFilesAsyncCompletedEventArgs);
            break;
          case CloudState.PullingFile:
            OnPullFileCompleted(oArgs as AsyncCompletedEventArgs);
            break;
          case CloudState.PushingFile:
            OnPushFileCompleted(oArgs as CloudPushFileAsyncCompletedEventArgs);
            break;
        }
      }
      else {
        // Reached for any state that has no event argument mapped above.
        base.OnCancelledComplete(aAsyncArgs);
      }
    }

    protected override void OnUploadDataCompleted (object sender, UploadDataCompletedEventArgs e) {
      CloudPushFileAsyncCompletedEventArgs oArgs = null;

      // Cancelled, failed and empty uploads all end in a push result with a null file.
      if (e.Cancelled || e.Error != null || e.Result == null) {
        if (e.Error != null) {

          Console.WriteLine("Error on UploadData: " + e.Error.Message + " " + e.UserState);
          App.Singleton.Logging.Message("Error on UploadData: " + e.Error.Message + " " + e.UserState);

          // Try and get the response if there is one, which an error should have, but not always.
          try {
            // Reading Result on a failed transfer throws; the catches below try to read the
            // server's response body and swallow anything else, so the completion event is still
            // raised.
            string sResult = e.Result.ToString();
          }
          catch (WebException wex) {
            if (wex.Response != null) {
              var oResponseStream = wex.Response.GetResponseStream();
              if (oResponseStream != null) {
                using (var sr = new StreamReader(oResponseStream)) {
                  string sResult = sr.ReadToEnd();
                }
              }
            }
          }
          catch (Exception) {
          }
        }
        else {
          Console.WriteLine("UploadData cancelled");
        }

        oArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
      }
      else {
        // Only a completion tagged UPLOAD_FILE is turned into a CloudFile; a parse failure becomes
        // an error result instead.
        if (e.UserState.ToString() == "UPLOAD_FILE") {
          try {
            var oResult = JsonValue.Parse(Encoding.UTF8.GetString(e.Result));
            var oFileInfo = new FileInfo(m_sFileToPush);

            // Name, size and time come from the local file just sent, and the revision is the item
            // id the service returned.
            oArgs = new CloudPushFileAsyncCompletedEventArgs(new CloudFile() {
              FileName = oFileInfo.Name,
              FileSize = (int)oFileInfo.Length,
              Modified = oFileInfo.LastWriteTime,
              RevisionID = oResult["id"].ValueAsString
            }, e);
          }
          catch (Exception ex) {
            var oEx = new AsyncCompletedEventArgs(ex, false, e.UserState);
            oArgs = new CloudPushFileAsyncCompletedEventArgs(null, oEx);
          }
        }
      }

      // Reset before raising, so handlers can start the next operation.
      State = GetAuthState();
      OnPushFileCompleted(oArgs);
    }

    protected override void OnDownloadFileCompleted (object sender, AsyncCompletedEventArgs e) {
      // Unpacks the {temp, destination} array set up in _PullFile_PullFile.
      string[] aState = (string[])e.UserState;
      string sTempFile = aState[0];
      string sLocalFile = aState[1];

      // Only replace the local file when the download succeeded.
      if (!e.Cancelled && e.Error == null) {
        // First delete the local file so we can move it.
        File.Delete(sLocalFile);
        // Move does not overwrite an existing file, which is why the destination is deleted first.
        File.Move(sTempFile, sLocalFile);
      }

      // Raised in every case, and e carries the error or cancel flags to subscribers.
      OnPullFileCompleted(e);
    }

    #endregion

    #region -- Protected Methods to Raise Service Completion Events --

    /// <summary>
    /// Each raiser checks for subscribers first, because invoking an event with no handlers would
    /// throw.
    /// </summary>
    protected virtual void OnFindAllFilesCompleted (CloudFindAllFilesAsyncCompletedEventArgs e) {
      if (FindAllFilesCompleted != null) {
        FindAllFilesCompleted(this, e);
      }
    }

    protected virtual void OnPullFileCompleted (AsyncCompletedEventArgs e) {
      if (PullFileCompleted != null) {
        PullFileCompleted(this, e);
      }
    }

    protected virtual void OnPushFileCompleted (CloudPushFileAsyncCompletedEventArgs e) {
      if (PushFileCompleted != null) {
        PushFileCompleted(this, e);
      }
    }

    protected virtual void OnDeleteFileCompleted (AsyncCompletedEventArgs e) {
      if (DeleteFileCompleted != null) {
        DeleteFileCompleted(this, e);
      }
    }

    #endregion

    #region -- Private Methods for REST calls and Error Parsing --

    private static CloudFile _GetFileInfo (JsonValue aFileObject) {
      var oItem = new CloudFile();

      // "createdDateTime": "2011-08-15T23:18:51Z",
      // "size": 2359168,
      // "lastModifiedDateTime": "2011-08-15T23:18:51Z",

      oItem.FileName = aFileObject["name"].ValueAsString;
      // The JSON number is cast to int, which holds sizes up to about 2 GB, for example 2359168
      // bytes.
      oItem.FileSize = (int)aFileObject["size"].ValueAsNumber;
      var sModified = aFileObject["lastModifiedDateTime"].ValueAsString;
      try {
        // FFF makes fractional seconds optional, and the trailing Z is matched as a literal; the
        // parsed value is then converted with ToUniversalTime.
        oItem.Modified = DateTime.ParseExact(sModified, "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture);
        oItem.Modified = oItem.Modified.ToUniversalTime();
      }
      catch (FormatException) {
        // A timestamp that doesn't match the format leaves Modified at DateTime.MinValue instead
        // of failing the whole listing.
        oItem.Modified = DateTime.MinValue;
      }
      // The item id serves as the revision id, the same value that OnUploadDataCompleted reads
      // from the upload response.
      oItem.RevisionID = aFileObject["id"].ValueAsString;

      return oItem;
    }

    #endregion

  }
}
