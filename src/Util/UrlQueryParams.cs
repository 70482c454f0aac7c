using System;
using System.Collections.Generic;

namespace Galvira.Util
{
	/// <summary>
	/// One name/value pair of a URL query or form body.
	/// </summary>
	public class UrlQueryParam
	{
		public string Name;
		public string Value;

		public UrlQueryParam(string sName, string sValue)
		{
			Name = sName;
			Value = sValue;
		}

		/// <summary>
		/// Percent-encodes the UTF-8 bytes of a string as RFC 3986 (and OAuth 1 signing) requires:
		/// everything but A-Z a-z 0-9 - . _ ~ becomes %XX; null gives an empty string.
		/// </summary>
		public static string PercentEncode(string sValue)
		{
			return sValue == null ? "" : Uri.EscapeDataString(sValue);
		}
	}

	/// <summary>
	/// The pairs of a URL query or form body "name=value&amp;...", in their order.
	/// </summary>
	public class UrlQueryParams
	{
		private List<UrlQueryParam> m_vParams = new List<UrlQueryParam>();

		public UrlQueryParams()
		{
		}

		/// <summary>
		/// Parses a query or form body without its leading '?'; '+' stands for a space.
		/// </summary>
		public UrlQueryParams(string sQuery)
		{
			foreach (string sPair in sQuery.Split('&'))
			{
				if (sPair == "")
					continue;
				int nEquals = sPair.IndexOf('=');
				string sName = (nEquals < 0) ? sPair : sPair.Substring(0, nEquals);
				string sValue = (nEquals < 0) ? "" : sPair.Substring(nEquals + 1);
				Add(Uri.UnescapeDataString(sName.Replace('+', ' ')), Uri.UnescapeDataString(sValue.Replace('+', ' ')));
			}
		}

		public void Add(string sName, string sValue)
		{
			m_vParams.Add(new UrlQueryParam(sName, sValue));
		}

		/// <summary>
		/// Returns the value of the first pair of that name, or null.
		/// </summary>
		public string GetValue(string sName)
		{
			foreach (UrlQueryParam aParam in m_vParams)
			{
				if (aParam.Name == sName)
					return aParam.Value;
			}
			return null;
		}

		public override string ToString()
		{
			List<string> vPairs = new List<string>();
			foreach (UrlQueryParam aParam in m_vParams)
				vPairs.Add(UrlQueryParam.PercentEncode(aParam.Name) + "=" + UrlQueryParam.PercentEncode(aParam.Value));
			return string.Join("&", vPairs);
		}
	}
}
