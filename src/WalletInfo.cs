/*
 * Tracks one wallet file: its path, its last-known modification time and its matching remote file,
 * and it keeps the opened SubFile between Open or Create and Close. Create and Open hand the
 * opened SubFile to Main so the model is built from it, and Close releases the model before
 * closing the file. Setting ModifiedTime reports to WalletManager, which rewrites its saved list
 * of times. SyncState compares that time with the remote file's time.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Galvira.AppBase;
using Galvira.SubFileSystem;
using Galvira.Util;
using SPMExporter;

namespace Galvira
{
	internal sealed class WalletInfo
	{
		// Private Data

		private string m_sFilePath;
		private DateTime m_tModifiedTime;
		private CloudFile m_aCloudFile;

		private SubFile m_aSubFile;


		// Constructors

		internal WalletInfo(string sFilePath, DateTime tModifiedTime)
		{
			m_sFilePath = sFilePath;
			// The time is stored as given, without UTC conversion or change notification; only the
			// ModifiedTime setter does those.
			m_tModifiedTime = tModifiedTime;
		}


		// Public Properties

		public string FileName
		{
			get { return Path.GetFileName(m_sFilePath); }
		}

		public string FilePath
		{
			get { return m_sFilePath; }
			internal set { m_sFilePath = value; }
		}

		public string WalletName
		{
			get
			{
				if (m_sFilePath != null && m_sFilePath != "")
					return Path.GetFileNameWithoutExtension(m_sFilePath);
				else
					return null;
			}
		}

		public DateTime ModifiedTime
		{
			get { return m_tModifiedTime; }
			set
			{
				// Converting first makes a local value and a UTC value for the same instant
				// compare equal, so setting the same time again triggers no save.
				DateTime tValue = value.ToUniversalTime();
				if (tValue != m_tModifiedTime)
				{
					m_tModifiedTime = tValue;
					WalletManager.Singleton.NotifyWalletInfoChanged(this);
				}
			}
		}

		public bool IsAvailable
		{
			get
			{
				try
				{
					// The wallet file is not available if its path is blank
					// or it the file has been deleted.
					return m_sFilePath != null && m_sFilePath != "" &&
						File.Exists(m_sFilePath);
				}
				catch
				{
					return false;
				}
			}
		}


		// Public Methods

		public SubFileResult Create(string sPassword)
		{
			SubFile aSubFile = new SubFile();
			SubFileResult nResult = aSubFile.Create(m_sFilePath, 512, sPassword,
				0, Main.WALLETTYPEGUID, SubFileSecurityFlags.None, SubFileCipher.PasswordFast);
			// On success the SubFile stays open in m_aSubFile until Close; on failure it is closed
			// here so nothing is left open.
			if (nResult == SubFileResult.None)
			{
				// Keep the subfile instance opened on the wallet file.
				m_aSubFile = aSubFile;
				Main.CreateModel(aSubFile);
			}
			else
				aSubFile.Close();

			return nResult;
		}

		public SubFileResult Open(string sPassword)
		{
			SubFile aSubFile = new SubFile();
			SubFileResult nResult = aSubFile.Select(m_sFilePath);
			if (nResult == SubFileResult.None)
			{
				nResult = aSubFile.Open(sPassword);
				if (nResult == SubFileResult.None)
				{
					// Keep the subfile instance opened on the wallet file.
					m_aSubFile = aSubFile;
					// Initialize part of model by wallet subfile.
					Main.OpenModel(aSubFile);
				}
				else
					aSubFile.Close();
			}
			return nResult;
		}

		public void Close()
		{
			if (m_aSubFile != null)
			{
				Main.CloseModel(m_aSubFile);

				SubFileCloseResult nCloseResult = m_aSubFile.Close();
				// Only a close that wrote data stamps the current UTC time, and going through the
				// setter also persists it.
				if (nCloseResult == SubFileCloseResult.Written)
					ModifiedTime = DateTime.UtcNow;

				m_aSubFile = null;
			}
		}


		//
		// Cloud
		//

		public CloudFile CloudFile
		{
			get { return m_aCloudFile; }
			set { m_aCloudFile = value; }
		}

		/// <summary>
		/// LocalOnly, RemoteOnly, InSync, LocalOutdated, RemoteOutdated
		/// </summary>
		public WalletSyncState SyncState
		{
			get
			{
				WalletSyncState nSyncState = WalletSyncState.Null;

				bool fIsAvailable = this.IsAvailable;

				if (m_aCloudFile != null)
				{
					if (fIsAvailable)
					{
						DateTime tLocalModifiedTime = this.ModifiedTime;
						DateTime tCloudModifiedTime = m_aCloudFile.Modified;

						// For example, a wallet reset to DateTime.MinValue after a rename is older
						// than any remote time, which gives LocalOutdated. With no remote file and
						// no local file the state stays Null.
						if (tLocalModifiedTime < tCloudModifiedTime)
							nSyncState = WalletSyncState.LocalOutdated;
						else if (tLocalModifiedTime > tCloudModifiedTime)
							nSyncState = WalletSyncState.RemoteOutdated;
						else
							nSyncState = WalletSyncState.InSync;
					}
					else
						nSyncState = WalletSyncState.RemoteOnly;
				}
				else
				{
					if (fIsAvailable)
						nSyncState = WalletSyncState.LocalOnly;
				}
				return nSyncState;
			}
		}


		// System.Object overrides

		public override string ToString()
		{
			string sWalletName = this.WalletName;
			if (sWalletName != null)
				return sWalletName;
			else
				return "";
		}
	}
}
