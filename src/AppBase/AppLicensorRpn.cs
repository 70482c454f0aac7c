/*
 * Checks a license key that is a five-digit decimal number computed from the owner name and a
 * salt. Init decodes the salt once into m_nSalt, and CheckLicenseKey recomputes the expected
 * number from the owner and compares its zero-padded text exactly. FormatLicenseKey turns user
 * input into that same five-digit form.
 */
using System;

namespace Galvira.AppBase
{
	internal class AppLicensorRpn : IAppLicensor
	{
		// Instance fields

		ushort  m_nSalt;

		//
		// Inteface IAppLicensor
		//

		bool IAppLicensor.LicenseOwnerKeyRequired
		{
			get
			{
				return true;
			}
		}

		void IAppLicensor.Init(string sSalt)
		{
			m_nSalt = _DecodeRpnSalt(sSalt);
		}

		AppLicenseCheckResult IAppLicensor.CheckLicenseKey(string sLicenseOwner, string sLicenseKey)
		{
			ushort  nRpnKey = _ComputeRpnKey(sLicenseOwner, m_nSalt);

			// D5 pads to five digits, so 42 becomes "00042"; a ushort never exceeds 65535, so the
			// result is always exactly five characters.
			string  sKey = string.Format("{0:D5}", nRpnKey);

			// This is an exact string comparison, so a key with spaces or fewer digits fails
			// unless it was first normalized with FormatLicenseKey.
			if (sKey != sLicenseKey)
			{
				return AppLicenseCheckResult.LicenseKeyWrong;
			}

			return AppLicenseCheckResult.OK;
		}

		string IAppLicensor.FormatLicenseKey(string sLicenseKey)
		{
			string  sFormatted;

			try
			{
				ushort  nRpnKey = ushort.Parse(sLicenseKey.Trim());

				sFormatted = string.Format("{0:D5}", nRpnKey);
			}
			catch
			{
				// Any parse failure returns null, including null input, non-digit text, or a value
				// above 65535.
				return null;
			}

			return sFormatted;
		}

		//-----------------------------------------------------------------------------
		//  Implementation vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv
		//-----------------------------------------------------------------------------

		private static ushort _ComputeRpnKey(string sOwnerName, ushort nSalt)
		{
			ushort  nRpnKey = 0;

			if (sOwnerName.Length > 10)
			{
				// Names longer than 10 characters are reduced to their first 5 and last 5
				// characters, so "ABCDEFGHIJKL" becomes "ABCDEHIJKL".
				sOwnerName = sOwnerName.Substring(0, 5) + sOwnerName.Substring(sOwnerName.Length - 5);
			}

			for (int i = 0 ; i < sOwnerName.Length ; i++)
			{
				ushort  x = (ushort)sOwnerName[i];

				// Setting bit 0x20 maps ASCII capitals to lowercase ('A' 0x41 becomes 'a' 0x61),
				// so the letter case of the owner name does not change the key.
				x |= 0x0020;
				// The product is truncated to 16 bits by the ushort cast.
				x = (ushort)(x * 17333);

				// Each shift drops the top bit, so characters fold into the 16-bit value in order
				// and the result depends on that order.
				nRpnKey <<= 1;
				nRpnKey ^= nSalt;
				nRpnKey ^= x;
			}

			return nRpnKey;
		}

		private static ushort _DecodeRpnSalt(string sRpnSalt)
		{
			byte[]  vb;

			vb = Convert.FromBase64String(sRpnSalt);
			// Only the first two decoded bytes are used, high byte first; input decoding to fewer
			// than two bytes throws.
			ushort SALT = (ushort)((vb[0] << 8) + vb[1]);
			ushort nRpnSalt = (ushort)(SALT ^ 22844);

			return nRpnSalt;
		}
	}
}
