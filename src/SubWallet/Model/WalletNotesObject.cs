/*
 * A wallet object fixed to the TextNote type and built around its owning WalletNotesFolder.
 */
using Galvira.Csv;

namespace Galvira.SubWallet.Model
{
	public class WalletNotesObject : WalletObject
	{
		// Interface

		internal WalletNotesObject(WalletNotesFolder aFolder)
					: base(aFolder, WalletObjectType.TextNote)
		{
		}
	}
}
