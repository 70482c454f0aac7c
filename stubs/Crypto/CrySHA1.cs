// Replacement for the Crypto library, which is not in this repository: SHA-1 over the data given
// to HashCore, from .NET's SHA1.
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	public class CrySHA1
	{
		private SHA1 m_aSha1 = SHA1.Create();

		public void HashCore(byte[] vData, int nOffset, int nCount)
		{
			m_aSha1.TransformBlock(vData, nOffset, nCount, null, 0);
		}

		public byte[] HashFinal()
		{
			m_aSha1.TransformFinalBlock(new byte[0], 0, 0);
			return m_aSha1.Hash;
		}
	}
}
