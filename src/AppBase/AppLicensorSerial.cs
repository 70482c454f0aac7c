using System;
using System.Text;

using Galvira.Util;

namespace Galvira.AppBase
{
	internal class AppLicensorSerial : IAppLicensor
	{
		// Static fields

		private const int LICENSEKEYLENGTH = 20;

		// Instance fields

		byte[]  m_vbSalt;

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
			//
			// Copy 4-byte salt to byte array
			//

			uint    nSalt = uint.Parse(sSalt);

			m_vbSalt = BitConverter.GetBytes(nSalt);
		}

		AppLicenseCheckResult IAppLicensor.CheckLicenseKey(string sLicenseOwner, string sLicenseKey)
		{
			try
			{
				//
				// Ignore all chars except [0-9]
				//

				sLicenseKey = _PackLicenseKey(sLicenseKey);

				//
				// Check length
				//

				if (sLicenseKey.Length < LICENSEKEYLENGTH)
				{
					return AppLicenseCheckResult.LicenseKeyTooShort;
				}

				if (sLicenseKey.Length > LICENSEKEYLENGTH)
				{
					return AppLicenseCheckResult.LicenseKeyTooLong;
				}

				//
				// Convert license key (decimal string) to binary vector
				//

				byte[]  vbLicenseKey = BitConverter.GetBytes(ulong.Parse(sLicenseKey));

				//
				// Check check sum
				//

				byte	bCheckSum = 0;

				for (int i = 0 ; i < 8 ; i++)
				{
					bCheckSum ^= vbLicenseKey[i];
				}

				if (bCheckSum != 0)
				{
					return AppLicenseCheckResult.LicenseKeyBadCheckSum;
				}

				//
				// Check major salt
				//

				if (vbLicenseKey[6] != m_vbSalt[0])
				{
					return AppLicenseCheckResult.LicenseKeyWrongSalt;
				}

				//
				// Is owner a part of this license? 
				//

				if (vbLicenseKey[3] == 0)
				{
					return AppLicenseCheckResult.LicenseKeyWrongOwner;
				}

				//
				// Verify key hash
				//

				Hash	aHash = new Hash();

				aHash.HashCore(m_vbSalt);
				aHash.HashCore(vbLicenseKey, 0, 4);
				byte[]  vbHashCode = aHash.HashFinal();

				if (vbLicenseKey[4] != vbHashCode[0] || vbLicenseKey[5] != vbHashCode[1])
				{
					return AppLicenseCheckResult.LicenseKeyWrong;
				}
			}
			catch
			{
				return AppLicenseCheckResult.LicenseKeyWrong;
			}

			//
			// If we passed the above checks, then license key must be ok
			//

			return AppLicenseCheckResult.OK;
		}

		string IAppLicensor.FormatLicenseKey(string sLicenseKey)
		{
			if (sLicenseKey == null)
			{
				return null;
			}

			//
			// Ignore all chars except [0-9]
			//

			sLicenseKey = _PackLicenseKey(sLicenseKey);

			//
			// Now insert separator chars every 4 licence key digits
			//

			StringBuilder	sb = new StringBuilder();

			for (int i = 0 ; i < sLicenseKey.Length ; i += 4)
			{
				if (sb.Length > 0)
				{
					sb.Append('-');
				}

				if (i + 4 < sLicenseKey.Length)
				{
					sb.Append(sLicenseKey.Substring(i, 4));
				}
				else
				{
					sb.Append(sLicenseKey.Substring(i));
				}
			}

			return sb.ToString();
		}

		//-----------------------------------------------------------------------------
		//  Implementation vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv
		//-----------------------------------------------------------------------------

		/// <summary>
		/// Pack license key.
		/// Strip all chars that are not [0-9].
		/// </summary>

		private string _PackLicenseKey(string sLicenseKey)
		{
			sLicenseKey = sLicenseKey.Trim();

			StringBuilder   sb = new StringBuilder(LICENSEKEYLENGTH);

			for (int i = 0 ; i < sLicenseKey.Length ; i++)
			{
				char	c = sLicenseKey[i];

				if (c >= '0' && c <= '9')
				{
					sb.Append(c);
				}
			}

			return sb.ToString();
		}
	}
}
