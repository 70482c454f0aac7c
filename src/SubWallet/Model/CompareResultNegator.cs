using System;
using System.Collections.Generic;
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// Class used to invert the sort order of another comparer.
	/// </summary>
	public class CompareResultNegator : System.Collections.IComparer
	{
		private System.Collections.IComparer m_aComparer;

		public CompareResultNegator(System.Collections.IComparer aComparer)
		{
			if (aComparer == null)
				throw new ArgumentNullException();

			m_aComparer = aComparer;
		}

		int System.Collections.IComparer.Compare(object x, object y)
		{
			return m_aComparer.Compare(y, x);
		}
	}
}
