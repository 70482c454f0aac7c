/*
 * Holds the application's descriptive data, read from an embedded Manifest.xml asset, plus some
 * per-user values from the registry. LoadManifestXml opens the asset and reads the element
 * sequence through ReadManifestXml. It then runs the reader's hash enforcement before the closing
 * element; any failure makes the load return false. A Localized block replaces the about and shop
 * texts when its Lang attribute matches the current UI language. AppProdId, LanguageId and
 * AppInstallationGUID are read on demand from a file beside the application and from
 * HKEY_CURRENT_USER keys, with the product key and a GUID created when missing.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;

using Galvira.Util;

namespace Galvira.AppBase
{
	internal sealed class AppManifest
	{
		// Instance fields

		public string                   AppProductID;
		public string                   AppFullName;
		public string                   AppExeName;
		public string                   AppIcon;
		public string                   AppLogo;
		public string                   AppPublisher;
		public string                   AppBaseName;
		public string                   AppVersion;
		public string                   AppCopyright;
		public string                   AppAbout;
		public string                   AppBranding;
		public string                   AppProductLink;
		public string                   AppShopLink;
		public string                   AppShopLinkHeadingText;
		public string                   AppShopLinkBodyText;
		public string                   AppUpdateLink;
		public bool                     AppRoaming;

		/// <summary>
		/// Created in the constructor so ReadManifestXml can add entries straight into it.
		/// </summary>
		public Dictionary<string, string>   AppParameters;

		/// <summary>
		/// Caches the AppProdId result after the first read; null means not read yet.
		/// </summary>
		private string                  _appProdId;

		//-----------------------------------------------------------------------------
		//  Implementation vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv
		//-----------------------------------------------------------------------------
		//  AppManifest
		//-----------------------------------------------------------------------------

		public AppManifest()
		{
			AppParameters = new Dictionary<string, string>();
		}

		//-----------------------------------------------------------------------------

		internal bool LoadManifestXml(App aApp)
		{
			// Legacy assembly hash
			byte[] vbLegacyHash = new byte[16] 
			{
				0xDF,
				0xDE,
				0xA1,
				0x68,
				0xF6,
				0xF1,
				0x45,
				0x7C,
				0x9C,
				0x02,
				0xDD,
				0xD4,
				0xD5,
				0xF1,
				0xE2,
				0xD7
			};
			// Without the asset nothing is read and the load reports failure.
			Stream		aStream = aApp.OpenAsset("Manifest.xml");

			if (aStream == null)
			{
				return false;
			}

			// The reader receives the vbLegacyHash bytes above along with the stream.
			AppXmlReader  aXmlReader = new AppXmlReader(aStream, vbLegacyHash);

			try
			{
				//
				// Process all XML elements
				//

				ReadManifestXml(aXmlReader);

				//
				// Enforce hash always to check assembly integrity
				//

				aXmlReader.EnforceHash();
				// Runs after every element has been read and before the closing Manifest tag is
				// consumed; an exception from either call lands in the catch below.
				aXmlReader.ReadEndElement();
			}
			catch
			{
				// Any exception, such as malformed XML or a duplicate AppParameter name, returns
				// false; fields assigned before the failure keep their values.
				return false;
			}
			finally
			{
				// Both the reader and the stream are closed whether reading succeeded or failed.
				aXmlReader.Close();
				aStream.Close();
			}

			//
			// Parse \r\n escape sequences
			//

			AppAbout = AppAbout.Replace(@"\r", "\r");
			// Literal backslash-r and backslash-n sequences in the manifest text become real
			// carriage returns and line feeds.
			AppAbout = AppAbout.Replace(@"\n", "\n");

			return true;
		}

		/// <summary>
		/// Precedence is the -SpmLanguage command-line option, then the registry Language value,
		/// then "en". Only the latter two are lowercased; the option is returned as given.
		/// </summary>
		public string LanguageId
		{
			get
			{
				// Get overriding option
				string sOption = App.Singleton.Args.GetStringOption("-SpmLanguage");
				if (sOption != null)
					return sOption;

				// Default fallback
				string sLanguageId = "en";

				// Read language from previously opened password manager program instance
				RegistryKey theKey = GetPasswordManagerKey();
				// GetPasswordManagerKey() opens the key writable and returns null if the key for
				// this AppVersion does not exist.
				if (theKey != null)
				{
					string sProgramLanguageId = (string)theKey.GetValue("Language");
					theKey.Close();
					// An empty registry value is treated like a missing one and keeps the "en"
					// fallback.
					if (sProgramLanguageId != null && sProgramLanguageId != "")
					{
						sLanguageId = sProgramLanguageId;
					}
				}
				return sLanguageId.ToLower();
			}
		}

		/// <summary>
		/// Elements are read one after another in this sequence. The top-level fields must be read
		/// before the optional AppParameter and Localized blocks that follow them.
		/// </summary>
		internal void ReadManifestXml(AppXmlReader aXmlReader)
		{
			string	sAppLang, sAppAbout, sAppShopLinkHeadingText, sAppShopLinkBodyText;

			aXmlReader.ReadStartElement("Manifest");

			AppProductID = aXmlReader.ReadElementString("AppProductID", true);
			AppFullName = aXmlReader.ReadElementString("AppFullName", true);
			AppExeName = aXmlReader.ReadElementString("AppExeName", true);
			AppIcon = aXmlReader.ReadElementString("AppIcon", false);
			AppLogo = aXmlReader.ReadElementString("AppLogo", false);
			AppPublisher = aXmlReader.ReadElementString("AppPublisher", true);
			AppBaseName = aXmlReader.ReadElementString("AppBaseName", true);
			AppVersion = aXmlReader.ReadElementString("AppVersion", true);
			AppCopyright = aXmlReader.ReadElementString("AppCopyright", true);
			AppAbout = aXmlReader.ReadElementString("AppAbout", true);
			AppBranding = aXmlReader.ReadElementString("AppBranding", false);
			AppProductLink = aXmlReader.ReadElementString("AppProductLink", false);
			AppShopLink = aXmlReader.ReadElementString("AppShopLink", false);
			AppShopLinkHeadingText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
			AppShopLinkBodyText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);
			AppUpdateLink = aXmlReader.ReadElementString("AppUpdateLink", false);
			AppRoaming = aXmlReader.ReadElementBool("AppRoaming", false);

			//
			// Application parameters [optional]
			//

			while (aXmlReader.IsStartElement("AppParameter"))
			{
				// Each AppParameter holds a Name element followed by a Value element.
				aXmlReader.ReadStartElement();

				string	sName = aXmlReader.ReadElementString("Name", true);
				string	sValue = aXmlReader.ReadElementString("Value", true);
				
				aXmlReader.ReadEndElement();

				// Dictionary.Add throws on a repeated name, which makes LoadManifestXml fail.
				AppParameters.Add(sName, sValue);
			}

			//
			// Localized per-language data [optional]
			//

			sAppLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

			// Every Localized block is read. When several match the language, the last one wins,
			// because each match overwrites the earlier values.
			while (aXmlReader.IsStartElement("Localized"))
			{
				string	sLang = aXmlReader.GetAttribute("Lang");

				aXmlReader.ReadStartElement();
				sAppAbout = aXmlReader.ReadElementString("AppAbout", false);
				sAppShopLinkHeadingText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
				sAppShopLinkBodyText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);
				aXmlReader.ReadEndElement();

				// Case-sensitive comparison against the two-letter code, for example "de".
				if (sLang == sAppLang)
				{
					AppAbout = sAppAbout;	
					AppShopLinkHeadingText = sAppShopLinkHeadingText;
					AppShopLinkBodyText = sAppShopLinkBodyText;
				}
			}
		}

		/// <summary>
		/// On first use, reads the "prodid" file in the application path verbatim. If that file is
		/// missing it falls back to "SPM" plus AppVersion, so AppVersion "5" gives "SPM5". Other
		/// I/O errors are not caught.
		/// </summary>
		public string AppProdId
		{
			get
			{
				if (_appProdId == null)
				{
					string	sProdIdPath = Path.Combine(
						App.Singleton.AppPath,
						"prodid"
					);

					try
					{
						_appProdId = File.ReadAllText(sProdIdPath);
					}
					catch (FileNotFoundException)
					{
						_appProdId = "SPM" + AppVersion;
					}
				}

				return _appProdId;
			}
		}

		private RegistryKey GetProductInfoKey()
		{
			return GetProductInfoKey(true);
		}

		private RegistryKey GetProductInfoKey(bool bWriteable)
		{
			string		sKey = @"Software\Quatetec\Products\";
			RegistryKey theKey = null;
			if (AppProdId != null)
			{
				sKey += AppProdId;
				theKey = Registry.CurrentUser.OpenSubKey(sKey, bWriteable);
				if (theKey == null)
				{
					// A missing key is created, then reopened with the requested access, because
					// CreateSubKey's returned key is closed.
					Registry.CurrentUser.CreateSubKey(sKey).Close();
					theKey = Registry.CurrentUser.OpenSubKey(sKey, bWriteable);
				}
			}
			return theKey;
		}

		private RegistryKey GetPasswordManagerKey()
		{
			return GetPasswordManagerKey(true);
		}

		private RegistryKey GetPasswordManagerKey(bool bWriteable)
		{
			string	sKey = @"Software\Quatetec\PasswordManager\";

			sKey += AppVersion;
			// Returns null when the key is absent; unlike GetProductInfoKey, this method never
			// creates it.
			return Registry.CurrentUser.OpenSubKey(sKey, bWriteable);
		}

		/// <summary>
		/// Returns "" when the product key cannot be opened. On first access it generates a GUID
		/// and stores it in the key, so later calls return that same value.
		/// </summary>
		public string AppInstallationGUID
		{
			get
			{
				// Open the key
				RegistryKey theKey = GetProductInfoKey();

				// Fail silently
				if (theKey == null)
					return "";

				// Get GUID
				string sGUID = (string)theKey.GetValue("GUID");

				// Create missing GUID
				if (sGUID == null || sGUID == "")
				{
					sGUID = Guid.NewGuid().ToString();
					theKey.SetValue("GUID", sGUID);
				}
				theKey.Close();
				return sGUID;
			}
		}
	}
}
