using System;
using Galvira.Csv;

namespace Galvira.SubWallet.Model
{
	public class WalletLinkFolder : WalletFolder
	{
		// Interface

		public WalletLinkFolder(Wallet aWallet, WalletFolderInfo aFolderInfo)
					: base(aWallet, aFolderInfo)
		{
		}

		public WalletLinkFolder(Wallet aWallet, CsvRecord aFolderRecord)
					: base(aWallet, aFolderRecord)
		{
		}

		protected override void OnInitTableSchema(CsvTable aCsvTable)
		{
			aCsvTable.AddColumn(WalletLinkObject.COLNAME_TARGETOID);
			aCsvTable.AddColumn(WalletLinkObject.COLNAME_TARGETVISITSTAMP);
		}

		protected override string OnGetDefaultObjectName()
		{
			return null;
		}

		protected override WalletObject OnCreateObject()
		{
			return new WalletLinkObject(this);
		}

		public bool CanLinkHere(IWalletObject aObject)
		{
			if (this.OID == WalletModel.HISTORYFOLDEROID || this.OID == WalletModel.SEARCHFOLDEROID)
			{
				// Can't make link in history or search folder
				return false;
			}
			if (aObject.ObjectType == WalletObjectType.Link)
			{
				// can't link link
				return false;
			}
			if (aObject.OID == this.OID)
			{
				// can't link to itself
				return false;
			}
			if (aObject.OID == WalletModel.ROOTFOLDEROID ||
				aObject.OID == WalletModel.HISTORYFOLDEROID || aObject.OID == WalletModel.SEARCHFOLDEROID)
			{
				// Can't link root folder, history folder, search folder
				return false;
			}

			return true;
		}

		public WalletLinkObject LinkHere(IWalletObject aObject)
		{
			if (!this.CanLinkHere(aObject))
			{
				return null;
			}

			// Create a link object in this folder
			WalletLinkObject aLinkObject = (WalletLinkObject) this.CreateObject();

			aLinkObject.TargetOID = aObject.OID;

			Objects.InsertObject(aLinkObject);
			return aLinkObject;
		}

		internal void RemoveDeadLinks()
		{
			// Look at all the link objects, and if there is no object under that OID, then delete link.
			WalletObjects aWalletObjects = this.Objects;

			int n = 0;
			while (n < aWalletObjects.Count)
			{
				WalletLinkObject aWalletLink = (WalletLinkObject) aWalletObjects[n];
				int nLinkOID = aWalletLink.TargetOID;
				if (this.Wallet.GetIObject(nLinkOID) == null)
				{
					// No target for this link, so remove it
					aWalletObjects.InternalRemoveAt(n);
				}
				else
				{
					// Next link
					n++;
				}
			}
		}

		internal int FindLeastRecentlyUsed()
		{
			int nLowestVisitStamp = Int32.MaxValue;
			int nLowestOID = WalletModel.INVALIDOID;

			foreach (WalletLinkObject aObject in Objects)
			{
				int nTargetVisitStamp = aObject.TargetVisitStamp;
				if (nTargetVisitStamp < nLowestVisitStamp)
				{
					nLowestVisitStamp = nTargetVisitStamp;
					nLowestOID = aObject.OID;
				}
			}

			return nLowestOID;
		}
	}
}
