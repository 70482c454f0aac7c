using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using Galvira.AppBase;
using Galvira.SubFileSystem;
using Galvira.Util;

namespace Galvira
{
	internal class WalletManager : IList<WalletInfo>
	{
		// Private Data

		private List<WalletInfo> m_vWalletList;
		private Dictionary<string, DateTime> m_vModifiedTimes;
		private string m_sWalletListFilePath;

		private ICloudService m_aCloud;
		private CloudFile[] m_vCloudFiles;
		private WalletInfo m_aCloudWalletInfo;


		// Singleton Pattern Methods

		private static WalletManager g_aSingleton;

		public static WalletManager Singleton
		{
			get
			{
				if (g_aSingleton == null)
					g_aSingleton = new WalletManager();

				return g_aSingleton;
			}
		}

		private WalletManager()
		{
			m_vWalletList = new List<WalletInfo>();
			m_vModifiedTimes = new Dictionary<string, DateTime>();

			m_sWalletListFilePath = Path.Combine(App.Singleton.AppDataPath, "WalletManager.json");
			_LoadModifiedTimes();

			ICloudService aCloud = null;
			string sCloudService = App.Singleton.Settings.GetValue("WalletManager_CloudService");
			if (sCloudService != null)
				aCloud = CloudFactory.Create(sCloudService);
			if (aCloud != null)
			{
				m_aCloud = aCloud;

				m_aCloud.StateChanged += Cloud_StateChanged;
				m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
				m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
				m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
				m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
			}
		}


		// Public Methods

		public WalletInfo FindWallet(string sFileName)
		{
			foreach (WalletInfo aWalletInfo in m_vWalletList)
			{
				if (String.Compare(sFileName, aWalletInfo.FileName,
					StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					return aWalletInfo;
				}
			}
			return null;
		}

		public void RenameWallet(WalletInfo aWalletInfo, string sNewFileName)
		{
			try
			{
				string sNewPath = Path.Combine(App.Singleton.MyDocumentsPath, sNewFileName);
				File.Move(aWalletInfo.FilePath, sNewPath);

				aWalletInfo.FilePath = sNewPath;

				// Mark as uninitialized.
				aWalletInfo.ModifiedTime = DateTime.MinValue;
				RefreshWalletList();
			}
			catch
			{}
		}

		public bool CanDeleteWalletFromCloud(WalletInfo aWalletInfo)
		{
			bool fCanDelete = false;

			if (this.CloudAuthorized && this.Cloud.SupportsDeleteFile)
			{
				switch (aWalletInfo.SyncState)
				{
				case WalletSyncState.InSync:
				case WalletSyncState.RemoteOutdated:
				case WalletSyncState.LocalOutdated:
				case WalletSyncState.RemoteOnly:
					fCanDelete = true;
					break;
				}
			}
			return fCanDelete;
		}

		public void DeleteWallet(WalletInfo aWalletInfo, bool fDeleteAlsoFromCloud)
		{
			string sWalletPath = aWalletInfo.FilePath;
			try
			{
				if (File.Exists(sWalletPath))
					File.Delete(sWalletPath);

				if (fDeleteAlsoFromCloud && CanDeleteWalletFromCloud(aWalletInfo))
				{
					m_aCloud.DeleteFile(sWalletPath);

					// Drop the file from the cached list of remote files too.
					CloudFile aCloudFile = _FindCloudFile(aWalletInfo);
					if (aCloudFile != null)
						m_vCloudFiles = Array.FindAll(m_vCloudFiles, aFile => aFile != aCloudFile);
				}

				m_vWalletList.Remove(aWalletInfo);
				_SaveModifiedTimes();
				this.OnWalletListChanged(EventArgs.Empty);
			}
			catch
			{}
		}

		public WalletInfo CreateWallet(string sFileName, string sPassword)
		{
			string sWalletPath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);
			WalletInfo aWallet = new WalletInfo(sWalletPath, DateTime.UtcNow);
			if (aWallet.Create(sPassword) == SubFileResult.None)
			{
				m_vWalletList.Add(aWallet);
				// Save the modified time here, because it was not available as
				// WalletInfo.ModifiedTime property is not available when created.
				_SaveModifiedTimes();

				this.OnWalletListChanged(EventArgs.Empty);
				return aWallet;
			}
			return null;
		}


		//
		// Keep in Sync
		//

