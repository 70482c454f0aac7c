/*
 * Decides what the running program may do under a license policy read from a hashed XML file. It
 * combines the policy type, an optional expiry date, a trial period counted from a stored
 * first-run date, a stored owner and key checked by pluggable licensors, and a status cached from
 * an optional online service. LoadPolicyXml must succeed before a real policy and its licensors
 * replace the empty defaults set by the constructor. GetLicenseStatus builds a flag set that
 * IsLicensed, IsExpired, GrantAccess and GrantFeature test. The first-run date and the service
 * result persist through AppSettings as Base64 text of XOR-masked tick counts.
 */
using System;
using System.IO;

using Galvira.Util;

namespace Galvira.AppBase
{
	/// <summary>
	/// Application license management, including Trialware handling.
	/// </summary>
	internal sealed class AppLicense
	{
		//------------------------------------------------------------------------------------------
		// Public members
		//------------------------------------------------------------------------------------------

		public DateTime			Welcome
								{
									get
									{
										// Reading Welcome or NewWelcome on a fresh profile creates
										// the first-run date and writes it to settings as a side
										// effect.
										if ( !m_fHaveWelcomeDate ) _InitWelcome();
										return m_tWelcomeDate;
									}
								}

		public bool				NewWelcome
								{
									get
									{
										if ( !m_fHaveWelcomeDate ) _InitWelcome();
										return m_fNewWelcome;
									}
								}

		public string			TargetName
								{
									get { return m_sTargetName; }
								}

		public Version			TargetVersion
								{
									get { return m_aTargetVersion; }
								}

		public string			LicenseInfo
								{
									get { return m_aPolicy.LicenseInfo; }
								}

		public AppLicensePolicyType		PolicyType
								{
									get { return m_aPolicy.PolicyType; }
								}

		public int				TrialDays
								{
									get { return m_aPolicy.TrialDays; }
								}

		public DateTime			ExpiryDate
								{
									get { return m_aPolicy.ExpiryDate; }
								}

		public bool				IsExpired
								{
									// Each of these flag properties recomputes the whole status,
									// licensor check included, so code needing several flags can
									// call GetLicenseStatus once and test its bits.
									get { return (GetLicenseStatus() & AppLicenseStatus.Expired) != 0; }
								}

		public bool				WillExpire
								{
									// ExpiryDate stays DateTime.MaxValue unless the policy file
									// supplies one, so this is true only when the policy sets an
									// expiry.
									get { return m_aPolicy.ExpiryDate < DateTime.MaxValue; }
								}

		public string			AdURL
								{
									get { return m_aPolicy.AdURL; }
								}

		public bool				LicenseOwnerKeyRequired
								{
									get
									{
										foreach ( IAppLicensor aLicensor in m_vLicensors ) {
											// True if any loaded licensor needs both values; with
											// no licensors loaded it is false.
											if ( aLicensor.LicenseOwnerKeyRequired ) return true;
										}
										return false;
									}
								}

		public bool				IsLicensed
								{
									get { return (GetLicenseStatus() & AppLicenseStatus.Licensed) != 0; }
								}

		public bool				GrantAccess
								{
									get { return (GetLicenseStatus() & AppLicenseStatus.GrantAccess) != 0; }
								}

		public bool				GrantFeature(string sFeature)
								{
									AppLicenseFeature aLicenseFeature = m_aPolicy.FindFeature(sFeature);

									if ( aLicenseFeature == null ) return false; // not found

									// The feature's LicenseStatus text is parsed as the integer
									// value of the status flags; int.Parse throws on non-numeric
									// text.
									AppLicenseStatus nFeatureLicenseStatus = (AppLicenseStatus)int.Parse(aLicenseFeature.LicenseStatus);

									if ( nFeatureLicenseStatus == AppLicenseStatus.Unknown ) return true; // Feature always granted

									// Granted when any of the feature's flags is in the current
									// status; e.g. a feature listing Licensed and TrialPeriod is
									// granted during the trial or after licensing, but not once
									// expiry has cleared both.
									return (nFeatureLicenseStatus & GetLicenseStatus()) != 0;
								}

