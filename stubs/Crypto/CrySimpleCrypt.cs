// Replacement for the Crypto library, which is not in this repository: a password-keyed string
// cipher. Encrypt gives Base64 of IV, AES-256-CBC of the UTF-8 text and an HMAC-SHA256 over both;
// Decrypt throws a CryptographicException when the password is wrong or the text damaged.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Galvira.Crypto
{
	public class CrySimpleCrypt
	{
		static readonly byte[] SALT = Encoding.ASCII.GetBytes("CrySimpleCrypt.1");

		private byte[] m_vKeys;		// 32 bytes AES key, 32 bytes HMAC key

		public void SetPassword(string sPassword)
		{
			using (Rfc2898DeriveBytes aKdf = new Rfc2898DeriveBytes(
				Encoding.UTF8.GetBytes(sPassword ?? ""), SALT, 10000, HashAlgorithmName.SHA256))
			{
				m_vKeys = aKdf.GetBytes(64);
			}
		}

		public string Encrypt(string sText)
		{
			byte[] vIV = new byte[16];
			CryRandom.FillRandomBytes(vIV, 0, 16);
			byte[] vPlain = Encoding.UTF8.GetBytes(sText);
			byte[] vCipher;
			using (Aes aAes = Aes.Create())
			using (ICryptoTransform aEncryptor = aAes.CreateEncryptor(m_vKeys.Take(32).ToArray(), vIV))
			{
				vCipher = vIV.Concat(aEncryptor.TransformFinalBlock(vPlain, 0, vPlain.Length)).ToArray();
			}
			return Convert.ToBase64String(vCipher.Concat(_Mac(vCipher, vCipher.Length)).ToArray());
		}

		public string Decrypt(string sText)
		{
			byte[] vData = Convert.FromBase64String(sText);
			int nLength = vData.Length - 32;
			if (nLength < 32 || !_Mac(vData, nLength).SequenceEqual(vData.Skip(nLength)))
				throw new CryptographicException("Wrong password or damaged text.");
			using (Aes aAes = Aes.Create())
			using (ICryptoTransform aDecryptor = aAes.CreateDecryptor(m_vKeys.Take(32).ToArray(), vData.Take(16).ToArray()))
			{
				return Encoding.UTF8.GetString(aDecryptor.TransformFinalBlock(vData, 16, nLength - 16));
			}
		}

		private byte[] _Mac(byte[] vData, int nCount)
		{
			using (HMACSHA256 aHmac = new HMACSHA256(m_vKeys.Skip(32).ToArray()))
			{
				return aHmac.ComputeHash(vData, 0, nCount);
			}
		}
	}
}
