/*
 * Runs each Drive operation as a chain of asynchronous steps steered by State. A public call
 * (FindAllFiles, PushFile, PullFile) stores its local path in a field, sets m_nState and calls
 * _Prepare, and OnPrepare_Finish then picks the next step from State. Listing and lookup both
 * fetch the same file list and are told apart by a string tag that OnDownloadStringCompleted
 * switches on. Push and pull first look the file up by name, and _FindFileByName_Finish continues
 * with the id found: a push uploads a multipart body, and a pull downloads to a temp file that
 * then replaces the local file. Every path ends by raising a completion event, and failures are
 * routed through OnCancelledComplete.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;

using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Galvira.Util
{
	/// <summary>
	/// The pending paths and State are single fields, so starting a second operation before the
	/// first completes overwrites what the first one still reads.
	/// </summary>
	public class CloudGoogle : OAuth2CloudService
    {
        public const string SERVICENAME = "Google";
        public const string SERVICEDISPLAYNAME = "Google Drive";

		public override event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
        public override event AsyncCompletedEventHandler PullFileCompleted;
        public override event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
        public override event AsyncCompletedEventHandler DeleteFileCompleted;

        /// <summary>
        /// Full local path given to PullFile: only its file-name part is searched for remotely, and
        /// the whole path is where the downloaded file ends up.
        /// </summary>
        private string m_sFileToPull = "";
        /// <summary>
        /// Set by _FindFileByName and read back when the FIND_FILE response arrives; for a push it
        /// holds the full local path, which the handler trims with Path.GetFileName before
        /// comparing.
        /// </summary>
        private string m_sFilenameToFind = "";
        /// <summary>
        /// Full local path given to PushFile; it is read again after the upload completes, to fill
        /// in the reported name, size and modification time.
        /// </summary>
        private string m_sFileToPush = "";
		private string m_sRootUrl = "https://www.googleapis.com/drive/v2";
        protected string m_sAppFolderName = "appfolder";
		protected string m_sApiKey = "YOUR_GOOGLE_API_KEY";
		/// <summary>
		/// Boundary built once per instance from the clock ticks in hex; the same value is used in
		/// the Content-Type header and in every part delimiter of each upload.
		/// </summary>
		private string _boundary = DateTime.Now.Ticks.ToString("x");
		
		
        public CloudGoogle(string sClientId, string sClientSecret) : 
			base (SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, true)
        {
			// Asks only for the app-data-folder scope, which limits the token to files this app
			// keeps in its private folder.
			m_sRequestedScope = "https://www.googleapis.com/auth/drive.appfolder";
			m_sDiscoveryUrl = "";

            // SetUrls fills m_aUrls, including the res.upload entry that _PushFile_PushFile later
            // builds its upload URL from.
            SetUrls();
			m_bUseCodeVerifier = false;
            SetRedirectUrl();
		}
		
		
		protected override void SetUrls()
		{
			m_aUrls["authnz.oauth2.authorize"] = "https://accounts.google.com/o/oauth2/auth";
			m_aUrls["authnz.oauth2.tokens"] = "https://accounts.google.com/o/oauth2/token";
			m_aUrls["authnz.signout"] = "https://login.live.com/oauth20_logout.srf";
			m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
			m_aUrls["res.upload"] = "https://www.googleapis.com/upload/drive/v2";
		}
		
		
		public override string BuildAuthorizationUrl()
		{
			// access_type=offline requests a refresh token, and approval_prompt=force shows the
			// consent screen every time, so a refresh token is returned again on each sign-in.
			return base.BuildAuthorizationUrl() + "&access_type=offline" + "&approval_prompt=force";
		}


        protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
        {
            // The token endpoint also expects the redirect URI and client secret when a refresh
            // token is exchanged.
            postParameters["redirect_uri"] = m_sRedirectUrl;
            postParameters["client_secret"] = m_sClientSecret;

            // This header stays on the shared m_aWebClient after the refresh, which is why the
            // upload path sets its own Content-Type after the auth headers.
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
        }


        protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
        {
            postParameters["client_secret"] = m_sClientSecret;
        }


        public override void Dispose()
        {
            base.Dispose();
        }


        protected override void SetupWebClientAuthHeaders()
        {
            // Called right before each request, so whatever m_sAccessToken holds at that moment is
            // the token that gets sent.
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
            m_aWebClient.Headers[HttpRequestHeader.Referer] = "http://www.vendor.example/smp-clientrequest";
        }
        


        protected override void OnPrepare_Finish()
        {
            // Runs once _Prepare has finished; any state not listed here gets no further step.
            switch (State)
            {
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




        public override void FindAllFiles()
        {
            m_nState = CloudState.FindingAllFiles;
            _Prepare();
        }



        void _FindAllFiles_AfterPrepare()
        {
            _FindAllFiles_FindAllFiles();
        }



        void _FindAllFiles_FindAllFiles()
        {
            SetupWebClientAuthHeaders();

            // Fetches the whole file list with no filter; keeping only .wlt files is left to the
            // response handler.
            string sFullUrl = m_sRootUrl + "/files?key=" + m_sApiKey;

            _DownloadString(new Uri(sFullUrl), "FIND_ALL_FILES");
        }




        public override void PushFile(string sLocalFilePath)
        {
            m_sFileToPush = sLocalFilePath;
            m_nState = CloudState.PushingFile;
            _Prepare();
        }


        void _PushFile_AfterPrepare()
        {
            _PushFile_FindFile();
        }


        void _PushFile_FindFile()
        {
            // Pushing always starts with a lookup, so the upload can update the existing remote
            // file rather than create a duplicate.
            _FindFileByName(m_sFileToPush);
        }


        void _PushFile_PushFile(string sId = "")
        {
            //Google uses a multipart upload, mime-like file
			//https://developers.google.com/drive/web/multipart-upload

			string filename = Path.GetFileName(m_sFileToPush); 
			// A known id turns the upload into a PUT on /files/{id}, which replaces that file;
			// with an empty id it is a POST that creates a new file. For example, sId "abc" gives
			// ".../upload/drive/v2/files/abc?uploadType=multipart&key=..." sent with PUT.
			string id = (sId != "") ? "/" + sId : "";
			var sFullUrl = m_aUrls["res.upload"] + "/files" + id + "?uploadType=multipart&key=" + m_sApiKey;
			
			byte[] bodyBytes = File.ReadAllBytes(m_sFileToPush);

			//optional metadata for the file
			var fileInfo = new FileInfo(m_sFileToPush);

			string crlf = "\r\n";
			
			var sb = new StringBuilder();
	 		// First part: the JSON metadata. The parent is m_sAppFolderName, so a new file goes
	 		// into the app's private folder.
	 		sb.Append("--" + _boundary + crlf);
	 		sb.Append("Content-Type: application/json; charset=UTF-8" + crlf);
	 		sb.Append(crlf);  
			sb.Append("{" + crlf);
			sb.Append("\"parents\" : [ { \"id\" : \"" + m_sAppFolderName + "\" } ]," + crlf);
			sb.Append("\"title\" : \"" + filename + "\"," + crlf);
			// Both timestamps pass through FormatDateTime, which turns local file times into UTC
			// strings.
			sb.Append("\"createdDate\" : \"" + FormatDateTime(fileInfo.CreationTime) + "\"," + crlf);
			sb.Append("\"modifiedDate\" : \"" + FormatDateTime(fileInfo.LastWriteTime) + "\"" + crlf);
			sb.Append("}" + crlf);
			sb.Append(crlf);
			
            // Second part: the raw file bytes, typed as octet-stream.
            sb.Append("--" + _boundary + crlf);
            sb.Append("Content-Type: application/octet-stream" + crlf);
            sb.Append(crlf);  

			// BinaryWriter.Write(byte[]) writes the bytes with no length prefix, so the stream
			// holds exactly the part headers, then the file content, then the closing delimiter.
			var requestStream = new MemoryStream();
			var requestWriter = new BinaryWriter(requestStream);

			requestWriter.Write(Encoding.UTF8.GetBytes(sb.ToString()));
			requestWriter.Write(bodyBytes);
			// The closing delimiter starts with CRLF because a part's content must end with a line
			// break before the next boundary line; the trailing "--" marks the last part.
			requestWriter.Write(Encoding.UTF8.GetBytes(crlf + "--" + _boundary + "--" + crlf));

            SetupWebClientAuthHeaders();
            // Set after SetupWebClientAuthHeaders, replacing any form Content-Type left behind by
            // a token refresh.
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; boundary=\"" + _boundary + "\"";

			try
			{
				// The result of the upload arrives in OnUploadDataCompleted under the UPLOAD_FILE
				// tag; this catch only covers exceptions thrown while the request is being
				// started.
				_UploadData(new Uri(sFullUrl), (sId != "") ? "PUT" : "POST", requestStream.ToArray(), "UPLOAD_FILE");
			}
			catch (Exception ex)
			{
                if (ex is WebException && (ex as WebException).Response != null)
				{
                    Stream responseStream = (ex as WebException).Response.GetResponseStream();
                    if (responseStream != null)
                    {
                        using (StreamReader readStream = new StreamReader(responseStream))
                        {
                            readStream.ReadToEnd();
                        }
                    }
                }
                OnCancelledComplete(new AsyncCompletedEventArgs(ex, false, "UPLOAD_FILE"));
			}
	    }


        /// <summary>
        /// Converts to UTC and writes milliseconds plus a trailing Z. The T is not a format
        /// specifier, so it is copied as a literal separator.
        /// </summary>
        protected override string FormatDateTime(DateTime date)
        {
			//Google prefers this date format: "2012-12-22T16:36:07.745Z"
			string dateFormat = date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z"; 
		
			return dateFormat;
        }


		public override void PullFile(string sLocalFilePath)
		{
            m_sFileToPull = sLocalFilePath;
            m_nState = CloudState.PullingFile;
            _Prepare();
        }
		

        void _PullFile_AfterPrepare()
        {
            // Only the file name is searched for; the directory part of the local path plays no
            // role in the lookup.
            _FindFileByName(Path.GetFileName(m_sFileToPull));
        }



        public void _PullFile_PullFile(string sId)
        {
			// An empty id means the lookup found no .wlt file with this name, so the pull ends at
			// once with a FILE_NOT_FOUND error.
			if (sId == "")
			{
                var err = new Exception("File not found");
                State = GetAuthState();
                OnPullFileCompleted(new AsyncCompletedEventArgs(err, false, "FILE_NOT_FOUND"));
				return;
			}

            SetupWebClientAuthHeaders();

			// The file is downloaded to a temp file first, so the local file is only replaced
			// after a successful download. The two paths travel as the user state to
			// OnDownloadFileCompleted.
			string tempPath = Path.GetTempFileName();
			m_sCurrentAction = "DOWNLOAD_FILE";

            // alt=media returns the file content rather than its metadata.
            string sFullUrl = m_sRootUrl + "/files/" + sId + "?alt=media";

		    _DownloadFile(new Uri(sFullUrl), tempPath, new string[] { tempPath, m_sFileToPull });
        }



        void _FindFileByName(string sFilename)
        {
            SetupWebClientAuthHeaders();

            // Stored because the response handler reads the name back from this field.
            m_sFilenameToFind = sFilename;
            string sFullUrl = m_sRootUrl + "/files?key=" + m_sApiKey;

            m_sCurrentAction = "FIND_FILE";
            _DownloadString(new Uri(sFullUrl), "FIND_FILE");
        }


        /// <summary>
        /// Gets an empty id when nothing matched: a push then creates a new file, and a pull
        /// reports that the file was not found.
        /// </summary>
        void _FindFileByName_Finish(string sId, string sDownloadUri)
        {
            switch (State)
            {
                case CloudState.PullingFile:
                    _PullFile_PullFile(sId);
                    break;

                case CloudState.PushingFile:
                    _PushFile_PushFile(sId);
                    break;
            }
        }




        protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs err = null;
            // The tag given to the request comes back as UserState and decides which branch
            // handles the response.
            string userState = e.UserState.ToString();

            try
            {
                switch (userState)
                {
                    // Folder creation is not done for this service; the tag is turned into an
                    // error and sent through OnCancelledComplete.
                    case "CREATE_APP_FOLDER":
                        throw new System.Exception("User State " + userState + " not supported for Google");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                err = new AsyncCompletedEventArgs(ex, false, e.UserState);
            }

            if (err != null)
            {
                OnCancelledComplete(err);
            }
        }



        protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs err = null;
            string userState = e.UserState.ToString();

            try
            {
                switch (userState)
                {
                    case "FIND_ALL_FILES":
                        {
                            List<CloudFile> fileList = new List<CloudFile>();
                    		CloudFindAllFilesAsyncCompletedEventArgs findAllFilesArgs = null;

                            var resultJSON = new JsonParser(e.Result);

                            var dict = (resultJSON.Parse()).Value as Dictionary<string, JsonValue>;
                            // Only items whose fileExtension is exactly "wlt" are kept; items with
                            // no fileExtension key are skipped.
                            foreach (var item in dict["items"].ValueAsArray)
                            {
                                var itemObj = item.Value as Dictionary<string, JsonValue>;

                                if (itemObj.ContainsKey("fileExtension") && itemObj["fileExtension"].ValueAsString == "wlt")
                                {
                                    var cFile = _GetFileInfo(item);
                                    fileList.Add(cFile);
                                }
                            }
                            findAllFilesArgs = new CloudFindAllFilesAsyncCompletedEventArgs(fileList.ToArray(), e);

				            // State is reset before the event is raised, so a handler that starts
				            // another operation finds the instance already idle.
				            State = CloudState.Authorized;
                            OnFindAllFilesCompleted(findAllFilesArgs);	
                            break;
                        }

                    case "FIND_FILE":
                        {
                            var resultJSON = new JsonParser(e.Result);

                            var dict = (resultJSON.Parse()).Value as Dictionary<string, JsonValue>;
                            
                            var items = dict["items"].ValueAsArray;
                            // Names are compared exactly and the first match in list order wins,
                            // so if two remote files share a name, the later one is never used.
                            string searchName = Path.GetFileName(m_sFilenameToFind);
                            
                            foreach (var item in items)
                            {
                                var itemObj = item.Value as Dictionary<string, JsonValue>;

                                if (itemObj.ContainsKey("fileExtension") && itemObj["fileExtension"].ValueAsString == "wlt")
                                {
                                    var cFile = _GetFileInfo(item);
                                    if (cFile.FileName == searchName)
                                    {
                                        // RevisionID holds the item's id (see _GetFileInfo), which
                                        // becomes the id that the pull or push then uses. The
                                        // return keeps the not-found call below from also running.
                                        _FindFileByName_Finish(cFile.RevisionID, item["webContentLink"].ValueAsString);
                                        return;
                                    }
                                }
                            }

                            _FindFileByName_Finish("", "");
                            
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // A parse failure or a missing key such as "items" ends up here and is reported
                // through OnCancelledComplete under the same tag.
                err = new AsyncCompletedEventArgs(ex, false, e.UserState);
            }

            if (err != null)
            {
                OnCancelledComplete(err);
            }
        }


   

        protected override void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
        {
            // The failing operation's state is saved before State is reset, because the dispatch
            // below depends on it.
            CloudState state = State;

            EventArgs args = null;
            switch (state)
            {
                case CloudState.FindingAllFiles:
                    // Listing and pushing wrap the error in their own event-args type with a null
                    // result; a pull passes the args through unchanged; any other state falls back
                    // to the base handler.
                    args = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
                    break;

                case CloudState.PullingFile:
                    args = aAsyncArgs;
                    // Drops the temp file of a failed or cancelled download.
                    if (aAsyncArgs.UserState is string[])
                        File.Delete(((string[])aAsyncArgs.UserState)[0]);
                    break;

                case CloudState.PushingFile:
                    args = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
                    break;
            }

            if (args != null)
            {
                State = GetAuthState();
                switch (state)
                {
                    case CloudState.FindingAllFiles:
                        OnFindAllFilesCompleted(args as CloudFindAllFilesAsyncCompletedEventArgs);
                        break;

                    case CloudState.PullingFile:
                        OnPullFileCompleted(args as AsyncCompletedEventArgs);
                        break;

                    case CloudState.PushingFile:
                        OnPushFileCompleted(args as CloudPushFileAsyncCompletedEventArgs);
                        break;
                }
            }
            else
            {
                base.OnCancelledComplete(aAsyncArgs);
            }
        }



        protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            CloudPushFileAsyncCompletedEventArgs args = null;
            // A cancelled or failed upload, or one with no body, is reported with a null file.
            if (e.Cancelled || (e.Error != null) || (e.Result == null))
            {
                args = new CloudPushFileAsyncCompletedEventArgs(null, e);
            }
            else if (e.UserState.ToString() == "UPLOAD_FILE")
            {
                try
                {
                    // Only the "id" of the uploaded file is taken from the response. Name, size
                    // and modification time come from the local file that was pushed.
                    var resultJSON = JsonValue.Parse(Encoding.UTF8.GetString(e.Result));

                    var uploadedFileInfo = new FileInfo(m_sFileToPush);
                    args = new CloudPushFileAsyncCompletedEventArgs(
                        new CloudFile { FileName = uploadedFileInfo.Name, FileSize = (int)uploadedFileInfo.Length, Modified = uploadedFileInfo.LastWriteTime, RevisionID = resultJSON["id"].ValueAsString }, e);
                }
                catch (Exception ex)
                {
                    var err = new AsyncCompletedEventArgs(ex, false, e.UserState);
                    args = new CloudPushFileAsyncCompletedEventArgs(null, err);
                }
            }

            // The auth state is restored before the event fires, on both the success and the
            // failure path.
            State = GetAuthState();
            OnPushFileCompleted(args);
        }



        protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
			// The array built in _PullFile_PullFile: element 0 is the temp path, element 1 is the
			// final local path.
			string[] sFileArgs = (string[]) e.UserState;
			string tempPath = sFileArgs[0];
			string finalPath = sFileArgs[1];

			if (!e.Cancelled && (e.Error == null))
			{
				// File.Move throws if the destination exists, so the old file is deleted first;
				// File.Delete does not throw when the file is missing.
				File.Delete(finalPath);
				File.Move(tempPath, finalPath);
			}

            // Raised whether the download succeeded or not; subscribers check e.Error and
            // e.Cancelled.
            OnPullFileCompleted(e);
        }



        protected virtual void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e)
        {
			// Each raiser checks for subscribers first, so an event with no handlers is simply
			// skipped.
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





//Helpers


		static CloudFile _GetFileInfo(JsonValue aFileObject)
		{
			// Maps one list item to a CloudFile, reading title, fileSize, modifiedDate and id. It
			// is used for both listing and lookup.
			var cloudFileInfo = new CloudFile();
            
			cloudFileInfo.FileName = aFileObject["title"].ValueAsString;

			// fileSize comes as a string; a value that is not numeric leaves FileSize at its
			// default.
			string fileSize = aFileObject["fileSize"].ValueAsString;
			try
			{
				cloudFileInfo.FileSize = int.Parse(fileSize);
			}
			catch(FormatException){}

			string modDate = aFileObject["modifiedDate"].ValueAsString;
			try
			{
                // FFF accepts zero to three fraction digits, so both "16:36:07Z" and
                // "16:36:07.745Z" parse; a string that does not parse leaves Modified at
                // DateTime.MinValue.
                cloudFileInfo.Modified = DateTime.ParseExact(modDate, "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture);
				cloudFileInfo.Modified = cloudFileInfo.Modified.ToUniversalTime(); //Google UTC returns are terminated with a 'Z'
			}
			catch(FormatException)
			{
				cloudFileInfo.Modified = DateTime.MinValue;
			}
			// The item's id is stored in RevisionID, and the lookup and upload code use that value
			// as the file id.
			cloudFileInfo.RevisionID = aFileObject["id"].ValueAsString;
	   		
			return cloudFileInfo;
		}
    }		
}
