/*
 * Declares the licensing types: combinable license-state flags, the policy kinds, the outcomes of
 * a key check, and the key-checker interface, whose Init must supply the salt before keys are
 * checked or formatted.
 */
using System;

using Galvira;
using Galvira.Util;

using Microsoft.Win32;
using System.Windows.Forms;

namespace Galvira.AppBase
{
	/// <summary>
	/// Each member from TrialPeriod to Shareware is a distinct bit, so several states can be held
	/// in one value.
	/// </summary>
	[Flags]
	internal enum AppLicenseStatus
	{
		Unknown         =  0b_0000,
		TrialPeriod     =  0b_0001,
		LicenseOwner    =  0b_0010,
		LicenseKey      =  0b_0100,
		Licensed        =  0b_1000,
		Expired         = 0b_10000,
		Shareware       =0b_100000,

		/// <summary>
		/// 0b_101001 is 41, which is TrialPeriod (1) plus Licensed (8) plus Shareware (32).
		/// </summary>
		GrantAccess     =      0b_101001,
	}

	internal enum AppLicensePolicyType
	{
		Unknown,
		Trialware,
		Full,
		Shareware,
		Licenseware,
	}

	internal enum AppLicenseCheckResult
	{
		OK,
		LicenseKeyRequired,
		LicenseOwnerRequired,
		LicenseKeyTooShort,
		LicenseKeyTooLong,
		LicenseKeyBadCheckSum,
		LicenseKeyWrongSalt,
		LicenseKeyWrongOwner,
		LicenseKeyWrong,
		LicenseKeyExpired,
	}

	//-------------------------------------------------------------------------

	internal interface IAppLicensor
	{
		bool LicenseOwnerKeyRequired
		{
			get;
		}

		void Init(string sSalt);
		AppLicenseCheckResult CheckLicenseKey(string sLicenseOwner, string sLicenseKey);
		string FormatLicenseKey(string sLicenseKey);
	}
}
