/*
 * Orders wallet objects by name, ignoring case. It takes an IWalletObject's Name, or ToString for
 * any other value, so objects can be compared with a plain string. For example, "apple" and
 * "APPLE" compare as 0.
 */
using System;
using System.Collections;

namespace Galvira.SubWallet.Model
{
	internal sealed class WalletObjectNameComparer : IComparer
	{
		// Constants

		public static WalletObjectNameComparer Comparer = new WalletObjectNameComparer();

		// Interface

		public int Compare(object x, object y)
		{
			IWalletObject aObject = x as IWalletObject;
			string sName1;
			if (aObject != null)
			{
				sName1 = aObject.Name;
			}
			else
			{
				sName1 = x.ToString();
			}
			
			aObject = y as IWalletObject;
			string sName2;
			if (aObject != null)
			{
				sName2 = aObject.Name;
			}
			else
			{
				sName2 = y.ToString();
			}

			return String.Compare(sName1, sName2, true /*ignoreCase*/);
		}
	}
}
