using System.IO;

using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// Enumerated field case.
	/// </summary>

	public enum WalletFieldCase
	{
		/// <summary>
		/// Normal field case. The field remains unchanged.
		/// </summary>

		Normal,

		/// <summary>
		/// Upper case letters.
		/// </summary>

		UpperCase,

		/// <summary>
		/// Lower case letters.
		/// </summary>

		LowerCase,

		/// <summary>
		/// Title case, each word begins with a capital letter, the rest of the world is lower case.
		/// </summary>

		TitleCase,

		/// <summary>
		/// Sentence case, the first world begins with a capital letter, the rest is lower case.
		/// </summary>

		SentenceCase,
	}

	/// <summary>
	/// Represents a wallet object interface.
	/// </summary>

	public interface IWalletObject
	{
		/// <summary>
		/// Gets the object type.
		/// </summary>

		WalletObjectType ObjectType { get ; }

		/// <summary>
		/// Gets the unique object ID.
		/// </summary>

		int OID { get ; }

		/// <summary>
		/// Gets the update stamp.
		/// </summary>

		int UpdateStamp { get ; }

		/// <summary>
		/// Gets or sets the object name.
		/// </summary>

		string Name { get ; set ; }

		/// <summary>
		/// Gets or sets the icon name.
		/// </summary>

		string IconName { get ; set ; }

		/// <summary>
		/// Gets or sets notes.
		/// </summary>

		string Notes { get ; set ; }

		/// <summary>
		/// Exports a wallet object to a given HTML document.
		/// </summary>
		/// <param name="aWriter">HTML test writer.</param>

		void ExportHTML(TextWriter aWriter);

		/// <summary>
		/// Gets a preview item array.
		/// </summary>

		WalletPreviewItem[] GetPreviewItems();
	}
}
