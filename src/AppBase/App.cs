using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Schema;

namespace Galvira.AppBase
{
	/// <summary>
	/// Main application class.
	/// </summary>
	internal class App
	{
		#region Singleton and static context
		/// <summary>
		/// Create the application singleton object.
		/// </summary>
		public static App CreateAppSingleton(string[] vsArgs)
		{
			// Create singleton instance
			if ( g_aSingleton == null ) {
				g_aSingleton = new App(vsArgs);
				g_aSingleton._LoadManifest();
			}

			return g_aSingleton;
		}

		/// <summary>
		/// Application singleton object.
		/// </summary>
		public static App		Singleton
								{
									get	{ return g_aSingleton; } // might be null
								}

		//------------------------------------------------------------------------------------------

		private static App		g_aSingleton;
		#endregion

		//==========================================================================================
		#region Application
		//------------------------------------------------------------------------------------------
		// Application attributes from Manifest.xml
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// Application Assembly object.
		/// </summary>
		public Assembly			Assembly
								{
									get	{ return m_aAssembly; }
								}

		/// <summary>
		/// Application AssemblyName object.
		/// </summary>
		public AssemblyName		AssemblyName
								{
									get	{ return m_aAssemblyName; }
								}

		/// <summary>
		/// Short caption for message boxes etc.
		/// </summary>
		public string			Caption
								{
									get	{ return m_sCaption; }
								}

		/// <summary>
		/// Application version string.
		/// </summary>
		public string			AppBuild
								{
									get	{ return m_aAssemblyName.Version.ToString(); }
								}

		/// <summary>
		/// Application version revision number.
		/// </summary>
		public int				AppBuildNumber
								{
									get	{ return m_aAssemblyName.Version.Revision; }
								}

		/// <summary>
		/// Application install dir (absolute path).
		/// </summary>
		public string			AppPath
								{
									get	{ return m_sAppPath; }
								}

		/// <summary>
		/// Application .EXE file name without path.
		/// </summary>
		public string			AppExeName
								{
									get	{ return m_sAppExeName; }
								}

		/// <summary>
		/// Software installed in roamable user profile.
		/// </summary>
		public bool				AppRoaming
								{
									get	{ return m_fAppRoaming; }
								}

		/// <summary>
		/// Software running from a U3 device.
		/// </summary>
		public bool				AppU3
								{
									get	{ return m_fAppU3; }
								}

		/// <summary>
		/// Path to application-specific directory in AppData.
		/// </summary>
		public string			AppDataPath
								{
									get
									{
										if ( m_sAppDataPath == null ) {
											m_sAppDataPath = this._GetAppDataPath(Environment.SpecialFolder.ApplicationData);
											if ( m_sAppDataPath == null || m_sAppDataPath == "" ) {
												Logging.Message("No AppDataPath!");
												return null;
											}
											if ( !Directory.Exists(m_sAppDataPath) ) {
												Directory.CreateDirectory(m_sAppDataPath);
											}
										}
										return m_sAppDataPath;
									}
								}

		/// <summary>
		/// Path to local application-specific directory in AppData.
		/// </summary>
		public string			LocalAppDataPath
								{
									get
									{
										if ( m_sLocalAppDataPath == null ) {
											m_sLocalAppDataPath = this._GetAppDataPath(Environment.SpecialFolder.LocalApplicationData);
											if ( m_sLocalAppDataPath == null || m_sLocalAppDataPath == "" ) {
												Logging.Message("No LocalAppDataPath!");
												return null;
											}
											if ( !Directory.Exists(m_sLocalAppDataPath) ) {
												Directory.CreateDirectory(m_sLocalAppDataPath);
											}
										}
										return m_sLocalAppDataPath;
									}
								}

		/// <summary>
		/// Path to My Documents directory for the user.
		/// </summary>
		public string			MyDocumentsPath
								{
									get
									{
										if ( m_sMyDocumentsPath == null ) {
											m_sMyDocumentsPath = this._GetMyDocumentsPath();
											if ( m_sMyDocumentsPath == null )
												m_sMyDocumentsPath = "";
										}
										return m_sMyDocumentsPath;
									}
								}

