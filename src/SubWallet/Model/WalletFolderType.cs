namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// Reserved OIDs of special folders, whose parent is the root folder.
	/// </summary>
	public enum WalletFolderType
	{
		RootFolder = WalletFolder.ROOTFOLDER_OID,
		Trash = 3,
		MasterFolder = 4
	}
}
