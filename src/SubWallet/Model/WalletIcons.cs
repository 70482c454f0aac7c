/*
 * Supplies icon file names for wallet object types and a fixed icon size of 32 by 32 pixels. Every
 * member is static, so callers need no instance.
 */
using System;

namespace Galvira.SubWallet.Model
{
	public class WalletIcons : IDisposable
	{
		// Constants

		internal const string ICONNAME_WALLET = "Wallet.ico";
		internal const string ICONNAME_FOLDER = "Folder.ico";
		internal const string ICONNAME_TABLE = "Table.ico";
		internal const string ICONNAME_RECORD = "Record.ico";
		internal const string ICONNAME_TANLISTS = "TanLists.ico";
		internal const string ICONNAME_TANLIST = "TanList.ico";
		internal const string ICONNAME_NOTES = "Notes.ico";
		internal const string ICONNAME_NOTE = "Note.ico";
		internal const string ICONNAME_PICTURES = "Pictures.ico";
		internal const string ICONNAME_PICTURE = "Picture.ico";
		internal const string ICONNAME_FILES = "Files.ico";
		internal const string ICONNAME_FILE = "File.ico";
		internal const string ICONNAME_FAVORITES = "Favorites.ico";
		internal const string ICONNAME_HISTORY = "History.ico";
		internal const string ICONNAME_SEARCH = "Search.ico";
		internal const string ICONNAME_SHORTCUT = "Shortcut.ico";
		internal const string ICONNAME_PASSWORDS = "Passwords.ico";
		internal const string ICONNAME_PASSWORD = "Password.ico";

		// Fields

		private static int g_nIconWidth;
		private static int g_nIconHeight;

		// Interface

		static WalletIcons()
		{
			// The size is set only here and has no setters, so it stays 32 by 32.
			g_nIconWidth  = 32;
			g_nIconHeight = 32;
		}

		/// <summary>
		/// Holds no resources, so Dispose does nothing.
		/// </summary>
		public void Dispose()
		{
		}

		public static int IconWidth
		{
			get  { return g_nIconWidth;  }
		}

		public static int IconHeight
		{
			get  { return g_nIconHeight;  }
		}

		/// <summary>
		/// Maps a type to its default icon name. Link shares the Record icon, and any type not
		/// listed falls back to the Folder icon.
		/// </summary>
		public static string GetDefaultIconName(WalletObjectType nType)
		{
			switch (nType)
			{
				case WalletObjectType.Folder:
					return ICONNAME_FOLDER;
				case WalletObjectType.Table:
					return ICONNAME_TABLE;
				case WalletObjectType.Record:
					return ICONNAME_RECORD;
				case WalletObjectType.TanLists:
					return ICONNAME_TANLISTS;
				case WalletObjectType.TanList:
					return ICONNAME_TANLIST;
				case WalletObjectType.TextNotes:
					return ICONNAME_NOTES;
				case WalletObjectType.TextNote:
					return ICONNAME_NOTE;
				case WalletObjectType.Pictures:
					return ICONNAME_PICTURES;
				case WalletObjectType.Picture:
					return ICONNAME_PICTURE;
				case WalletObjectType.Files:
					return ICONNAME_FILES;
				case WalletObjectType.File:
					return ICONNAME_FILE;
				case WalletObjectType.Links:
					return ICONNAME_FAVORITES;
				case WalletObjectType.Link:
					return ICONNAME_RECORD;
				default:
					return ICONNAME_FOLDER;
			}
		}
	}
}
