using Galvira.Util;
using Galvira.Csv;

namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// WalletFolderFactory is a factory for WalletFolder subtypes
	/// </summary>
	internal class WalletFolderFactory
	{
		//============
		// CreateFolder
		//============
		internal static WalletFolder CreateFolder(Wallet aWallet, WalletFolderInfo aFolderInfo)
		{
			WalletFolder sWalletFolder = null;
			
			switch (aFolderInfo.ObjectType)
			{
			case WalletObjectType.Folder:
				sWalletFolder = new WalletFolder(aWallet, aFolderInfo);
				break;
			case WalletObjectType.Table:
				sWalletFolder = new WalletRecordFolder(aWallet, aFolderInfo);
				break;
			case WalletObjectType.TextNotes:
				sWalletFolder = new WalletNotesFolder(aWallet, aFolderInfo);
				break;
			case WalletObjectType.Links:
				sWalletFolder = new WalletLinkFolder(aWallet, aFolderInfo);
				break;
			case WalletObjectType.TanLists:
			case WalletObjectType.Pictures:
			case WalletObjectType.Files:
				return sWalletFolder;
			}
			
			return sWalletFolder;
		}

		//============
		// CreateFolder
		//============
		internal static WalletFolder CreateFolder(Wallet aWallet, CsvRecord aFolderRecord)
		{
			WalletFolder sWalletFolder = null;
			
			WalletObjectType sType = (WalletObjectType)Txt.TryParseInt32(aFolderRecord[4], 0);
			switch (sType)
			{
				case WalletObjectType.Folder:
				case (WalletObjectType)1:
					sWalletFolder = new WalletFolder(aWallet, aFolderRecord);
					break;
				case WalletObjectType.Table:
					sWalletFolder = new WalletRecordFolder(aWallet, aFolderRecord);
					break;
				case WalletObjectType.TextNotes:
					sWalletFolder = new WalletNotesFolder(aWallet, aFolderRecord);
					break;
				case WalletObjectType.Links:
					sWalletFolder = new WalletLinkFolder(aWallet, aFolderRecord);
					break;
				case WalletObjectType.Pictures:
				case WalletObjectType.Files:
                    return sWalletFolder;
			}
			
			return sWalletFolder;
		}
	}
}