		public string			LicenseOwner
								{
									get { return m_aSettings.GetValue(REG_LICENSEOWNER); }
									set
									{
										string sLicenseOwner = value;
										if ( sLicenseOwner == null ) {
											m_aSettings.DeleteValue(REG_LICENSEOWNER);
										} else {
											// Stored trimmed, and null deletes the entry, so
											// GetLicenseStatus sets LicenseOwner whenever any
											// value is stored, even a whitespace-only one that
											// trims to empty.
											m_aSettings.SetValue(REG_LICENSEOWNER, sLicenseOwner.Trim());
										}
									}
								}

		public string			LicenseKey
								{
									get { return m_aSettings.GetValue(REG_LICENSEKEY); }
									set
									{
										string sLicenseKey = value;
										if ( sLicenseKey == null ) {
											m_aSettings.DeleteValue(REG_LICENSEKEY);
										} else {
											m_aSettings.SetValue(REG_LICENSEKEY, sLicenseKey.Trim());
										}
									}
								}

		public void				DeleteLicense()
								{
									// Also drops the cached online service record but keeps the
									// first-run date, so the trial period does not restart.
									m_aSettings.DeleteValue(REG_LICENSEOWNER);
									m_aSettings.DeleteValue(REG_LICENSEKEY);
									m_aSettings.DeleteValue(REG_LICENSESERVICE);
								}

		public AppLicenseCheckResult CheckLicenseKey(string sLicenseOwner, string sLicenseKey)
		{
			// Check the license owner for known piracy candidates
			AppLicenseCheckResult nLicenseCheckResult = _CheckPiracy(sLicenseOwner, sLicenseKey);
			// A rejected owner returns at once, before any licensor is consulted.
			if ( nLicenseCheckResult != AppLicenseCheckResult.OK ) return nLicenseCheckResult;

			// Pluggable license check based on registered IAppLicensor providers
			nLicenseCheckResult = AppLicenseCheckResult.LicenseKeyWrong;
			// The result starts as LicenseKeyWrong, so an empty licensor list rejects every key.
			foreach ( IAppLicensor aLicensor in m_vLicensors ) {
				// For a licensor that needs both values, a missing key, tested first, or a missing
				// owner ends the loop with that specific result instead of trying later licensors.
				if ( aLicensor.LicenseOwnerKeyRequired ) {
					// licensor requires both license owner and license key
					if ( sLicenseKey == null || sLicenseKey == "" ) {
						nLicenseCheckResult = AppLicenseCheckResult.LicenseKeyRequired;
						break;
					} else if ( sLicenseOwner == null || sLicenseOwner == "" ) {
						nLicenseCheckResult = AppLicenseCheckResult.LicenseOwnerRequired;
						break;
					}
				}
				nLicenseCheckResult = aLicensor.CheckLicenseKey(sLicenseOwner, sLicenseKey);
				// The first licensor returning OK wins; otherwise the result of the last licensor
				// tried is returned.
				if ( nLicenseCheckResult == AppLicenseCheckResult.OK ) break;
			}

			return nLicenseCheckResult;
		}

		public string			FormatLicenseKey(string sLicenseKey)
								{
									if ( sLicenseKey == null ) return null;

									sLicenseKey = sLicenseKey.Trim();

									// The first licensor that returns a non-null key decides the
									// format; if none does, the trimmed input is returned
									// unchanged.
									foreach ( IAppLicensor aLicensor in m_vLicensors ) {
										string sNewKey = aLicensor.FormatLicenseKey(sLicenseKey);
										if ( sNewKey != null ) {
											sLicenseKey = sNewKey;
											break;
										}
									}
									return sLicenseKey;
								}

