using System;

namespace Galvira.AppBase
{
	/// <summary>
	/// Licensor named "Plus" in a license policy: it accepts no license key.
	/// </summary>
	internal class AppLicensorPlus : IAppLicensor
	{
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
		}

		AppLicenseCheckResult IAppLicensor.CheckLicenseKey(string sLicenseOwner, string sLicenseKey)
		{
			return AppLicenseCheckResult.LicenseKeyWrong;
		}

		string IAppLicensor.FormatLicenseKey(string sLicenseKey)
		{
			return null;
		}
	}
}
