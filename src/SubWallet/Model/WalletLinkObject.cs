using System;
using System.IO;
using Galvira.Csv;
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	public class WalletLinkObject : WalletObject
	{
		internal const string COLNAME_TARGETOID        = "TargetOID";
		internal const string COLNAME_TARGETVISITSTAMP = "TargetVisitStamp";

		// Fields

		private IWalletObject m_aLinkTarget;

		// Interface

		public WalletLinkObject(WalletLinkFolder aFolder)
					: base(aFolder, WalletObjectType.Link)
		{
		}

		public int TargetOID
		{
			get
			{
				return Txt.TryParseInt32(this[COLNAME_TARGETOID], WalletModel.INVALIDOID);
			}
			set
			{
				this[COLNAME_TARGETOID] = value.ToString();
				m_aLinkTarget = null; // Force new look-up of target in hash table
			}
		}

		public IWalletObject LinkTarget
		{
			get
			{
				if (m_aLinkTarget == null)
				{
					// Look-up the target of this link in the wallet's objects hash table
					int nTargetOID = this.TargetOID;
					if (nTargetOID != WalletModel.INVALIDOID)
					{
						m_aLinkTarget = this.Folder.Wallet.GetIObject(nTargetOID);
					}
				}

				return m_aLinkTarget;
			}
		}

		// WalletObject overrides
		
		public override string Name
		{
			get
			{
				if (base.Name != null && base.Name != "")
				{
					// If user has set a name for the link object itself, use it
					return base.Name;
				}
				else if (this.LinkTarget != null)
				{
					return LinkTarget.Name;
				}
				else
				{
					return String.Empty;
				}
			}
			set
			{
				base.Name = value;
			}
		}

		public override string IconName
		{
			get
			{
				if (base.IconName != null && base.IconName != "")
				{
					// If the link object itself has an icon, use it
					return base.IconName;
				}
				else if (this.LinkTarget != null)
				{
					// use target object's icon
					string sIconName = LinkTarget.IconName;
					if (sIconName == null || sIconName == "")
					{
						// target has no icon, use default icon based on type
						sIconName = WalletIcons.GetDefaultIconName(LinkTarget.ObjectType);
					}
					return sIconName;
				}
				else
				{
					return String.Empty;
				}
			}
		}

		public override string Notes
		{
			get
			{
				if (base.Notes != null && base.Notes != "")
				{
					// If user has set a note for the link itself, display it
					return base.Notes;
				}
				else if (this.LinkTarget != null)
				{
					// otherwise get the link target's note (i.e. the notes of the item pointed to)
					return LinkTarget.Notes;
				}
				else
				{
					return String.Empty;
				}
			}
			set
			{
				base.Notes = value;
			}
		}

		public override void ExportHTML(TextWriter aWriter)
		{
		}

		public override WalletPreviewItem[] GetPreviewItems()
		{
			// Use the target's preview items
			if (this.LinkTarget != null)
			{
				return this.m_aLinkTarget.GetPreviewItems();
			}
			else
			{
				return null;
			}
		}

		internal override void OnInitDefault()
		{
			this.Visit();
		}

		internal override bool OnCopyHere(WalletObject aFromObject)
		{
			this[COLNAME_TARGETOID]        = aFromObject[COLNAME_TARGETOID];
			this[COLNAME_TARGETVISITSTAMP] = aFromObject[COLNAME_TARGETVISITSTAMP];

			return true;
		}

		internal int TargetVisitStamp
		{
			get  { return Txt.TryParseInt32(this[COLNAME_TARGETVISITSTAMP], 0);  }
		}

		internal void Visit()
		{
			int nTimeStamp = WalletModel.GenerateTimeStamp();
			this.SetValueWithoutSaving(COLNAME_TARGETVISITSTAMP, nTimeStamp.ToString());
		}
	}
}