		public AppLicenseStatus GetLicenseStatus()
		{
			AppLicenseStatus	nStatus = AppLicenseStatus.Unknown;

			// Today has no time part, so a policy expiring on some day still counts as valid
			// through that whole day and as expired from the next.
			if ( DateTime.Today > m_aPolicy.ExpiryDate ) nStatus |= AppLicenseStatus.Expired;

			_InitLicenseService();
			// Only the Expired bit of the cached service status is taken over; other service flags
			// are ignored here.
			nStatus |= (m_nServiceLicenseStatus & AppLicenseStatus.Expired);

			string sLicenseOwner = LicenseOwner;
			if ( sLicenseOwner != null ) nStatus |= AppLicenseStatus.LicenseOwner;

			string sLicenseKey = LicenseKey;
			if ( sLicenseKey != null ) nStatus |= AppLicenseStatus.LicenseKey;

			// The key is checked for every policy type, though the Full case ignores the result.
			AppLicenseCheckResult aLicenseCheckResult = CheckLicenseKey(sLicenseOwner, sLicenseKey);

			switch ( m_aPolicy.PolicyType )
			{
				case AppLicensePolicyType.Full:
					nStatus |= AppLicenseStatus.Licensed;
					break;

				case AppLicensePolicyType.Trialware:
					// The trial flag depends only on remaining days, so a licensed copy inside its
					// trial period carries both TrialPeriod and Licensed.
					if ( GetRemainingTrialDays() > 0 ) nStatus |= AppLicenseStatus.TrialPeriod;
					if ( aLicenseCheckResult == AppLicenseCheckResult.OK ) nStatus |= AppLicenseStatus.Licensed;
					break;

				case AppLicensePolicyType.Shareware:
					nStatus |= AppLicenseStatus.Shareware;
					if ( aLicenseCheckResult == AppLicenseCheckResult.OK ) nStatus |= AppLicenseStatus.Licensed;
					break;

				case AppLicensePolicyType.Licenseware:
					if ( aLicenseCheckResult == AppLicenseCheckResult.OK ) nStatus |= AppLicenseStatus.Licensed;
					break;

				default:
					// An unrecognised policy type discards every flag gathered so far, including
					// Expired and the owner and key flags.
					nStatus = AppLicenseStatus.Unknown;
					break;
			}

			// Expiry removes every flag that would allow use, while the LicenseOwner and
			// LicenseKey flags remain.
			if ( (nStatus & AppLicenseStatus.Expired) != 0 ) {
				nStatus &= ~AppLicenseStatus.TrialPeriod;
				nStatus &= ~AppLicenseStatus.Shareware;
				nStatus &= ~AppLicenseStatus.Licensed;
			}

			return nStatus;
		}

		public int				GetRemainingTrialDays()
								{
									DateTime dateToday = DateTime.Today;
									DateTime dateWelcome = this.Welcome;
									// A first-run date later than today, as after the clock is
									// moved back, returns -1 so no trial period is granted.
									if ( dateWelcome > dateToday ) return -1; // system preset back in time

									// E.g. first run on day 10 with TrialDays 30: day 10 gives 30,
									// day 39 gives 1, and day 40 gives 0, so the trial flag is no
									// longer set.
									return (dateWelcome.AddDays(m_aPolicy.TrialDays) - dateToday).Days;
								}

		public bool				LoadPolicyXml(string sFileName)
								{
									AppLicensePolicy aPolicy = new AppLicensePolicy();
									bool fOk = aPolicy.LoadPolicyXml(sFileName);
									if ( !fOk ) return false;

									// A policy whose target name and version don't match those
									// given at construction is rejected; the previous policy and
									// licensors then stay in use.
									if ( !_MatchTarget(aPolicy.TargetName, aPolicy.TargetVersion) ) {
										App.Singleton.Logging.Message("License policy target does not match policy file!");
										return false;
									}

									m_aPolicy = aPolicy;

									// Instantiate the the licence providers
									m_vLicensors.Clear();
									// Licensors are created in file order, which is the order
									// CheckLicenseKey and FormatLicenseKey try them in.
									foreach ( AppLicensor aPolicyLicensor in aPolicy.Licensors ) {
										IAppLicensor aLicensor = _CreateLicensor(aPolicyLicensor.Name, aPolicyLicensor.Salt);
										m_vLicensors.Add(aLicensor);
									}
									return true;
								}

		public bool				NeedOnlineLicenseService()
								{
									_InitLicenseService();

									if ( !m_aPolicy.UseLicenseService ) return false;

									string sLicenseKey = this.LicenseKey;
									if ( sLicenseKey == null || sLicenseKey == "" ) return false;

									// A check is due when the cached record predates today or its
									// status is exactly Expired; because a successful call stores
									// DateTime.Now, otherwise at most one call a day is requested.
									if ( m_tServiceDate < DateTime.Today || m_nServiceLicenseStatus == AppLicenseStatus.Expired ) return true;

									return false;
								}