		/// <summary>
		/// Access application assets in install dir. Must close returned stream.
		/// </summary>
		public Stream			OpenAsset(string sAssetName)
								{
									string sAssetPathName = Path.Combine(m_sAppPath, sAssetName);
									if ( !File.Exists(sAssetPathName) ) return null;

									try {
										return File.OpenRead(sAssetPathName);
									} catch {
										return null;
									}
								}

		/// <summary>
		/// Application Manifest.xml contents.
		/// </summary>
		public AppManifest		Manifest
								{
									get	{ return m_aManifest; }
								}

		/// <summary>
		/// Application icon specified in Manifest.xml, or built-in app icon.
		/// </summary>
		public System.Drawing.Icon AppIcon
								{
									get
									{
										if ( m_aAppIcon == null ) {
											try {
												string sAppIcon = m_aManifest.AppIcon;
												if ( sAppIcon != null && sAppIcon != "" ) {
													string sIconPathName = Path.Combine(m_sAppPath, sAppIcon);
													if ( File.Exists(sIconPathName) ) {
														m_aAppIcon = new System.Drawing.Icon(sIconPathName);
													}
												}
											} catch {}

											if ( m_aAppIcon == null ) m_aAppIcon = System.Drawing.SystemIcons.Application;
										}
										return m_aAppIcon;
									}
								}

		/// <summary>
		/// Application logo specified in Manifest.xml, or null if not defined.
		/// </summary>
		public System.Drawing.Bitmap AppLogo
								{
									get
									{
										if ( m_aAppLogo == null ) {
											try {
												string sAppLogo = m_aManifest.AppLogo;
												if ( sAppLogo != null && sAppLogo != "" ) {
													string sLogoPathName = Path.Combine(m_sAppPath, sAppLogo);
													if ( File.Exists(sLogoPathName) ) {
														m_aAppLogo = new System.Drawing.Bitmap(sLogoPathName);
													}
												}
											} catch {}
										}
										return m_aAppLogo;
									}
								}

		/// <summary>
		/// License policy and features.
		/// </summary>
		public AppLicense		License
								{
									get
									{
										if ( m_aLicense == null ) {
											m_aLicense = new AppLicense(m_aManifest.AppProductID, m_aAssemblyName.Version, this.Settings);
											string sLicensePolicyPathName = Path.Combine(m_sAppPath, "License.xml");
											if ( !m_aLicense.LoadPolicyXml(sLicensePolicyPathName) ) {
												Logging.Message("Failed to load license policy from: " + sLicensePolicyPathName);
												// Will use default policy!
											}
										}
										return m_aLicense;
									}
								}
		#endregion

		//==========================================================================================
		#region Settings
		//------------------------------------------------------------------------------------------
		// User settings storage
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// User-specific settings storage.
		/// </summary>
		public AppSettings		Settings
								{
									get
									{
										if ( m_aSettings == null ) {
											m_aSettings = this.CreateSettings(m_aManifest.AppPublisher, m_aManifest.AppBaseName, "Settings.xml");
										}
										return m_aSettings;
									}
								}

		/// <summary>
		/// Create separate settings store for sub-settings.
		/// </summary>
		public AppSettings		CreateSettings(string sPublisher, string sBaseName, string sFileName)
								{
									AppSettings aSettings;
									if ( m_fAppRoaming ) {
										sFileName = Path.Combine(this.AppDataPath, sFileName);
										aSettings = new AppSettingsFile(sFileName);
									} else {
										aSettings = new AppSettingsRegistry(sPublisher, sBaseName); // Ignores file name
									}
									return aSettings;
								}

		/// <summary>
		/// Flush settings cache to disk.
		/// </summary>
		public void				FlushSettings()
								{
									if ( m_aSettings != null ) m_aSettings.Flush();
								}
		#endregion

		//==========================================================================================
		#region Logging
		//------------------------------------------------------------------------------------------
		// Diagnostic logging
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// Diagnostic logging into the application data folder.
		/// </summary>
		public AppLogging		Logging
								{
									get
									{
										if ( m_aLogging == null ) {
											m_aLogging = new AppLogging(this.AppDataPath, m_aManifest.AppBaseName);
										}
										return m_aLogging;
									}
								}
		#endregion

