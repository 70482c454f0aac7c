/*
 * Stores named string settings behind one typed API with two storage back ends. AppSettings
 * converts ints, bools, dates and doubles to and from strings and forwards them to four abstract
 * hooks plus an optional flush hook. AppSettingsFile keeps values in a Hashtable, loads an XML
 * Settings file at construction, and writes it back on Flush only after a change.
 * AppSettingsRegistry reads and writes each value at once under a per-user registry key built from
 * the publisher and base names.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Windows.Forms;

using Microsoft.Win32;

using Galvira;
using Galvira.Util;

namespace Galvira.AppBase
{
	internal abstract class AppSettings
	{
		// Abstract methods

		abstract protected string OnGetValue(string sValueName);
		abstract protected void OnSetValue(string sValueName, string sValue);
		abstract protected void OnDeleteValue(string sValueName);
		abstract protected string[] OnGetValueNames();
		
		// Constructor

		protected AppSettings()
		{
		}

		//-----------------------------------------------------------------------------
		//  Getters
		//-----------------------------------------------------------------------------

		public string GetValue(string sValueName)
		{
			return OnGetValue(sValueName);
		}

		public int GetIntValue(string sValueName, int nDefaultValue)
		{
			return Txt.TryParseInt32(OnGetValue(sValueName), nDefaultValue);
		}

		/// <summary>
		/// "true" and "false" are accepted in any letter case. Other text is parsed as an integer
		/// with fallback 0, so "1" gives true and "0" gives false. Only a missing or empty value
		/// returns bDefault.
		/// </summary>
		public bool GetBoolValue(string sValueName, bool bDefault = false)
		{
			string	sValue = OnGetValue(sValueName);

			if (sValue == null || sValue == "")
			{
				return bDefault;
			}

			if (string.Compare(sValue, "true", true) == 0)
			{
				return true;
			}

			if(string.Compare(sValue, "false", true) == 0)
			{
				return false;
			}

			//
			// Supports numeric boolean arguments (backward compatibility)
			//

			return Txt.TryParseInt32(sValue, 0) != 0;
		}

		public DateTime GetDateTimeValue(string sValueName)
		{
			string	sValue = OnGetValue(sValueName);

			if (sValue == null || sValue == "")
			{
				return DateTime.MinValue;
			}

			try
			{
				// "u" is the universal sortable pattern written by SetDateTimeValue. Any text in
				// another shape yields DateTime.MinValue, the same value used for a missing
				// setting.
				return DateTime.ParseExact(sValue, "u", null);
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		public double GetDoubleValue(string sValueName)
		{
			return GetDoubleValue(sValueName, 0);
		}

		public double GetDoubleValue(string sValueName, double nDefaultValue)
		{
			string	sValue = OnGetValue(sValueName);

			if (sValue == null || sValue == "")
			{
				return nDefaultValue;
			}

			try
			{
				// XmlConvert uses a culture-independent format, matching SetDoubleValue, so a
				// stored "1.5" reads the same under every locale.
				return XmlConvert.ToDouble(sValue);
			}
			catch
			{
				return nDefaultValue;
			}
		}

		//-----------------------------------------------------------------------------
		//  Setters
		//-----------------------------------------------------------------------------

		public void SetValue(string sValueName, string sValue)
		{
			// A null value deletes the setting instead of storing it.
			if (sValue == null)
			{
				OnDeleteValue(sValueName);
				return;
			}

			OnSetValue(sValueName, sValue);
		}

		public void SetIntValue(string sValueName, int nValue)
		{
			OnSetValue(sValueName, nValue.ToString());
		}

		public void SetBoolValue(string sValueName, bool fValue)
		{
			OnSetValue(sValueName, (fValue ? "true" : "false"));
		}

		public void SetDateTimeValue(string sValueName, DateTime tValue)
		{
			// MinValue deletes the setting, so a value read back as missing stays missing when
			// written again.
			if (tValue == DateTime.MinValue)
			{
				OnDeleteValue(sValueName);
				return;
			}

			// The "u" format writes the DateTime's own clock value with a Z suffix; it performs no
			// time-zone conversion.
			OnSetValue(sValueName, tValue.ToString("u"));
		}

		public void SetDoubleValue(string sValueName, double nValue)
		{
			OnSetValue(sValueName, XmlConvert.ToString(nValue));
		}

		public void DeleteValue(string sValueName)
		{
			OnDeleteValue(sValueName);
		}

		public void Flush()
		{
			// Only AppSettingsFile overrides OnFlush; the registry back end writes on every set,
			// so Flush does nothing there.
			OnFlush();
		}

		public string[] GetValueNames()
		{
			return OnGetValueNames();
		}

		protected virtual void OnFlush()
		{
		}
	}

	//-----------------------------------------------------------------------------
	//
	//  class AppSettingsFile
	//
	//-----------------------------------------------------------------------------

	internal class AppSettingsFile : AppSettings
	{
		/// <summary>
		/// Maps setting names to string values; the Hashtable indexer returns null for a missing
		/// name.
		/// </summary>
		private Hashtable	m_vSettings;
		private string		m_sFileName;
		/// <summary>
		/// Set by any change and cleared after a save, so Flush writes the file only when something
		/// changed.
		/// </summary>
		private bool		m_fSettingsDirty;

		//
		// Constructor
		//

		public AppSettingsFile(string sFileName)
		{
			m_vSettings = new Hashtable();
			m_sFileName = sFileName;

			// A missing file simply leaves the settings empty.
			if (File.Exists(m_sFileName))
			{
				_LoadSettings(m_sFileName);
			}
		}

		//
		// Overload virtual implementations
		//

		protected override string OnGetValue(string sValueName)
		{
			return (string)m_vSettings[sValueName];
		}

		protected override void OnSetValue(string sValueName, string sValue)
		{
			// String != compares contents, so storing an unchanged value does not mark the
			// settings dirty.
			if (sValue != (string)m_vSettings[sValueName])
			{
				m_vSettings[sValueName] = sValue;
				m_fSettingsDirty = true;
			}
		}

		protected override void OnDeleteValue(string sValueName)
		{
			// Deleting a name that is not present leaves the dirty flag untouched.
			if (m_vSettings.ContainsKey(sValueName))
			{
				m_vSettings.Remove(sValueName);
				m_fSettingsDirty = true;
			}
		}

		protected override string[] OnGetValueNames()
		{
			// Hashtable key order is unspecified, so callers get names in no particular order.
			string[]	vNames = new string[m_vSettings.Count];

			m_vSettings.Keys.CopyTo(vNames, 0);
			return vNames;
		}

		protected override void OnFlush()
		{
			if (m_fSettingsDirty)
			{
				_SaveSettings(m_sFileName);
				m_fSettingsDirty = false;
			}
		}

		//
		// Implementation
		//

		private bool _LoadSettings(string sFileName)
		{
			XmlTextReader	aXmlReader = null;

			try
			{
				aXmlReader = new XmlTextReader(sFileName);
				// With no resolver, external entities or DTDs referenced by the file are not
				// fetched.
				aXmlReader.XmlResolver = null;
				// Skipping whitespace nodes means the loop only ever sees child elements and the
				// closing Settings tag.
				aXmlReader.WhitespaceHandling = WhitespaceHandling.None;
				aXmlReader.MoveToContent();

				aXmlReader.ReadStartElement("Settings");

				// Each child element's name becomes the setting name and its text the value, until
				// the closing Settings tag is reached.
				while (aXmlReader.NodeType != XmlNodeType.EndElement)
				{
					string	sValueName = aXmlReader.Name;
					string	sValue = null;

					// An empty element such as <Name/> is consumed without storing anything, so
					// that name stays absent.
					if (aXmlReader.IsEmptyElement)
					{
						aXmlReader.Read();
					}
					else
					{
						sValue = aXmlReader.ReadElementString();
						m_vSettings[sValueName] = sValue;
					}
				}

				aXmlReader.ReadEndElement();

				aXmlReader.Close();
				aXmlReader = null;

				return true;
			}
			catch (Exception exception)
			{
				// Failures are logged, not thrown. Values read before the error remain in
				// m_vSettings.
				App.Singleton.Logging.Exception(exception, "AppSettings._LoadSettings");
				return false;
			}
			finally
			{
				if (aXmlReader != null)
				{
					aXmlReader.Close();
					aXmlReader = null;
				}
			}
		}

		private bool _SaveSettings(string sFileName)
		{
			XmlTextWriter	aXmlWriter = null;

			try
			{
				// The file is overwritten from scratch; a null encoding lets XmlTextWriter use its
				// UTF-8 default.
				aXmlWriter = new XmlTextWriter(sFileName, null);
				aXmlWriter.WriteStartElement("Settings");

				foreach (DictionaryEntry pair in m_vSettings)
				{
					// Setting names become element names, so a name that is not a valid XML name
					// makes the write throw and be logged.
					aXmlWriter.WriteElementString((string)pair.Key, (string)pair.Value);
				}

				aXmlWriter.WriteEndElement();
				aXmlWriter.Flush();

				aXmlWriter.Close();
				aXmlWriter = null;

				return true;
			}
			catch (Exception exception)
			{
				App.Singleton.Logging.Exception(exception, "AppSettings._SaveSettings");
				return false;
			}
			finally
			{
				if (aXmlWriter != null)
				{
					aXmlWriter.Close();
					aXmlWriter = null;
				}
			}
		}
	}

	//-----------------------------------------------------------------------------
	//
	//  class AppSettingsRegistry
	//
	//-----------------------------------------------------------------------------

	internal class AppSettingsRegistry : AppSettings
	{
		private string	m_sRegKeyName;

		//
		// Constructor
		//

		public AppSettingsRegistry(string sAppPublisher, string sAppBaseName)
		{
			// Publisher "Pub" and base name "App" give Software\Pub\App, opened under
			// HKEY_CURRENT_USER.
			m_sRegKeyName = @"Software\" + sAppPublisher + @"\" + sAppBaseName;
		}

		//
		// Overload virtual implementations
		//

		protected override string OnGetValue(string sValueName)
		{
			string	sValue = null;

			// The key is opened read-only for each call, so a missing key yields null. A
			// non-string registry value makes the cast throw.
			using (RegistryKey aRegKey = Registry.CurrentUser.OpenSubKey(m_sRegKeyName))
			{
				if (aRegKey != null)
				{
					sValue = (string)aRegKey.GetValue(sValueName);
				}
			}

			return sValue;
		}

		protected override void OnSetValue(string sValueName, string sValue)
		{
			// Creates the key when absent; if that is not possible, the value is silently not
			// written.
			if (!_EnsureRegKey())
			{
				return;
			}

			using (RegistryKey aRegKey = Registry.CurrentUser.OpenSubKey(m_sRegKeyName, true))
			{
				if (aRegKey != null)
				{
					aRegKey.SetValue(sValueName, sValue);
				}
			}
		}

		protected override void OnDeleteValue(string sValueName)
		{
			using (RegistryKey aRegKey = Registry.CurrentUser.OpenSubKey(m_sRegKeyName, true))
			{
				// The value is checked first because RegistryKey.DeleteValue(string) throws when
				// the value does not exist.
				if (aRegKey != null && aRegKey.GetValue(sValueName) != null)
				{
					aRegKey.DeleteValue(sValueName);
				}
			}
		}

		protected override string[] OnGetValueNames()
		{
			// Returns null rather than an empty array, so GetValueNames callers must handle null
			// for this back end.
			return null;
		}

		//
		// Implementation
		//

		private bool _EnsureRegKey()
		{
			RegistryKey	aRegKey = Registry.CurrentUser.CreateSubKey(m_sRegKeyName);

			if (aRegKey == null)
			{
				return false;
			}

			aRegKey.Close();
			return true;
		}
	}
}