		public void				OnlineLicenseService()
								{
									string sLicenseKey = this.LicenseKey;
									if ( !m_aPolicy.UseLicenseService || sLicenseKey == null || sLicenseKey == "") return;

									_InitLicenseService();

									// Only a successful request rewrites the stored service
									// record; on failure the previously stored code is kept.
									if ( _LicenseService(m_aPolicy.ServiceURL, sLicenseKey) ) {
										string sCode = _EncodeLicenseService();
										m_aSettings.SetValue(REG_LICENSESERVICE, sCode);
									}
								}

		//------------------------------------------------------------------------------------------
		// Private members
		//------------------------------------------------------------------------------------------

		private const string	REG_WELCOME = "Welcome";
		private const string	REG_LICENSEOWNER = "LicenseOwner";
		private const string	REG_LICENSEKEY = "LicenseKey";
		private const string	REG_LICENSESERVICE = "LicenseService";

		private AppSettings		m_aSettings;
		/// <summary>
		/// Set once the first-run date has been read or created, so settings are consulted for it
		/// only on first use.
		/// </summary>
		private bool			m_fHaveWelcomeDate;
		private DateTime		m_tWelcomeDate;
		private bool			m_fNewWelcome;

		private string			m_sTargetName;
		private Version			m_aTargetVersion;
		private AppLicensePolicy m_aPolicy;
		private System.Collections.Hashtable	m_vFeatures;
		private System.Collections.ArrayList	m_vLicensors;

		/// <summary>
		/// DateTime.MinValue means no service record has been loaded or fetched yet, which
		/// _InitLicenseService tests.
		/// </summary>
		private DateTime		m_tServiceDate;
		private AppLicenseStatus m_nServiceLicenseStatus;
		private DateTime		m_tServiceExpiryDate;

		internal AppLicense(string sTargetName, Version aTargetVersion, AppSettings aSettings)
		{
			m_aSettings = aSettings;
			m_sTargetName = sTargetName;
			m_aTargetVersion = (Version)aTargetVersion.Clone();
			m_aPolicy = new AppLicensePolicy();
			m_vFeatures = new System.Collections.Hashtable();
			m_vLicensors = new System.Collections.ArrayList();
			// MaxValue means no service expiry date is known.
			m_tServiceExpiryDate = DateTime.MaxValue;
		}

		private void			_InitWelcome()
								{
									string sWelcomeCode = m_aSettings.GetValue(REG_WELCOME);
									// An existing stored code is decoded; otherwise today becomes
									// the first-run date and is written at once, so the trial
									// clock starts at first read and NewWelcome is true only in
									// that session.
									if ( sWelcomeCode != null && sWelcomeCode != "" ) {
										m_tWelcomeDate = _DecodeWelcome(sWelcomeCode);
										m_fNewWelcome = false;
									} else {
										m_tWelcomeDate = DateTime.Today;
										m_aSettings.SetValue(REG_WELCOME, _EncodeWelcome(m_tWelcomeDate));
										m_fNewWelcome = true;
									}
									m_fHaveWelcomeDate = true;
								}

		private static DateTime	_DecodeWelcome(string sWelcomeCode)
								{
									return _DecodeDate(Convert.FromBase64String(sWelcomeCode), 0);
								}

		private static string	_EncodeWelcome(DateTime tWelcomeDate)
								{
									return Convert.ToBase64String(_EncodeDate(tWelcomeDate), 0, 8);
								}

		private bool			_MatchTarget(string sTargetName, string sTargetVersion)
								{
									if ( sTargetName != m_sTargetName ) return false;

									string[] vsVersion = sTargetVersion.Split('.');
									if ( m_aTargetVersion.Major != int.Parse(vsVersion[0]) ) return false;
									if ( vsVersion[1] == "*" ) return true;
									if ( m_aTargetVersion.Minor != int.Parse(vsVersion[1]) ) return false;
									if ( vsVersion[2] == "*" ) return true;
									if ( m_aTargetVersion.Build != int.Parse(vsVersion[2]) ) return false;
									if ( vsVersion[3] == "*" ) return true;
									if ( m_aTargetVersion.Revision != int.Parse(vsVersion[3]) ) return false;

									return true;
								}

