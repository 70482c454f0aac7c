using System;
using System.IO;
using System.Text;
using System.Xml;

using Galvira.Util;

namespace Galvira.AppBase
{
	/// <summary>
	/// Reads application XML files (Manifest.xml, License.xml) element by element and hashes what it
	/// reads: every element name and text and every attribute name and value handed to the caller, in
	/// order, after the 16-byte salt. The file ends its root element with a Hash element holding the
	/// Base64 RIPEMD-160 of that, which EnforceHash checks.
	/// </summary>
	internal sealed class AppXmlReader
	{
		//------------------------------------------------------------------------------------------
		// Public members
		//------------------------------------------------------------------------------------------

		public					AppXmlReader(Stream aStream, byte[] vbSalt)
								{
									XmlReaderSettings aSettings = new XmlReaderSettings();
									aSettings.IgnoreWhitespace = true;
									aSettings.IgnoreComments = true;
									aSettings.IgnoreProcessingInstructions = true;
									aSettings.DtdProcessing = DtdProcessing.Prohibit;
									aSettings.XmlResolver = null;

									m_aReader = XmlReader.Create(aStream, aSettings);
									m_aHash = new Hash();
									m_aHash.HashCore(vbSalt);
								}

		public bool				IsStartElement(string sName)
								{
									return m_aReader.IsStartElement(sName);
								}

		public void				ReadStartElement()
								{
									m_aReader.ReadStartElement();
								}

		public void				ReadStartElement(string sName)
								{
									m_aReader.ReadStartElement(sName);
								}

		public void				ReadEndElement()
								{
									m_aReader.ReadEndElement();
								}

		/// <summary>
		/// Attribute of the current start element, or null.
		/// </summary>
		public string			GetAttribute(string sName)
								{
									string sValue = m_aReader.GetAttribute(sName);
									if ( sValue != null ) _HashText(sName, sValue);
									return sValue;
								}

		/// <summary>
		/// Text of the element if it comes next; else null, or an XmlException if it is required.
		/// </summary>
		public string			ReadElementString(string sName, bool fRequired)
								{
									if ( !m_aReader.IsStartElement(sName) ) {
										if ( fRequired ) throw new XmlException("Missing element: " + sName);
										return null;
									}

									string sValue = m_aReader.ReadElementString();
									_HashText(sName, sValue);
									return sValue;
								}

		public bool				ReadElementBool(string sName, bool fRequired)
								{
									string sValue = ReadElementString(sName, fRequired);
									return sValue != null && XmlConvert.ToBoolean(sValue.Trim());
								}

		/// <summary>
		/// Read the Hash element and throw if it is not the hash of what was read before.
		/// </summary>
		public void				EnforceHash()
								{
									byte[] vbHash = m_aHash.HashFinal();
									string sHash = m_aReader.IsStartElement(HASH_ELEMENT) ? m_aReader.ReadElementString().Trim() : "";

									if ( sHash != Convert.ToBase64String(vbHash) ) {
										throw new ApplicationException("Hash mismatch!");
									}
								}

		public void				Close()
								{
									m_aReader.Close();
								}

		//------------------------------------------------------------------------------------------
		// Private members
		//------------------------------------------------------------------------------------------

		private const string	HASH_ELEMENT = "Hash";

		private XmlReader		m_aReader;
		private Hash			m_aHash;

		private void			_HashText(string sName, string sValue)
								{
									m_aHash.HashCore(Encoding.UTF8.GetBytes(sName));
									m_aHash.HashByte(0);
									m_aHash.HashCore(Encoding.UTF8.GetBytes(sValue));
									m_aHash.HashByte(0);
								}
	}
}
