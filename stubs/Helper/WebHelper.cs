// Replacement for the Helper library, which is not in this repository: builds a query string
// (or form body) "name=value&..." with both parts percent-encoded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quatetec.Helper
{
	public static class WebHelper
	{
		public static string GetQueryString(IDictionary<string, string> vaParameters)
		{
			return string.Join("&", vaParameters.Select(aPair =>
				Uri.EscapeDataString(aPair.Key) + "=" + Uri.EscapeDataString(aPair.Value ?? "")));
		}
	}
}