		public void RefreshWalletList()
		{
			try
			{
				// Get the list of wallet files from the local directory.
				bool fListChanged = false;
				string[] vLocalFilePaths = Directory.GetFiles(App.Singleton.MyDocumentsPath, "*.wlt");
				if (vLocalFilePaths != null)
				{
					foreach (string sFilePath in vLocalFilePaths)
					{
						// If a wallet with this file name is not already in the 
						// wallet manager list, add it to the list and mark that
						// the wallet list has changed when clients should refresh.
						WalletInfo aWalletInfo = this.FindWallet(Path.GetFileName(sFilePath));
						if (aWalletInfo == null)
						{
							// New unknown wallet discovered.
							DateTime tModified = DateTime.MinValue;
							if (m_vModifiedTimes.ContainsKey(sFilePath))
								tModified = m_vModifiedTimes[sFilePath];

							aWalletInfo = new WalletInfo(sFilePath, tModified);
							m_vWalletList.Add(aWalletInfo);

							fListChanged = true;
						}
					}
				}

				// Match each wallet with its remote file from the cached list.
				foreach (WalletInfo aWalletInfo in m_vWalletList)
				{
					CloudFile aOldCloudFile = aWalletInfo.CloudFile;
					CloudFile aNewCloudFile = _FindCloudFile(aWalletInfo);
					if (aOldCloudFile != null)
					{
						if (aNewCloudFile == null)
						{
							aWalletInfo.CloudFile = null;
							fListChanged = true;
						}
						else
						{
							aWalletInfo.CloudFile = aNewCloudFile;
							if (aOldCloudFile.FileName != aNewCloudFile.FileName ||
								aOldCloudFile.Modified != aNewCloudFile.Modified)
							{
								fListChanged = true;
							}
						}
					}
					else
					{
						if (aNewCloudFile != null)
						{
							aWalletInfo.CloudFile = aNewCloudFile;
							fListChanged = true;
						}
					}
				}

				if (m_vCloudFiles != null)
				{
					foreach (CloudFile aCloudFile in m_vCloudFiles)
					{
						string sFileName = aCloudFile.FileName;
						// If a wallet with this file name is not already in the 
						// wallet manager list, add it to the list and mark that
						// the wallet list has changed when clients should refresh.
						WalletInfo aWalletInfo = this.FindWallet(sFileName);
						if (aWalletInfo == null)
						{
							string sFilePath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);
							// New unknown wallet discovered.
							aWalletInfo = new WalletInfo(sFilePath, DateTime.MinValue);
							m_vWalletList.Add(aWalletInfo);

							aWalletInfo.CloudFile = aCloudFile;

							fListChanged = true;
						}
					}
				}

				// Remove any wallets which do not have remote or local representation,
				// i.e. are not available (on the device) or present (on the remote.)
				for (int i = 0; i < m_vWalletList.Count;)
				{
					WalletInfo aWalletInfo = m_vWalletList[i];
					if (!aWalletInfo.IsAvailable && aWalletInfo.CloudFile == null)
					{
						// Wallet is gone.
						m_vWalletList.RemoveAt(i);
						fListChanged = true;
					}
					else
						i++;
				}

				if (fListChanged)
					this.OnWalletListChanged(EventArgs.Empty);
			}
			catch (Exception)
			{}
		}


		//
		// Cloud
		//

		public void ConnectCloud(ICloudService aCloud)
		{
			if (aCloud == null && m_aCloud != null)
				m_aCloud.DeleteCredentials();

			// If attempting to connect current service, just return.
			if (aCloud == m_aCloud)
				return;

			// If currently connected to a cloud service, disconnect from it.
			if (m_aCloud != null)
			{
				// Cancel any pending asynchronous operation.
				m_aCloud.Cancel();
				// Unhook from old cloud service events.
				m_aCloud.StateChanged -= Cloud_StateChanged;
				m_aCloud.FindAllFilesCompleted -= Cloud_FindAllFilesCompleted;
				m_aCloud.PullFileCompleted -= Cloud_PullFileCompleted;
				m_aCloud.PushFileCompleted -= Cloud_PushFileCompleted;
				m_aCloud.DeleteFileCompleted -= Cloud_DeleteFileCompleted;

				m_aCloud = null;
			}

			// Connect new cloud service.
			m_aCloud = aCloud;
			// Invalidate stored list of remote files.
			m_vCloudFiles = null;
			if (m_aCloud != null)
			{
				m_aCloud.StateChanged += Cloud_StateChanged;
				m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
				m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
				m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
				m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
			}

			// Save the new cloud service as persistent setting.
			App.Singleton.Settings.SetValue("WalletManager_CloudService", m_aCloud != null ? m_aCloud.Name : "NONE");

			// Refresh the list of wallets to show available remote-only wallets now that
			// we have changed cloud service providers.
			RefreshWalletList();
		}

