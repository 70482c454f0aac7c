/*
 * Holds a sync type fixed at construction, plus a remote file name and modification time that
 * callers set later; both stay null or default until assigned.
 */
using System;

namespace Galvira
{
	internal sealed class WalletSyncInfo
	{
		private WalletSyncType m_nSyncType;
		private string m_sRemoteFileName;
		private DateTime m_tRemoteModifiedTime;


		public WalletSyncInfo(WalletSyncType nSyncType)
		{
			m_nSyncType = nSyncType;
		}


		internal WalletSyncType SyncType
		{
			get { return m_nSyncType; }
		}

		internal string RemoteFileName
		{
			get { return m_sRemoteFileName; }
			set { m_sRemoteFileName = value; }
		}

		internal DateTime RemoteModifiedTime
		{
			get { return m_tRemoteModifiedTime; }
			set { m_tRemoteModifiedTime = value; }
		}
	}
}
