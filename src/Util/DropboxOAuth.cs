using System;
using System.Linq;
using System.Text;

using Galvira.Crypto;

namespace Galvira.Util
{
	#region DropboxOAuth class

	/// <summary>
	/// Implements a specialized OAuth class that handles Dropbox-specific operations.
	/// </summary>

	public class DropboxOAuth : OAuth
	{
		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="sClientIdentifier">The identifier for an application that is issued by Dropbox API to the client</param>
		/// <param name="sClientSecret">The secret for an application that is issued by Dropbox API to the client</param>

		public DropboxOAuth(string sClientIdentifier, string sClientSecret)
			: base(sClientIdentifier, sClientSecret,
				"https://api.dropbox.com/1/oauth/request_token",
				"https://www.dropbox.com/1/oauth/authorize",
				"https://api.dropbox.com/1/oauth/access_token",
				OAuthSignatureMethod.PlainText)
		{
			m_sClientIdentifier = sClientIdentifier;

			byte[] aData = Encoding.UTF8.GetBytes(sClientSecret);
			CrySHA1 aSha1 = new CrySHA1();
			aSha1.HashCore(aData, 0, aData.Length);
			byte[] aDigest = aSha1.HashFinal();
			int len = aDigest.Length;
			m_nClientSecretHash = ((uint)aDigest[len-4] << 24)
								 + ((uint)aDigest[len-3] << 16)
								 + ((uint)aDigest[len-2] << 8)
								 + ((uint)aDigest[len-1]);
		}




		/// <summary>
		/// Builds a URL for an OAuth authorization request.
		/// </summary>
		/// <returns>The authorization URL</returns>

		public string BuildDropboxConnectAppUrl()
		{
			return String.Format("dbapi-1://1/connect?k={0}&s={1:X8}", m_sClientIdentifier, m_nClientSecretHash);
		}

		/// <summary>
		/// Builds a URL for an OAuth authorization request.
		/// </summary>
		/// <returns>The authorization URL</returns>

		public string BuildDropboxConnectUrl()
		{
			return String.Format("https://www.dropbox.com/1/connect_login?k={0}&s={1:X8}", m_sClientIdentifier, m_nClientSecretHash);
		}

		/// <summary>
		/// Processes the callback URL received from the Dropbox authorization web page when the user has authorized this application.
		/// </summary>
		/// <param name="sUrl">The callback URL received from the Dropbox authorization web page</param>
		/// <returns>True if the callback URL contains OAuth token and secret values, or false if it doesn't</returns>

		public bool ProcessDropboxCallbackUrl(string sUrl)
		{
			if ((sUrl == null) || (sUrl == ""))
				return false;

			try
			{
				Uri aUri = new Uri(sUrl);
				string sQuery = aUri.Query;
				if ((sQuery != null) && (sQuery != "") && (sQuery[0] == '?'))
				{
					UrlQueryParams aParams = new UrlQueryParams(sQuery.Substring(1));
					string sToken = aParams.GetValue("oauth_token");
					string sSecret = aParams.GetValue("oauth_token_secret");
					if ((sToken != null) && (sToken != "") && (sSecret != null) && (sSecret != ""))
					{
						this.SetDropboxTokenSecret(sToken, sSecret);
						return true;
					}
				}
			}
			catch
			{ }
			return false;
		}

		/// <summary>
		/// Sets the token and secret values for a Dropbox account.
		/// </summary>
		/// <param name="sToken">The token value from the Dropbox account</param>
		/// <param name="sSecret">The secret value from the Dropbox account</param>

		public void SetDropboxTokenSecret(string sToken, string sSecret)
		{
			sToken = Uri.EscapeDataString(sToken);
			sSecret = Uri.EscapeDataString(sSecret);
			string sTokenSecret = sToken + "&" + sSecret;
			this.SetTokenSecret(sTokenSecret);
		}




		private string m_sClientIdentifier;
		private uint m_nClientSecretHash;
	}

	#endregion // DropboxOAuth class
}
