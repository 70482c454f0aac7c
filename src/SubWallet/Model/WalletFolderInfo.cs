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
			OID = WalletModel.INVALIDOID;
			ParentOID = WalletObject.NOPARENT_OID;
		}

		//===========
		// ToString
		//===========
		public override string ToString()
		{
			string sStr = Name;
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
			ArrayList sArray = new ArrayList();

			WalletFolderInfo sInfo = null;
			// normal folder
			sInfo = new WalletFolderInfo();
			sInfo.Name = Txt.Get("WalletFolderInfo_Folder");
			sInfo.IconName = null;
			sInfo.ObjectType = WalletObjectType.Folder;
			sInfo.SchemaGUID = null;
			sArray.Add(sInfo);
			
			// text notes
			sInfo = new WalletFolderInfo();
			sInfo.Name = Txt.Get("WalletFolderInfo_TextNotes");
			sInfo.IconName = null;
			sInfo.ObjectType = WalletObjectType.TextNotes;
			sInfo.SchemaGUID = null;
			sArray.Add(sInfo);
			
			// TAN list
			sInfo = new WalletFolderInfo();
			sInfo.Name = Txt.Get("WalletFolderInfo_TanLists");
			sInfo.IconName = null;
			sInfo.ObjectType = WalletObjectType.TanLists;
			sInfo.SchemaGUID = null;
			sArray.Add(sInfo);

			// URL list
			sInfo = new WalletFolderInfo();
			sInfo.Name = Txt.Get("WalletFolderInfo_Favorites");
			sInfo.IconName = null;
			sInfo.ObjectType = WalletObjectType.Links;
			sInfo.SchemaGUID = null;
			sArray.Add(sInfo);
			
			// pictures
			sInfo = new WalletFolderInfo();
			sInfo.Name = Txt.Get("WalletFolderInfo_Pictures");
			sInfo.IconName = null;
			sInfo.ObjectType = WalletObjectType.Pictures;
			sInfo.SchemaGUID = null;
			sArray.Add(sInfo);

			sInfo = new WalletFolderInfo();
			sInfo.Name = Txt.Get("WalletFolderInfo_Files");
			sInfo.IconName = null;
			sInfo.ObjectType = WalletObjectType.Files;
			sInfo.SchemaGUID = null;
			sArray.Add(sInfo);
			
			// schemas
			foreach (WalletSchema sSchema in aWallet.GetAllSchemas())
			{
				sArray.Add(sSchema.GetFolderInfo());
			}
			
			return (WalletFolderInfo[])sArray.ToArray(typeof(WalletFolderInfo));
		}
	}
}
