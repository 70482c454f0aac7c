/*
 * Describes a kind of folder a wallet can hold: its display name, icon, object type and optional
 * schema GUID, plus its own and parent object ids once placed. GetAllFolderInfos builds the full
 * list of choices, six built-in types with localized names followed by one entry per wallet
 * schema, and WalletFolderFactory.CreateFolder accepts these infos to build folders.
 */
using System.Collections;

using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// WalletFolderInfo describes a folder.
	/// Can be either a built-in folder or a schema folder, in which case is is able to describe the schema
	/// </summary>
	public class WalletFolderInfo
	{
		public string Name;
		public string IconName;
		public WalletObjectType ObjectType;
		public string SchemaGUID;
		public bool UserSchema;
		public int OID;
		public int ParentOID;
		
		//==============
		// Construction
		//==============

		//======
		// ctor
		//======
		public WalletFolderInfo()
		{
			// A new info starts unplaced, with the invalid OID and the no-parent marker, until a
			// caller assigns real ids.
			OID = WalletModel.INVALIDOID;
			ParentOID = WalletObject.NOPARENT_OID;
		}

		//===========
		// ToString
		//===========
		public override string ToString()
		{
			string sStr = Name;
			// A null or empty name falls back to the localized generic folder label, so list
			// displays show a label rather than a blank entry.
			if (sStr == null || sStr == "")
			{
				sStr = Txt.Get("WalletFolderInfo_Folder");	// default name
			}
			return sStr;
		}
		
		//=====================
		// GetAllFolderInfos
		//=====================
		public static WalletFolderInfo[] GetAllFolderInfos(Wallet aWallet)
		{
			// Built-ins come first in a fixed order (folder, text notes, TAN lists, links,
			// pictures, files), and schema entries follow in the order GetAllSchemas yields them.
			ArrayList vaInfos = new ArrayList();

			WalletFolderInfo aInfo = null;
			// normal folder
			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get("WalletFolderInfo_Folder");
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.Folder;
			aInfo.SchemaGUID = null;
			vaInfos.Add(aInfo);
			
			// text notes
			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get("WalletFolderInfo_TextNotes");
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.TextNotes;
			aInfo.SchemaGUID = null;
			vaInfos.Add(aInfo);
			
			// TAN list
			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get("WalletFolderInfo_TanLists");
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.TanLists;
			aInfo.SchemaGUID = null;
			vaInfos.Add(aInfo);

			// URL list
			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get("WalletFolderInfo_Favorites");
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.Links;
			aInfo.SchemaGUID = null;
			vaInfos.Add(aInfo);
			
			// pictures
			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get("WalletFolderInfo_Pictures");
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.Pictures;
			aInfo.SchemaGUID = null;
			vaInfos.Add(aInfo);

			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get("WalletFolderInfo_Files");
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.Files;
			aInfo.SchemaGUID = null;
			vaInfos.Add(aInfo);
			
			// schemas
			foreach (WalletSchema aSchema in aWallet.GetAllSchemas())
			{
				// Each schema supplies its own info through GetFolderInfo rather than one
				// assembled here.
				vaInfos.Add(aSchema.GetFolderInfo());
			}
			
			// The untyped ArrayList is converted to a typed array, and with no schemas the result
			// holds exactly six entries.
			return (WalletFolderInfo[])vaInfos.ToArray(typeof(WalletFolderInfo));
		}
	}
}
