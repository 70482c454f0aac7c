/*
 * A folder whose new objects are text notes: OnCreateObject builds WalletNotesObject instances,
 * and OnGetDefaultObjectName returns a name looked up from Txt by key.
 */
using Galvira.Util;
using Galvira.Csv;

namespace Galvira.SubWallet.Model
{
	public class WalletNotesFolder : WalletFolder
	{
		// Interface

		public WalletNotesFolder(Wallet aWallet, WalletFolderInfo aFolderInfo)
					: base(aWallet, aFolderInfo)
		{
		}

		public WalletNotesFolder(Wallet aWallet, CsvRecord aFolderRecord)
					: base(aWallet, aFolderRecord)
		{
		}

		protected override string OnGetDefaultObjectName()
		{
			return Txt.Get("WalletNotesFolder_DefaultTextNoteName");
		}

		protected override WalletObject OnCreateObject()
		{
			return new WalletNotesObject(this);
		}
	}
}
