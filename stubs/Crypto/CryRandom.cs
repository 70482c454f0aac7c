// Replacement for the Crypto library, which is not in this repository: cryptographic random
// bytes from .NET's RandomNumberGenerator.
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	public static class CryRandom
	{
		static readonly RandomNumberGenerator g_aRng = RandomNumberGenerator.Create();

		public static void FillRandomBytes(byte[] vData, int nOffset, int nCount)
		{
			g_aRng.GetBytes(vData, nOffset, nCount);
		}
	}
}