		//==========================================================================================
		#region Argument parsing
		//------------------------------------------------------------------------------------------
		// Parsing command line arguments into file args (fixed ordinal) and options (named strings)
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// Parse and manage command line arguments.
		/// </summary>
		public AppArgs			Args
								{
									get	{ return m_aArgs; }
								}
		#endregion

		//==========================================================================================
		#region Update info
		//------------------------------------------------------------------------------------------
		// Application product update info
		//------------------------------------------------------------------------------------------
		
		/// <summary>
		/// Information about product updates.
		/// </summary>
		public AppUpdate		Update
								{
									get
									{
										if ( m_aUpdate == null ) {
											m_aUpdate = new AppUpdate(this);
										}
										return m_aUpdate;
									}
								}
		#endregion

		//==========================================================================================
		#region Owner info
		//------------------------------------------------------------------------------------------
		// Contact information for feedback
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// Hard coded contact name for feedback.
		/// </summary>
		public static string	OwnerName
								{
									get	{ return null; }
								}

		/// <summary>
		/// Hard coded contact email address for feedback.
		/// </summary>
		public static string	OwnerEmail
								{
									get	{ return null; }
								}
		#endregion

		//==========================================================================================
		#region Globalization
		//------------------------------------------------------------------------------------------
		// Handling text resources by language
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// User-selected language setting.
		/// </summary>
		public string			Language
								{
									get	{ return m_sLanguage; }
									set	{ m_sLanguage = value; }
								}
		#endregion

		//==========================================================================================
		// Private definitions
		//------------------------------------------------------------------------------------------
		private Assembly		m_aAssembly;
		private AssemblyName	m_aAssemblyName;
		private string			m_sCaption;
		private string			m_sAppPath;	// install dir
		private string			m_sAppExeName; // main executable name
		private bool			m_fAppRoaming; // installed in roamable user profile
		private bool			m_fAppU3; // running from U3 device

		private string			m_sAppDataPath; // user app data dir
		private string			m_sLocalAppDataPath; // user local app data dir
		private string			m_sMyDocumentsPath; // user my personal docs dir

		private AppManifest		m_aManifest; // application manifest
		private System.Drawing.Icon m_aAppIcon; // application icon
		private System.Drawing.Bitmap m_aAppLogo; // application logo if defined

		private string			m_sLanguage = "";

		// Service objects
		private AppLicense		m_aLicense; // license provider
		private AppSettings		m_aSettings;
		private AppLogging		m_aLogging;
		private AppArgs			m_aArgs;
		private AppUpdate		m_aUpdate;

		//------------------------------------------------------------------------------------------
		// Private methods
		//------------------------------------------------------------------------------------------

		private				App(string[] vsArgs)
		{
			m_aAssembly = Assembly.GetExecutingAssembly();
			m_aAssemblyName = m_aAssembly.GetName();
			m_sCaption = m_aAssemblyName.Name;

			string sAppFileName = m_aAssembly.Location;
			if ( sAppFileName != null && sAppFileName != "" ) {
				m_sAppPath = Path.GetDirectoryName(sAppFileName); // install dir
				m_sAppExeName = Path.GetFileName(sAppFileName); // main executable name
			}

			// Parse command-line
			m_aArgs = new AppArgs(vsArgs);
		}

		private void		_LoadManifest()
							{
								// Set CWD to our install dir. Important when started by double-clicking some file in explorer
								Environment.CurrentDirectory = this.AppPath;

								// Load Manifest file
								m_aManifest = new AppManifest();
								if ( !m_aManifest.LoadManifestXml(this) ) {
									throw new ApplicationException("Failed to load Manifest.xml!");
								}
								m_sCaption = m_aManifest.AppFullName;	// better caption for message boxes etc

								m_fAppRoaming = m_aManifest.AppRoaming;
								m_fAppU3 = false;
							}

		private string		_GetAppDataPath(System.Environment.SpecialFolder nSpecialFolder)
							{
								string sAppDataPath = System.Environment.GetFolderPath(nSpecialFolder);
								return Path.Combine(Path.Combine(sAppDataPath, m_aManifest.AppPublisher), m_aManifest.AppBaseName);
							}

		private string		_GetMyDocumentsPath()
							{
								return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
							}
	}
}