		public ICloudService Cloud
		{
			get { return m_aCloud; }
		}

		public bool CloudAuthorized
		{
			get { return m_aCloud != null && m_aCloud.State == CloudState.Authorized; }
		}

		/// <summary>
		/// Start an asynchronous request to find a list of all files.
		/// The FindAllFilesCompleted event will pass down the list.
		/// </summary>
		public bool CloudStartFindAllFiles()
		{
			if (!CloudAuthorized)
				return false;

			try
			{
				m_aCloud.FindAllFiles();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Start an asynchronous request to read a file from the remote.
		/// The PullFileCompleted event will signal success.
		/// </summary>
		public bool CloudStartPullFile(WalletInfo aWalletInfo)
		{
			if (!CloudAuthorized)
				return false;

			try
			{
				m_aCloudWalletInfo = aWalletInfo;
				m_aCloud.PullFile(aWalletInfo.FilePath);
				return true;
			}
			catch (Exception)
			{
				m_aCloudWalletInfo = null;
				return false;
			}
		}

		/// <summary>
		/// Start an asynchronous request to write a file to the remote.
		/// The PushFileCompleted event will signal success.
		/// </summary>
		public bool CloudStartPushFile(WalletInfo aWalletInfo)
		{
			if (!CloudAuthorized)
				return false;

			try
			{
				m_aCloudWalletInfo = aWalletInfo;
				m_aCloud.PushFile(aWalletInfo.FilePath);
				return true;
			}
			catch (Exception)
			{
				m_aCloudWalletInfo = null;
				return false;
			}
		}

		public void CloudCancel()
		{
			if (m_aCloud != null)
				m_aCloud.Cancel();
		}


		//
		// Cloud Event Handlers
		//

		private void Cloud_StateChanged(object sender, EventArgs e)
		{
			// Wait for disconnect.
			if (m_aCloud.State == CloudState.Null)
			{
				// Invalidate list of remote files which would normally be cached here.
				m_vCloudFiles = null;

				RefreshWalletList();
			}
		}

		private void Cloud_FindAllFilesCompleted(object sender, CloudFindAllFilesAsyncCompletedEventArgs e)
		{
			if (e.Files != null)
			{
				// Get the list of files from the event args.
				m_vCloudFiles = e.Files;

				RefreshWalletList();
			}
			// Notify any interested client's that cloud is done doing this.
			this.OnAsyncCompleted(e);
		}

		private void Cloud_PullFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// Reset local variable.
			WalletInfo aWalletInfo = m_aCloudWalletInfo;
			m_aCloudWalletInfo = null;

			if (!e.Cancelled && e.Error == null)
			{
				CloudFile aCloudFile = aWalletInfo.CloudFile;
				if (aCloudFile != null)
				{
					// Note that we have completed downloading the wallet file.
					aWalletInfo.ModifiedTime = aCloudFile.Modified;
				}

				this.OnWalletListChanged(EventArgs.Empty);
			}

			// Notify any interested client's that cloud is done doing this.
			OnAsyncCompleted(e);
		}

		private void Cloud_PushFileCompleted(object sender, CloudPushFileAsyncCompletedEventArgs e)
		{
			// Reset local variable.
			WalletInfo aWalletInfo = m_aCloudWalletInfo;
			m_aCloudWalletInfo = null;

			if (!e.Cancelled && e.Error == null)
			{
				CloudFile aCloudFile = e.CloudFile;
				if (aCloudFile != null)
				{
					// Update the cached object with the new properties of the file.
					aWalletInfo.CloudFile = aCloudFile;
					// Note that we have completed uploading the wallet file.
					aWalletInfo.ModifiedTime = aCloudFile.Modified;
				}

				this.OnWalletListChanged(EventArgs.Empty);
			}

			// Notify any interested client's that cloud is done doing this.
			OnAsyncCompleted(e);
		}

		private void Cloud_DeleteFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (!e.Cancelled && e.Error == null)
			{
				// We need to update user interface indicating file is gone.
				this.OnWalletListChanged(EventArgs.Empty);
			}

			// Notify any interested client's that cloud is done doing this.
			OnAsyncCompleted(e);
		}