		private static IAppLicensor _CreateLicensor(string sName, string sSalt)
		{
			IAppLicensor aLicensor = null;

			// Hard-coded list of licensors that can be instantiated
			switch ( sName ) {
				// Names in the switch select built-in licensors; any other name is taken as a type
				// name resolved in the executing assembly.
				case "RPN":
					aLicensor = new AppLicensorRpn();
					break;
				case "Plus":
					aLicensor = new AppLicensorPlus();
					break;
				case "Serial":
					aLicensor = new AppLicensorSerial();
					break;
				case "Fail":
					aLicensor = new AppLicensorFail();
					break;
				default:
					// Applications may also define their own licensor class in their main assembly
					aLicensor = (IAppLicensor)System.Reflection.Assembly.GetExecutingAssembly().CreateInstance(sName);
					break;
			}

			// Initialise the licensor
			if ( aLicensor != null ) aLicensor.Init(sSalt);

			return aLicensor;
		}

		private void			_InitLicenseService()
								{
									if ( !m_aPolicy.UseLicenseService ) return;

									// The stored record is read only while the date is still
									// MinValue, so a decoded record is not re-read on later calls.
									if ( m_tServiceDate == DateTime.MinValue ) { // not yet known
										string sCode = m_aSettings.GetValue(REG_LICENSESERVICE);
										if ( sCode != null && sCode != "" ) {
											_DecodeLicenseService(sCode);
										}
									}
								}

		private void			_DecodeLicenseService(string sCode)
								{
									m_tServiceDate = DateTime.MinValue;
									m_nServiceLicenseStatus = AppLicenseStatus.Unknown;
									m_tServiceExpiryDate = DateTime.MaxValue;

									// Fields are read by length, so shorter records fill what they
									// can: bytes 0–7 service date, 8–11 status, 12–19 expiry;
									// missing parts keep the defaults set above.
									byte[] vbCode = Convert.FromBase64String(sCode);
									if ( vbCode.Length >= 8 ) m_tServiceDate = _DecodeDate(vbCode, 0);
									if ( vbCode.Length >= 12 ) m_nServiceLicenseStatus = (AppLicenseStatus)BitConverter.ToInt32(vbCode, 8);
									if ( vbCode.Length >= 20 ) m_tServiceExpiryDate = _DecodeDate(vbCode, 12);
								}

		private string			_EncodeLicenseService()
								{
									byte[] vbServiceDate = _EncodeDate(m_tServiceDate);
									byte[] vbServiceStatus = BitConverter.GetBytes((int)m_nServiceLicenseStatus);
									byte[] vbServiceExpiryDate = _EncodeDate(m_tServiceExpiryDate);

									// Laid out as date, status, expiry, 20 bytes in all, matching
									// the offsets _DecodeLicenseService reads.
									byte[] vbTemp = new byte[vbServiceDate.Length + vbServiceStatus.Length + vbServiceExpiryDate.Length];
									int nLength = 0;
									Buffer.BlockCopy(vbServiceDate, 0, vbTemp, nLength, vbServiceDate.Length);
									nLength += vbServiceDate.Length;
									Buffer.BlockCopy(vbServiceStatus, 0, vbTemp, nLength, vbServiceStatus.Length);
									nLength += vbServiceStatus.Length;
									Buffer.BlockCopy(vbServiceExpiryDate, 0, vbTemp, nLength, vbServiceExpiryDate.Length);
									nLength += vbServiceExpiryDate.Length;

									return Convert.ToBase64String(vbTemp, 0, nLength);
								}

		private bool			_LicenseService(string sServiceURL, string sLicenseKey)
								{
									try {
										System.UriBuilder aUriBuilder = new System.UriBuilder(sServiceURL);
										aUriBuilder.Query = "LicenseKey=" + sLicenseKey;
										XmlHttpClient aClient = new XmlHttpClient(aUriBuilder.Uri);
										System.Xml.XmlDocument aXmlResponse;
										// A non-OK HTTP status returns false before any cached
										// field is touched; any exception also yields false.
										if ( aClient.GetRequest(out aXmlResponse) != System.Net.HttpStatusCode.OK ) return false;

										// Cached values are reset before parsing, so elements
										// absent from the response fall back to Unknown and no
										// expiry.
										m_tServiceDate = DateTime.Now;
										m_nServiceLicenseStatus = AppLicenseStatus.Unknown;
										m_tServiceExpiryDate = DateTime.MaxValue;

										System.Xml.XmlElement aRootNode = aXmlResponse.DocumentElement;
										System.Xml.XmlElement aNode;
										aNode = aRootNode["LicenseStatus"];
										if ( aNode != null ) {
											string sLicenseStatus = aNode.InnerText;
											// LicenseStatus is the integer value of the flag set,
											// as in the policy file's features.
											m_nServiceLicenseStatus = (AppLicenseStatus)int.Parse(sLicenseStatus);
										}
										aNode = aRootNode["ExpiryDate"];
										if ( aNode != null ) {
											string sExpiryDate = aNode.InnerText;
											m_tServiceExpiryDate = System.Xml.XmlConvert.ToDateTime(sExpiryDate, System.Xml.XmlDateTimeSerializationMode.Unspecified);
										}

										return true;
									} catch {
										return false;
									}
								}

