using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Galvira.Util
{
	/// <summary>
	/// Text resources by key (from the embedded Txt.txt, one "key=text" a line) and text parsing helpers.
	/// </summary>
	internal static class Txt
	{
		/// <summary>
		/// Text for the key, or the key itself when it has no text.
		/// </summary>
		public static string Get(string sKey)
		{
			lock ( g_aLock ) {
				if ( g_aTexts == null ) g_aTexts = _LoadTexts();
			}

			string sText;
			return g_aTexts.TryGetValue(sKey, out sText) ? sText : sKey;
		}

		/// <summary>
		/// Parse a decimal integer, or return the default value if the string is null or no integer.
		/// </summary>
		public static int TryParseInt32(string sValue, int nDefaultValue)
		{
			int nValue;
			if ( sValue != null && int.TryParse(sValue.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out nValue) ) return nValue;
			return nDefaultValue;
		}

		//------------------------------------------------------------------------------------------

		private static readonly object g_aLock = new object();
		private static Dictionary<string, string> g_aTexts;

		private static Dictionary<string, string> _LoadTexts()
		{
			Dictionary<string, string> aTexts = new Dictionary<string, string>();
			using ( Stream aStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Galvira.Util.Txt.txt") )
			using ( StreamReader aReader = new StreamReader(aStream, Encoding.UTF8) ) {
				string sLine;
				while ( (sLine = aReader.ReadLine()) != null ) {
					int nPos = sLine.IndexOf('=');
					if ( nPos > 0 && !sLine.StartsWith("#") ) aTexts[sLine.Substring(0, nPos).Trim()] = sLine.Substring(nPos + 1).Trim();
				}
			}
			return aTexts;
		}
	}
}
