/*
 * Maps a folder's object type to the matching WalletFolder subclass, building it either from a
 * WalletFolderInfo or from a CSV record. Both overloads return null for picture and file folders
 * and for any type they don't list, so callers must handle a null result.
 */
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
			WalletFolder aFolder = null;
			
			switch (aFolderInfo.ObjectType)
			{
			case WalletObjectType.Folder:
				aFolder = new WalletFolder(aWallet, aFolderInfo);
				break;
			case WalletObjectType.Table:
				aFolder = new WalletRecordFolder(aWallet, aFolderInfo);
				break;
			case WalletObjectType.TextNotes:
				aFolder = new WalletNotesFolder(aWallet, aFolderInfo);
				break;
			case WalletObjectType.Links:
				aFolder = new WalletLinkFolder(aWallet, aFolderInfo);
				break;
			// TAN lists, pictures and files get no folder object here; the early return hands back
			// the still-null aFolder.
			case WalletObjectType.TanLists:
			case WalletObjectType.Pictures:
			case WalletObjectType.Files:
				return aFolder;
			}
			
			return aFolder;
		}

		//============
		// CreateFolder
		//============
		internal static WalletFolder CreateFolder(Wallet aWallet, CsvRecord aFolderRecord)
		{
			WalletFolder aFolder = null;
			
			// The type code is read from column index 4 of the record and passed with 0 as the
			// fallback to Txt.TryParseInt32 before the cast.
			WalletObjectType nObjectType = (WalletObjectType)Txt.TryParseInt32(aFolderRecord[4], 0);
			switch (nObjectType)
			{
				case WalletObjectType.Folder:
				// Code 1 is built the same way as a plain folder.
				case (WalletObjectType)1:
					aFolder = new WalletFolder(aWallet, aFolderRecord);
					break;
				case WalletObjectType.Table:
					aFolder = new WalletRecordFolder(aWallet, aFolderRecord);
					break;
				case WalletObjectType.TextNotes:
					aFolder = new WalletNotesFolder(aWallet, aFolderRecord);
					break;
				case WalletObjectType.Links:
					aFolder = new WalletLinkFolder(aWallet, aFolderRecord);
					break;
				// TanLists has no case in this overload, so it also ends at the final null return.
				case WalletObjectType.Pictures:
				case WalletObjectType.Files:
                    return aFolder;
			}
			
			return aFolder;
		}
	}
}
