/*
 * Orders wallet objects by OID and accepts either an IWalletObject or a boxed int on each side.
 * This lets a list sorted by OID be binary-searched with an OID key. For example, OID 5 against
 * key 9 gives -4.
 */
using System.Collections;

namespace Galvira.SubWallet.Model
{
	internal sealed class WalletObjectComparer : IComparer
	{
		// Constants

		public static WalletObjectComparer Comparer = new WalletObjectComparer();

		// Interface

		public int Compare(object x, object y)
		{
			IWalletObject aObject = x as IWalletObject;
			int nOID1;
			if (aObject != null)
			{
				nOID1 = aObject.OID;
			}
			else
			{
				nOID1 = (int) x;
			}
			
			aObject = y as IWalletObject;
			int nOID2;
			if (aObject != null)
			{
				nOID2 = aObject.OID;
			}
			else
			{
				nOID2 = (int) y;
			}

			return nOID1 - nOID2;
		}
	}
}