		private static DateTime	_DecodeDate(byte[] vbCode, int nOffset)
								{
									long lTicks = BitConverter.ToInt64(vbCode, nOffset);
									// The stored tick count is XOR-masked with a fixed constant,
									// and _EncodeDate applies the same mask, so the two functions
									// are inverses.
									DateTime tDate = new DateTime(lTicks ^ 3344425527670686609L);
									return tDate;
								}

		private static byte[]	_EncodeDate(DateTime tDate)
								{
									return BitConverter.GetBytes(tDate.Ticks ^ 3344425527670686609L);
								}

		#region Piracy check
		/// <summary>
		/// Rejects owners whose lowercased text starts with one of two fixed prefixes; names
		/// shorter than four characters always pass.
		/// </summary>
		private AppLicenseCheckResult _CheckPiracy(string sLicenseOwner, string sLicenseKey)
		{
			const string sBOUNTYCAPTURE = "rcapda";

			if ( sLicenseOwner != null ) {
				int nLen = sLicenseOwner.Length;

				if ( nLen >= 4 ) {
					sLicenseOwner = sLicenseOwner.ToLower();

					// This prefix matches only as the whole name or when followed by '/'; the next
					// one matches at the start of any longer name.
					if ( sLicenseOwner[0] == 't' && sLicenseOwner[1] == 'y' && sLicenseOwner[2] == 'r' && sLicenseOwner[3] == 'a'
							&& ( nLen == 4 || sLicenseOwner[4] == '/' )
						) return AppLicenseCheckResult.LicenseKeyWrongOwner;

					if ( sLicenseOwner.StartsWith(sBOUNTYCAPTURE) ) return AppLicenseCheckResult.LicenseKeyWrongOwner;
				}
			}

			return AppLicenseCheckResult.OK;
		}
		#endregion
	}

	#region Helper classes
	/// <summary>
	/// Special features for gated access mode.
	/// </summary>
	internal sealed class AppLicenseFeature
	{
		public string	Name;
		public string	LicenseStatus;
	}

	/// <summary>
	/// License key authority and cryptographic salt.
	/// </summary>
	internal sealed class AppLicensor
	{
		public string	Name;
		public string	Salt;
	}

	/// <summary>
	/// License policy parameters.
	/// </summary>
	internal sealed class AppLicensePolicy
	{
		public string	TargetName;
		public string	TargetVersion;
		public string	LicenseInfo;
		public AppLicensePolicyType		PolicyType;
		public int		TrialDays;
		public System.Collections.ArrayList	Features = new System.Collections.ArrayList();
		/// <summary>
		/// Stays MaxValue unless the file gives ExpiryDate, which keeps both IsExpired and
		/// WillExpire false.
		/// </summary>
		public DateTime	ExpiryDate = DateTime.MaxValue;
		public string	ServiceURL;
		public string	AdURL;
		public System.Collections.ArrayList	Licensors = new System.Collections.ArrayList();

		/// <summary>
		/// Linear search by exact, case-sensitive name, returning the first match.
		/// </summary>
		internal AppLicenseFeature FindFeature(string sFeature)
		{
			foreach ( AppLicenseFeature aFeature in this.Features ) {
				if ( aFeature.Name == sFeature ) return aFeature;
			}
			return null;
		}

		internal bool		UseLicenseService
							{
								get
								{
									// A non-empty service URL in the policy is what turns online
									// checks on.
									return (ServiceURL != null && ServiceURL != "");
								}
							}

