/*
 * Tracks whether a newer build of the application is available. The constructor takes the product
 * ID, update link and build number from the app, and restores the last downloaded update data from
 * settings. DownloadUpdateXml fetches an XML document from the update link and checks that it
 * names the same product before replacing and persisting that data. ShallCheckForUpdate allows at
 * most one check per calendar day unless checks are disabled, and UpdateAvailable compares build
 * numbers.
 */
using System;
using System.Xml;
using System.Net;

using Galvira.Util;

namespace Galvira.AppBase
{
	internal sealed class AppUpdate
	{
		// Instance fields

		private AppSettings	m_aAppSettings;

		//
		// Manifest App Data
		//

		private string		m_sAppProductID;
		private string		m_sAppUpdateLink;
		private int			m_nAppBuildNumber;

		//
		// Remote Update Data
		//

		private string		m_sUpdateVersion;
		private int			m_nUpdateBuildNumber;
		private string		m_sUpdateSetupUrl;
		private DateTime	m_tUpdateLastCheck;
		private bool		m_fUpdateDisableCheck;

		//-----------------------------------------------------------------------------
		//  Implementation vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv
		//-----------------------------------------------------------------------------

		public AppUpdate(App aApp)
		{
			m_aAppSettings = aApp.Settings;
			m_sAppProductID = aApp.Manifest.AppProductID;
			m_sAppUpdateLink = aApp.Manifest.AppUpdateLink;
			m_nAppBuildNumber = aApp.AppBuildNumber;

			m_sUpdateVersion = m_aAppSettings.GetValue("UpdateVersion");
			// Defaults to 0 when never stored, so UpdateAvailable stays false until a download
			// succeeds.
			m_nUpdateBuildNumber = m_aAppSettings.GetIntValue("UpdateBuildNumber", 0);
			m_sUpdateSetupUrl = m_aAppSettings.GetValue("UpdateSetupUrl");
			// DateTime.MinValue when never stored, which makes ShallCheckForUpdate true on first
			// use.
			m_tUpdateLastCheck = m_aAppSettings.GetDateTimeValue("UpdateLastCheck");
			m_fUpdateDisableCheck = m_aAppSettings.GetBoolValue("UpdateDisableCheck", false);
		}

		//-----------------------------------------------------------------------------
		//  Getter/Setter
		//-----------------------------------------------------------------------------

		public string UpdateVersion
		{
			get
			{
				return m_sUpdateVersion;
			}
		}

		public int UpdateBuildNumber
		{
			get
			{
				return m_nUpdateBuildNumber;
			}
		}

		public string UpdateSetupUrl
		{
			get
			{
				return m_sUpdateSetupUrl;
			}
		}

		public DateTime UpdateLastCheck
		{
			get
			{
				return m_tUpdateLastCheck;
			}
		}

		public bool UpdateDisableCheck
		{
			get
			{
				return m_fUpdateDisableCheck;
			}

			set
			{
				// The setting is written only when the value actually changes.
				if (value != m_fUpdateDisableCheck)
				{
					m_fUpdateDisableCheck = value;
					m_aAppSettings.SetBoolValue("UpdateDisableCheck", m_fUpdateDisableCheck);
				}
			}
		}

		//-----------------------------------------------------------------------------
		//  Methods
		//-----------------------------------------------------------------------------

		public bool ShallCheckForUpdate
		{
			get
			{
				if (m_fUpdateDisableCheck)
				{
					return false;
				}

				if (m_sAppUpdateLink == null)
				{
					return false;
				}

				// Today is midnight while the stored check time carries a clock time. A check at
				// 15:00 on day D gives false for the rest of D, since D 00:00 is not after D
				// 15:00, and true from D+1 00:00 onward.
				return DateTime.Today > m_tUpdateLastCheck;
			}
		}

		public bool UpdateAvailable
		{
			get
			{
				// Strictly greater, so an equal build number means no update.
				return m_nUpdateBuildNumber > m_nAppBuildNumber;
			}
		}

		public bool DownloadUpdateXml()
		{
			if (m_sAppUpdateLink == null)
			{
				return false;
			}

			string	sUpdateProductID = null;
			string	sUpdateVersion = null;
			int		nUpdateBuildNumber = 0;
			string	sUpdateSetupUrl = null;

			try
			{
				XmlHttpClient aXmlHttpClient = new XmlHttpClient(m_sAppUpdateLink);

				XmlDocument	aXmlDoc;
				// Any status other than 200 OK returns false and leaves the stored update data
				// unchanged.
				if (aXmlHttpClient.GetRequest(out aXmlDoc) != System.Net.HttpStatusCode.OK)
				{
					return false;
				}

				//
				// Convert Result XML data
				//

				XmlElement	aXmlRoot, aXmlElem;

				aXmlRoot = aXmlDoc.DocumentElement;

				// The indexer returns the first child element with that name, or null. Each of the
				// four elements is required, and a missing one aborts without changes.
				aXmlElem = aXmlRoot["UpdateProductID"];
				if (aXmlElem == null)
				{
					return false;
				}
				sUpdateProductID = aXmlElem.InnerText;

				aXmlElem = aXmlRoot["UpdateVersion"];
				if (aXmlElem == null)
				{
					return false;
				}
				sUpdateVersion = aXmlElem.InnerText;

				aXmlElem = aXmlRoot["UpdateBuildNumber"];
				if (aXmlElem == null)
				{
					return false;
				}
				// Non-numeric text throws here and is turned into false by the catch.
				nUpdateBuildNumber = XmlConvert.ToInt32(aXmlElem.InnerText);

				aXmlElem = aXmlRoot["UpdateSetupUrl"];
				if (aXmlElem == null)
				{
					return false;
				}
				sUpdateSetupUrl = aXmlElem.InnerText;
			}
			catch
			{
				return false;
			}

			//
			// Verify Product ID for good measure
			//

			if (m_sAppProductID != sUpdateProductID)
			{
				return false;
			}

			//
			// Update this object
			//

			m_sUpdateVersion = sUpdateVersion;
			m_nUpdateBuildNumber = nUpdateBuildNumber;
			m_sUpdateSetupUrl = sUpdateSetupUrl;
			// Local time including the clock, which ShallCheckForUpdate compares against
			// DateTime.Today.
			m_tUpdateLastCheck = DateTime.Now;

			//
			// Save to storage
			//

			m_aAppSettings.SetValue("UpdateVersion", m_sUpdateVersion);
			m_aAppSettings.SetIntValue("UpdateBuildNumber", m_nUpdateBuildNumber);
			m_aAppSettings.SetValue("UpdateSetupUrl", m_sUpdateSetupUrl);
			m_aAppSettings.SetDateTimeValue("UpdateLastCheck", m_tUpdateLastCheck);

			return true;
		}
	}
}