		//
		// Event firing methods
		//

		public event EventHandler<AsyncCompletedEventArgs> AsyncCompleted;
		protected virtual void OnAsyncCompleted(AsyncCompletedEventArgs e)
		{
			if (AsyncCompleted != null)
				AsyncCompleted(this, e);
		}

		public event EventHandler WalletListChanged;
		protected virtual void OnWalletListChanged(EventArgs e)
		{
			if (WalletListChanged != null)
				WalletListChanged(this, e);
		}


		//
		// Internal Notification Methods
		//

		internal void NotifyWalletInfoChanged(WalletInfo aWallet)
		{
			_SaveModifiedTimes();
		}


		//
		// Private Methods
		//

		private CloudFile _FindCloudFile(WalletInfo aWallet)
		{
			if (m_vCloudFiles != null)
			{
				foreach (CloudFile aCloudFile in m_vCloudFiles)
				{
					if (String.Compare(aWallet.FileName, aCloudFile.FileName,
						StringComparison.InvariantCultureIgnoreCase) == 0)
					{
						return aCloudFile;
					}
				}
			}
			return null;
		}

		private void _SaveModifiedTimes()
		{
			// Save the last-known local modified date-times of all wallets.

			JsonValue aModifiedFileList = new JsonValue(JsonType.Object);

			foreach (WalletInfo aWalletInfo in m_vWalletList)
			{
				string sFilePath = aWalletInfo.FilePath;
				DateTime tModifiedTime = aWalletInfo.ModifiedTime;
				m_vModifiedTimes[sFilePath] = tModifiedTime;

				string sModifiedTime = tModifiedTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

				aModifiedFileList[sFilePath] = new JsonValue(JsonType.String, sModifiedTime);
			}

			try
			{
				// Write out the list of modified times.
				File.WriteAllText(m_sWalletListFilePath, aModifiedFileList.ToString());
			}
			catch (Exception)
			{}
		}

		private void _LoadModifiedTimes()
		{
			try
			{
				if (File.Exists(m_sWalletListFilePath))
				{
					IDictionary<string, JsonValue> vModifiedTimes =
						JsonValue.Parse(File.ReadAllText(m_sWalletListFilePath)).ValueAsObject;
					foreach (string sLocalPath in vModifiedTimes.Keys)
					{
						DateTime tModifiedTime = DateTime.ParseExact(vModifiedTimes[sLocalPath].ValueAsString,
							"yyyy-MM-ddTHH:mm:ssZ", null, DateTimeStyles.AssumeUniversal);

						m_vModifiedTimes[sLocalPath] = tModifiedTime.ToUniversalTime();
					}
				}
			}
			catch (Exception)
			{}
		}


		#region Collection Implementation

		//
		// IList<WalletInfo> Collection Implementation
		//

		public int IndexOf(WalletInfo aItem)
		{
			return m_vWalletList.IndexOf(aItem);
		}

		public void Insert(int nIndex, WalletInfo aItem)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int nIndex)
		{
			throw new NotSupportedException();
		}

		public WalletInfo this[int nIndex]
		{
			get { return m_vWalletList[nIndex]; }
			set { throw new NotSupportedException(); }
		}


		//
		// ICollection<WalletInfo> Collection Implementation
		//

		// IEnumerable

		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_vWalletList.GetEnumerator();
		}

		// ICollection

		public void Add(WalletInfo aItem)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(WalletInfo aItem)
		{
			return m_vWalletList.Contains(aItem);
		}

		public void CopyTo(WalletInfo[] vArray, int nArrayIndex)
		{
			m_vWalletList.CopyTo(vArray, nArrayIndex);
		}

		public int Count
		{
			get { return m_vWalletList.Count; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public bool Remove(WalletInfo aItem)
		{
			throw new NotSupportedException();
		}


		//
		// IEnumerable<WalletInfo> Collection Implementation
		//

		System.Collections.Generic.IEnumerator<WalletInfo> System.Collections.Generic.IEnumerable<WalletInfo>.GetEnumerator()
		{
			return m_vWalletList.GetEnumerator();
		}

		#endregion // Collection Implementation
	}
}