		internal bool		LoadPolicyXml(string sFileName)
							{
								byte[] vbSaltKey = new byte[] { 0x00,0x00,0x00,0x00, 0x00,0x00,0x00,0x00, 0x00,0x00,0x00,0x00, 0x00,0x00,0x00,0x00 };
								System.IO.Stream aFileStream = null;
								AppXmlReader aXmlReader = null;
								try {
									aFileStream = File.OpenRead(sFileName);
									aXmlReader = new AppXmlReader(aFileStream, vbSaltKey);

									// The hash check runs after all elements are read and before
									// the closing tag; any exception from reading or hashing makes
									// the load return false.
									this.ReadPolicyXml(aXmlReader);

									aXmlReader.EnforceHash();
									aXmlReader.ReadEndElement();
								} catch {
									return false;
								} finally {
									if ( aXmlReader != null ) { aXmlReader.Close(); aXmlReader = null; }
									if ( aFileStream != null ) { aFileStream.Close(); aFileStream = null; }
								}

								return true;
							}

		internal void		ReadPolicyXml(AppXmlReader aXmlReader)
							{
								aXmlReader.ReadStartElement("LicensePolicy");

								this.TargetName = aXmlReader.ReadElementString("TargetName", true);
								this.TargetVersion = aXmlReader.ReadElementString("TargetVersion", true);
								this.LicenseInfo = aXmlReader.ReadElementString("LicenseInfo", false);
								string sPolicyType = aXmlReader.ReadElementString("PolicyType", true);
								this.PolicyType = (AppLicensePolicyType)System.Xml.XmlConvert.ToInt32(sPolicyType);

								string sTrialDays = aXmlReader.ReadElementString("TrialDays", false);
								// Without TrialDays it stays 0, so a Trialware policy then grants
								// no trial days.
								if ( sTrialDays != null ) this.TrialDays = System.Xml.XmlConvert.ToInt32(sTrialDays);

								string sExpiryDate = aXmlReader.ReadElementString("ExpiryDate", false);
								if ( sExpiryDate != null ) this.ExpiryDate = System.Xml.XmlConvert.ToDateTime(sExpiryDate, System.Xml.XmlDateTimeSerializationMode.Unspecified);

								this.ServiceURL = aXmlReader.ReadElementString("ServiceURL", false);
								this.AdURL = aXmlReader.ReadElementString("AdURL", false);

								// Any number of Feature elements come first, then any number of
								// Licensor elements, each holding Name followed by its second
								// field.
								while ( aXmlReader.IsStartElement("Feature") ) {
									AppLicenseFeature aFeature = new AppLicenseFeature();

									aXmlReader.ReadStartElement();
									aFeature.Name = aXmlReader.ReadElementString("Name", true);
									aFeature.LicenseStatus = aXmlReader.ReadElementString("LicenseStatus", true);
									aXmlReader.ReadEndElement();

									this.Features.Add(aFeature);
								}

								while ( aXmlReader.IsStartElement("Licensor") ) {
									AppLicensor aLicensor = new AppLicensor();

									aXmlReader.ReadStartElement();
									aLicensor.Name = aXmlReader.ReadElementString("Name", true);
									aLicensor.Salt = aXmlReader.ReadElementString("Salt", true);
									aXmlReader.ReadEndElement();

									this.Licensors.Add(aLicensor);
								}
							}
	}
	#endregion

	#region Licensors
	/// <summary>
	/// Licensor that always fails.
	/// </summary>
	internal class AppLicensorFail : IAppLicensor
	{
		#region IAppLicensor Members
		bool		IAppLicensor.LicenseOwnerKeyRequired
					{
						// Never requires owner and key, so CheckLicenseKey always reaches this
						// licensor.
						get	{ return false; }
					}

		void		IAppLicensor.Init(string sSalt)
					{
					}

		AppLicenseCheckResult IAppLicensor.CheckLicenseKey(string sLicenseOwner, string sLicenseKey)
					{
						// LicenseKeyExpired is never OK, so when this licensor is tried last it
						// becomes the overall result for keys that no earlier licensor accepted.
						return AppLicenseCheckResult.LicenseKeyExpired;
					}

		string		IAppLicensor.FormatLicenseKey(string sLicenseKey)
					{
						return sLicenseKey;
					}
		#endregion
	}
	#endregion
}
