using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Xml;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Galvira.Util
{
	/// <summary>
	/// Implements the WebDAV cloud file sync service interface.
	/// This implementation uses only settings as its persistent data store.
	/// </summary>
	#region class CloudWebDAV

	public class CloudWebDAV : ICloudService, IDisposable
	{
		#region Constructors and finalizer

		/// <summary>
		/// Class constructor.
		/// </summary>
		static CloudWebDAV()
		{
			// Suppress "expect: 100 header" in HTTP requests, because it breaks some servers
			ServicePointManager.Expect100Continue = false;
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		public CloudWebDAV(string sSettingsPassword)
		{
			m_aCrypt = new Galvira.Crypto.CrySimpleCrypt();
			m_aCrypt.SetPassword(sSettingsPassword);

			m_aSettings = Galvira.AppBase.App.Singleton.Settings;

			m_sURL = _MakeWebDAVUrl(_GetSettingsValue(SETTINGNAME_URL));
			m_fIgnoreSsl = m_aSettings.GetBoolValue(SETTINGNAME_IGNORESSL, false);

			string sUserName = _GetSettingsValue(SETTINGNAME_USERNAME);
			string sPassword = _GetSettingsValue(SETTINGNAME_PASSWORD);
			string sDomain = _GetSettingsValue(SETTINGNAME_DOMAIN);
			m_aCredential = _MakeCredentials(sUserName, sPassword, sDomain);

			m_nState = ((m_sURL != null) ? CloudState.Authorized : CloudState.Null);
		}

		/// <summary>
		/// Deletes the stored credentials.
		/// </summary>
		public void DeleteCredentials()
		{
			m_aSettings.DeleteValue(SETTINGNAME_USERNAME);
			m_aSettings.DeleteValue(SETTINGNAME_PASSWORD);
			m_aSettings.DeleteValue(SETTINGNAME_DOMAIN);
			m_aCredential = null;

			this.State = CloudState.Null;
		}

		/// <summary>
		/// Implement IDisposable.
		/// </summary>

		public void Dispose()
		{
			if (m_nState != CloudState.Disposed)
			{
				// Overwrite sensitive data
				m_sURL = null;
				m_fIgnoreSsl = false;
				m_aCredential = null;
				m_aCrypt = null;
				m_aSettings = null;

				// Mark disposed
				this.State = CloudState.Disposed;
			}
		}

		#endregion // Constructors and finalizer




		#region Events

		/// <summary>
		/// Raised when the state of the service changes.
		/// </summary>

		public event EventHandler StateChanged;

		/// <summary>
		/// Raised when the FindAllFiles operation completes.
		/// </summary>

		public event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;

		/// <summary>
		/// Raised when the PullFile operation completes.
		/// </summary>

		public event AsyncCompletedEventHandler PullFileCompleted;

		/// <summary>
		/// Raised when the PushFile operation completes.
		/// </summary>

		public event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;

		/// <summary>
		/// Raised when the DeleteFile operation completes.
		/// </summary>

		public event AsyncCompletedEventHandler DeleteFileCompleted;

		#endregion // Events




		#region Public methods

		/// <summary>
		/// Sets the credentials used to authenticate user for WebDAV API requests.
		/// These will be persisted to settings.
		/// </summary>
		/// <param name="sURL">URL of WebDAV server that terminates in root folder</param>
		/// <param name="sUserName">Logon username</param>
		/// <param name="sPassword">Logon password</param>
		/// <param name="sDomain">Optional logon domain</param>
		/// <param name="fIgnoreSsl">Pass true to allow communication with servers that use self-signed certificates</param>

		public void StoreCredentials(string sURL, string sUserName, string sPassword, string sDomain, bool fIgnoreSsl)
		{
			m_sURL = _MakeWebDAVUrl(sURL);
			m_aCredential = _MakeCredentials(sUserName, sPassword, sDomain);
			m_fIgnoreSsl = fIgnoreSsl;

			_SetSettingsValue(SETTINGNAME_URL, m_sURL);
			_SetSettingsValue(SETTINGNAME_USERNAME, sUserName);
			_SetSettingsValue(SETTINGNAME_PASSWORD, sPassword);
			_SetSettingsValue(SETTINGNAME_DOMAIN, sDomain);
			m_aSettings.SetBoolValue(SETTINGNAME_IGNORESSL, fIgnoreSsl);

			this.State = ((m_sURL != null) ? CloudState.Authorized : CloudState.Null);
		}




		/// <summary>
		/// Gets the root URL that stores all cloud account data.
		/// </summary>

		public string URL
		{
			get { return m_sURL; }
		}

		/// <summary>
		/// Gets the user name used to log onto the WebDAV server.
		/// </summary>

		public string UserName
		{
			get
			{
				string sValue = _GetSettingsValue(SETTINGNAME_USERNAME);
				return sValue;
			}
		}

		/// <summary>
		/// Gets the password used to log onto the WebDAV server.
		/// </summary>

		public string Password
		{
			get
			{
				string sValue = _GetSettingsValue(SETTINGNAME_PASSWORD);
				return sValue;
			}
		}

		/// <summary>
		/// Gets the domain used to log onto the WebDAV server.
		/// </summary>

		public string Domain
		{
			get
			{
				string sValue = _GetSettingsValue(SETTINGNAME_DOMAIN);
				return sValue;
			}
		}

		/// <summary>
		/// Gets a boolean value indicating if this service will ignore SSL errors when communicating with the server,
		/// such as a self-signed certificate.
		/// </summary>

		public bool IgnoreSsl
		{
			get { return m_fIgnoreSsl; }
		}

		#endregion // Public methods




		#region ICloudService implementation

		/// <summary>
		/// Gets the name of the cloud service.
		/// </summary>

		public string Name
		{
			get { return SERVICENAME; }
		}

		/// <summary>
		/// Gets the display name of the cloud service.
		/// </summary>

		public string DisplayName
		{
			get { return this.Name; }
		}

		/// <summary>
		/// Gets the current state of the service.
		/// </summary>

		public CloudState State
		{
			get { return m_nState; }

			private set
			{
				if (value != m_nState)
				{
					m_nState = value;
					this.OnStateChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Returns true if this cloud service supports the DeleteFile method.
		/// </summary>

		public bool SupportsDeleteFile
		{
			get { return false; }
		}




		/// <summary>
		/// Finds all file in the application data folder of the cloud account.
		/// </summary>

		public void FindAllFiles()
		{
			this.State = CloudState.FindingAllFiles;
			m_aHttpRequest = _BeginHttpRequest(m_sURL, "PROPFIND");
			m_aHttpRequest.Headers.Set("Depth", "1");
			m_aHttpRequest.BeginGetResponse(this.FindAllFilesCallback, null);
		}

		private void FindAllFilesCallback(IAsyncResult aResult)
		{
			XmlDocument xmldocResponse = new XmlDocument();

			CloudFindAllFilesAsyncCompletedEventArgs aEventArgs = null;
			try
			{
				// Load XML response document
				using (HttpWebResponse aHttpResp = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult))
				using (Stream respstream = aHttpResp.GetResponseStream())
				{
					xmldocResponse.Load(respstream);
				}

				// Enumerate the response nodes in document
				List<CloudFile> aFileList = new List<CloudFile>();

				for (XmlElement xmleltResponse = xmldocResponse.DocumentElement["response", "DAV:"]; xmleltResponse != null; xmleltResponse = XmlUtil.NextSibling(xmleltResponse))
				{
					// Get href node containing resource path
					XmlElement xmleltHref = xmleltResponse["href", "DAV:"];
					if (xmleltHref == null)
						continue;

					// Get resource path from href node
					string sResourcePath = Uri.UnescapeDataString(xmleltHref.InnerText);
					if ((sResourcePath == null) || (sResourcePath == ""))
						continue;						// server reported null or empty resource path

					// Extract file name from resource path
					int iLastSlash = sResourcePath.LastIndexOf('/');
					if (iLastSlash == (sResourcePath.Length - 1))
						continue;						// path ends in slash; resource is a folder, not a file

					if (iLastSlash >= 0)
						sResourcePath = sResourcePath.Substring(iLastSlash + 1);		// path doesn't end in slash; resource is a file

					// Get properties element in response
					XmlElement xmleltProp = xmleltResponse["propstat", "DAV:"]["prop", "DAV:"];
					if (xmleltProp == null)
						continue;

					XmlElement xmleltETag = xmleltProp["getetag", "DAV:"];
					XmlElement xmleltModified = xmleltProp["getlastmodified", "DAV:"];
					XmlElement xmleltContentLength = xmleltProp["getcontentlength", "DAV:"];

					if (xmleltModified != null)
					{
						DateTime aModified;
						DateTime.TryParse(xmleltModified.InnerText, out aModified);
						int iFileSize = Txt.TryParseInt32((xmleltContentLength != null ? xmleltContentLength.InnerText : null), 0);
							// assume that server delivers modified time in UTC

						// Add CloudFile object to file list
						CloudFile aCloudFile = new CloudFile();
						aCloudFile.FileName = sResourcePath;
						aCloudFile.RevisionID = (xmleltETag != null ? xmleltETag.InnerText : null);
						aCloudFile.Modified = aModified.ToUniversalTime();
						aCloudFile.FileSize = iFileSize;
						aFileList.Add(aCloudFile);
					}
				}

				aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(aFileList.ToArray());
			}
			catch (Exception ex)
			{
				AsyncCompletedEventArgs aEx = new AsyncCompletedEventArgs(ex, m_fCancelled, null);
				aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aEx);
			}

			this._FinishHttpRequest();
			this.OnFindAllFilesCompleted(aEventArgs);
		}




		/// <summary>
		/// Pushes a file to the cloud service.
		/// If a file with the same name already exists in the cloud service then it is overwritten.
		/// </summary>
		/// <param name="sLocalFilePath">Path to a file in the local file system to push to the cloud service</param>

		public void PushFile(string sLocalFilePath)
		{
			this.State = CloudState.PushingFile;

			string sUri = _MakeFileUrl(sLocalFilePath);
			m_aHttpRequest = _BeginHttpRequest(sUri, "PUT");
			m_aHttpRequest.BeginGetRequestStream(this._SendFileDataCallback, sLocalFilePath);
		}

		private void _SendFileDataCallback(IAsyncResult aResult)
		{
			string sLocalFilePath = (string)aResult.AsyncState;

			try
			{
				using (Stream streamOutput = m_aHttpRequest.EndGetRequestStream(aResult))
				{
					byte[] aBuffer = File.ReadAllBytes(sLocalFilePath);
					streamOutput.Write(aBuffer, 0, aBuffer.Length);
				}

				m_aHttpRequest.BeginGetResponse(this._PushFileCallback, sLocalFilePath);
			}
			catch (Exception ex)
			{
				AsyncCompletedEventArgs aEx = new AsyncCompletedEventArgs(ex, m_fCancelled, null);
				CloudPushFileAsyncCompletedEventArgs aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, aEx);
				this._FinishHttpRequest();
				this.OnPushFileCompleted(aEventArgs);
			}
		}

		private void _PushFileCallback(IAsyncResult aResult)
		{
			CloudPushFileAsyncCompletedEventArgs aEventArgs = null;
			try
			{
				HttpWebResponse aHttpResp = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult);
				string sLocalFilePath = (string)aResult.AsyncState;

				// Read file modified date from response headers, if present
				DateTime aModified;
				DateTime.TryParse(aHttpResp.Headers["Date"], out aModified);
				aHttpResp.Close();

				// The ICloudService interface specifies that pushed files must have the file name and modified data set.
				// Although WebDAV does not supply these two items in the response, we use it to communicate these values.
				aEventArgs = new CloudPushFileAsyncCompletedEventArgs(new CloudFile()
					{
						FileName = Path.GetFileName(sLocalFilePath),
						Modified = aModified.ToUniversalTime()			// assume that server delivers modified time in UTC
					});
			}
			catch (Exception ex)
			{
				AsyncCompletedEventArgs aEx = new AsyncCompletedEventArgs(ex, m_fCancelled, null);
				aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, aEx);
			}

			this._FinishHttpRequest();
			this.OnPushFileCompleted(aEventArgs);
		}




		/// <summary>
		/// Pulls a file from the cloud to the local file system.
		/// If the destination file already exists it is overwritten.
		/// </summary>
		/// <param name="sLocalFilePath">The fully qualified path of the file to create on the local file system</param>
		/// <remarks>
		/// The PullFileCompleted event is raised after pull operation completes.
		/// </remarks>

		public void PullFile(string sLocalFilePath)
		{
			this.State = CloudState.PullingFile;

			string sUri = _MakeFileUrl(sLocalFilePath);
			m_aHttpRequest = _BeginHttpRequest(sUri, "GET");
			m_aHttpRequest.BeginGetResponse(this._PullFileCallback, sLocalFilePath);
		}

		private void _PullFileCallback(IAsyncResult aResult)
		{
			AsyncCompletedEventArgs aEventArgs = null;
			try
			{
				HttpWebResponse aHttpResp = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult);

				int iBufferSize = (int)aHttpResp.ContentLength;
				if (iBufferSize <= 0)
					iBufferSize = 128000;

				// Copy file data from response stream
				MemoryStream bufferstream = new MemoryStream(iBufferSize);
				using (Stream inputstream = aHttpResp.GetResponseStream())
				{
					// Copy file data to memory stream
					byte[] aSwapBuffer = new byte[128000];
					while (true)
					{
						int iBytesRead = inputstream.Read(aSwapBuffer, 0, aSwapBuffer.Length);
						if (iBytesRead == 0)
							break;

						bufferstream.Write(aSwapBuffer, 0, iBytesRead);
					}
				}

				bufferstream.Flush();
				byte[] aBuffer = bufferstream.GetBuffer();
				int iLength = (int)bufferstream.Length;
				bufferstream.Close();

				// Copy file data to file since we have everything that came from server
				using (Stream outputstream = File.Create((string)aResult.AsyncState))
				{
					outputstream.Write(aBuffer, 0, iLength);
				}

				aEventArgs = new AsyncCompletedEventArgs(null, false, null);
			}
			catch (Exception ex)
			{
				aEventArgs = new AsyncCompletedEventArgs(ex, m_fCancelled, null);
			}

			this._FinishHttpRequest();
			this.OnPullFileCompleted(aEventArgs);
		}




		/// <summary>
		/// Deletes a file in the cloud.
		/// </summary>
		/// <param name="sLocalFilePath">The fully qualified path of the file to delete</param>
		/// <remarks>
		/// The DeleteFileCompleted event is raised after the delete operation completes.
		/// This service doesn't support this method and throws NotSupportedException.
		/// </remarks>

		public void DeleteFile(string sLocalFilePath)
		{
			throw new NotSupportedException();
		}




		/// <summary>
		/// Cancels asynchronous processing.
		/// </summary>

		public void Cancel()
		{
			if (m_aHttpRequest != null)
			{
				m_fCancelled = true;
				m_aHttpRequest.Abort();
			}
		}

		#endregion // ICloudService implementation




		#region Event handlers and triggers

		/// <summary>
		/// Raises the StateChanged event.
		/// </summary>
		/// <param name="e">Event arguments</param>

		protected virtual void OnStateChanged(EventArgs e)
		{
			if (StateChanged != null)
				StateChanged(this, e);
		}

		/// <summary>
		/// Raises the FindAllFilesCompleted event.
		/// </summary>
		/// <param name="e">Event arguments</param>

		protected virtual void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e)
		{
			if (FindAllFilesCompleted != null)
				FindAllFilesCompleted(this, e);
		}

		/// <summary>
		/// Raises the PullFileCompleted event.
		/// </summary>
		/// <param name="e">Event arguments</param>

		protected virtual void OnPullFileCompleted(AsyncCompletedEventArgs e)
		{
			if (PullFileCompleted != null)
				PullFileCompleted(this, e);
		}

		/// <summary>
		/// Raises the PushFileCompleted event.
		/// </summary>
		/// <param name="e">Event arguments</param>

		protected virtual void OnPushFileCompleted(CloudPushFileAsyncCompletedEventArgs e)
		{
			if (PushFileCompleted != null)
				PushFileCompleted(this, e);
		}

		/// <summary>
		/// Raises the DeleteFileCompleted event.
		/// </summary>
		/// <param name="e">Event arguments</param>

		protected virtual void OnDeleteFileCompleted(AsyncCompletedEventArgs e)
		{
			if (DeleteFileCompleted != null)
				DeleteFileCompleted(this, e);
		}

		#endregion // Event handlers and triggers




		#region Utility

		private string _GetSettingsValue(string sSettingsName)
		{
			string sValue = m_aSettings.GetValue(sSettingsName);
			if (sValue != null)
				sValue = m_aCrypt.Decrypt(sValue);
			return sValue;
		}

		private void _SetSettingsValue(string sSettingsName, string sValue)
		{
			if (sValue != null)
				sValue = m_aCrypt.Encrypt(sValue);
			m_aSettings.SetValue(sSettingsName, sValue);
		}

		private static NetworkCredential _MakeCredentials(string sUserName, string sPassword, string sDomain)
		{
			NetworkCredential aCredential = null;
			if ((sUserName != null) && (sUserName != "") && (sPassword != null) && (sPassword != ""))
			{
				if ((sDomain != null) && (sDomain != ""))
				{
					aCredential = new NetworkCredential(sUserName, sPassword, sDomain);
				}
				else
				{
					aCredential = new NetworkCredential(sUserName, sPassword);
				}
			}
			return aCredential;
		}

		private HttpWebRequest _BeginHttpRequest(string sUrl, string sMethod)
		{
			HttpWebRequest httpreq = (HttpWebRequest)WebRequest.Create(sUrl);

			if (m_fIgnoreSsl)
			{
				// Only relax certificate checks for this service's own request; all other connections keep default validation
				m_fnCertificateValidationCallback = (aSender, aCertificate, aChain, nSslPolicyErrors) =>
					(Object.ReferenceEquals(aSender, httpreq)
						? CloudWebDAV._IgnoreServerCertificate(aSender, aCertificate, aChain, nSslPolicyErrors)
						: (nSslPolicyErrors == SslPolicyErrors.None));
				ServicePointManager.ServerCertificateValidationCallback += m_fnCertificateValidationCallback;
			}
			
			httpreq.ProtocolVersion = HttpVersion.Version11;
			httpreq.Method = sMethod;
			httpreq.Credentials = m_aCredential;
			httpreq.AllowWriteStreamBuffering = true;
			httpreq.UserAgent = "Galvira.WebDAV";
			return httpreq;
		}

		private void _FinishHttpRequest()
		{
			if (m_fnCertificateValidationCallback != null)
			{
				ServicePointManager.ServerCertificateValidationCallback -= m_fnCertificateValidationCallback;
				m_fnCertificateValidationCallback = null;
			}
			m_aHttpRequest = null;
			m_fCancelled = false;
			this.State = CloudState.Authorized;
		}

		private static string _MakeWebDAVUrl(string sUrl)
		{
			if ((sUrl == null) || (sUrl == ""))
				return null;

			UriBuilder uribld = new UriBuilder(sUrl);
			if ((uribld.Path == null) || (uribld.Path == ""))
			{
				uribld.Path = "/";
			}
			return uribld.Uri.AbsoluteUri;
		}

		private string _MakeFileUrl(string sLocalFilePath)
		{
			string sFileName = Path.GetFileName(sLocalFilePath);

			UriBuilder uribld = new UriBuilder(m_sURL);
			string sPath = uribld.Path;
			if (!sPath.EndsWith("/"))
				sPath += "/";
			sPath += sFileName;

			uribld.Path = sPath;
			return uribld.Uri.AbsoluteUri;
		}

		private static bool _IgnoreServerCertificate(object aSender, X509Certificate aCertificate, X509Chain aChain, SslPolicyErrors nSslPolicyErrors)
		{
			// Return true to suppress any SSL errors
			return true;
		}

		#endregion // Utility




		#region Fields

		CloudState m_nState;
		HttpWebRequest m_aHttpRequest;
		bool m_fCancelled;					// true if running api call was cancelled; used to set field in event argument
		RemoteCertificateValidationCallback m_fnCertificateValidationCallback;		// used when server is using a self-signed certificate

		string m_sURL;
		bool m_fIgnoreSsl;
		NetworkCredential m_aCredential;

		Galvira.Crypto.CrySimpleCrypt m_aCrypt;		// used to encrypt/decrypt data in the settings store
		Galvira.AppBase.AppSettings m_aSettings;		// app settings store

		public const string SERVICENAME = "WebDAV";		// name of this service

		// Settings names
		const string SETTINGNAME_URL = "CloudWebDAV_URL";
		const string SETTINGNAME_USERNAME = "CloudWebDAV_UserName";
		const string SETTINGNAME_PASSWORD = "CloudWebDAV_Password";
		const string SETTINGNAME_DOMAIN = "CloudWebDAV_Domain";
		const string SETTINGNAME_IGNORESSL = "CloudWebDAV_IgnoreSsl";

		#endregion // Fields
	}

	#endregion // class CloudWebDAV
}
