/*
 * Runs an OAuth 1.0 style three-step exchange. First a signed request fetches temporary
 * credentials. Next an authorization URL for the resource owner is built from them. Last a signed
 * token request swaps them for the final token and secret. Both requests go out through one
 * WebClient, and a single completion handler advances the state according to which request was
 * pending. m_nState gates the calls: BuildAuthorizationUrl and RequestToken require
 * TemporaryCredentials, and the Authorization, Authorized and StateChanged events report progress.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using Galvira.Crypto;


namespace Galvira.Util
{
	public class OAuth : IDisposable
	{
		private string m_sClientIdentifier;
		private string m_sClientSecret;
		private string m_sTempCredReqEndPoint;
		private string m_sResOwnerAuthEndPoint;
		private string m_sTokenReqEndPoint;
		private OAuthSignatureMethod m_nSignatureMethod;
		private WebClient m_aWebClient;
		private OAuthState m_nState;
		/// <summary>
		/// Holds the temporary token during the first phases, then the final token once authorized.
		/// </summary>
		private string m_sCredToken;
		private string m_sCredSecret;
		/// <summary>
		/// Set only while temporary credentials are being requested, so Authenticate adds
		/// oauth_callback only to that request.
		/// </summary>
		private string m_sCallbackUri;

		/// <summary>
		/// Raised when the temporary credential request completes, whether it succeeds or fails,
		/// and when the token request fails.
		/// </summary>
		public event AsyncCompletedEventHandler Authorization;

		/// <summary>
		/// Raised only after the token request succeeds.
		/// </summary>
		public event AsyncCompletedEventHandler Authorized;

		public event EventHandler StateChanged;


		public OAuth(string sClientIdentifier, string sClientSecret, string sTempCredReqEndPoint,
			string sResOwnerAuthEndPoint, string sTokenReqEndPoint, OAuthSignatureMethod nSignatureMethod)
		{
			m_sClientIdentifier = sClientIdentifier;
			m_sClientSecret = sClientSecret;
			m_sTempCredReqEndPoint = sTempCredReqEndPoint;
			m_sResOwnerAuthEndPoint = sResOwnerAuthEndPoint;
			m_sTokenReqEndPoint = sTokenReqEndPoint;
			m_nSignatureMethod = nSignatureMethod;

			m_aWebClient = new WebClient();
			// One handler serves both requests and tells them apart by m_nState, so the state must
			// be set before each download starts.
			m_aWebClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
		}


		public void Dispose()
		{
			// Repeated calls do nothing, and the state is assigned directly, so disposal raises no
			// StateChanged.
			if (m_nState != OAuthState.Disposed)
			{
				m_sClientIdentifier = null;
				m_sClientSecret = null;
				m_sTempCredReqEndPoint = null;
				m_sResOwnerAuthEndPoint = null;
				m_sTokenReqEndPoint = null;
				m_aWebClient.Dispose();
				m_aWebClient = null;

				m_nState = OAuthState.Disposed;
				m_sCredToken = null;
				m_sCredSecret = null;
				m_sCallbackUri = null;
			}
		}


		public OAuthState State
		{
			get { return m_nState; }
		}

		public void SetTokenSecret(string sTokenSecret)
		{
			if (sTokenSecret == null)
				throw new ArgumentNullException();

			// "a%26b&c" splits into "a%26b" and "c", giving token "a&b" and secret "c"; an
			// unescaped '&' inside a value yields three parts and ArgumentException.
			string[] vTokenSecret = sTokenSecret.Split('&');
			if (vTokenSecret == null || vTokenSecret.Length != 2)
				throw new ArgumentException();

			m_sCredToken = Uri.UnescapeDataString(vTokenSecret[0]);
			m_sCredSecret = Uri.UnescapeDataString(vTokenSecret[1]);

			// The pair is not checked with the server; the object becomes Authorized whatever its
			// previous state.
			_SetState(OAuthState.Authorized);
		}

		public string GetTokenSecret()
		{
			if (m_nState != OAuthState.Authorized)	// no valid token/secret avaialable? => exit with null
				return null;

			// Escaping keeps any '&' inside a value from breaking the split in SetTokenSecret, so
			// the two methods round-trip.
			string sToken = Uri.EscapeDataString(m_sCredToken);
			string sSecret = Uri.EscapeDataString(m_sCredSecret);
			string sTokenSecret = sToken + '&' + sSecret;

			return sTokenSecret;
		}

		public void DeleteTokenSecret()
		{
			m_sCredToken = null;
			m_sCredSecret = null;
			m_sCallbackUri = null;
			_SetState(OAuthState.Null);
		}

		public virtual void RequestTemporaryCredentials(string sCallbackUri)
		{
			m_sCallbackUri = sCallbackUri;

			// Cleared before Authenticate so no stale oauth_token goes with the new request.
			m_sCredToken = null;
			m_sCredSecret = null;

			UrlQueryParams vParams = new UrlQueryParams();
			Authenticate("POST", m_sTempCredReqEndPoint, vParams);

			UriBuilder aUriBuilder = new UriBuilder(m_sTempCredReqEndPoint);
			aUriBuilder.Query = vParams.ToString();

			_SetState(OAuthState.RequestingTemporaryCredentials);
			m_aWebClient.DownloadStringAsync(aUriBuilder.Uri);
		}

		public virtual string BuildAuthorizationUrl()
		{
			if (m_nState != OAuthState.TemporaryCredentials)
				throw new InvalidOperationException();

			string sParams = "oauth_token=" + Uri.EscapeDataString(m_sCredToken);

			if (m_sCallbackUri != null)
				sParams += "&oauth_callback=" + Uri.EscapeDataString(m_sCallbackUri);

			UriBuilder aResOwnerAuthEndpoint = new UriBuilder(m_sResOwnerAuthEndPoint);

			string sQuery = aResOwnerAuthEndpoint.Query;
			// UriBuilder.Query keeps its leading '?', which Substring(1) strips: "?a=1" becomes
			// "a=1&oauth_token=..."; a lone "?" counts as empty.
			if (sQuery != null && sQuery.Length > 1)
				sQuery = sQuery.Substring(1) + '&' + sParams;
			else
				sQuery = sParams;
			
			aResOwnerAuthEndpoint.Query = sQuery;

			return aResOwnerAuthEndpoint.Uri.ToString();
		}

		public void RequestToken(string sVerifier)
		{
			// After a failed token request the handler restores TemporaryCredentials, so this call
			// can be retried.
			if (m_nState != OAuthState.TemporaryCredentials)
				throw new InvalidOperationException();

			// Cleared so Authenticate adds no oauth_callback to the token request.
			m_sCallbackUri = null;

			UrlQueryParams vParams = new UrlQueryParams();
			if (sVerifier != null)
				vParams.Add("oauth_verifier", sVerifier);

			Authenticate("POST", m_sTokenReqEndPoint, vParams);

			UriBuilder aGetTokenReqEndPoint = new UriBuilder(m_sTokenReqEndPoint);
			aGetTokenReqEndPoint.Query = vParams.ToString();

			_SetState(OAuthState.RequestingToken);
			m_aWebClient.DownloadStringAsync(aGetTokenReqEndPoint.Uri);
		}

		public void Authenticate(string sHttpMethod, string sRequestUri, UrlQueryParams vParams)
		{
			if (m_sCallbackUri != null)
				vParams.Add("oauth_callback", m_sCallbackUri);

			vParams.Add("oauth_consumer_key", m_sClientIdentifier);

			if (m_sCredToken != null)
				vParams.Add("oauth_token", m_sCredToken);
	
			vParams.Add("oauth_signature_method", _GetSignatureMethodString(m_nSignatureMethod));

			// Only the plaintext method goes without timestamp and nonce.
			if (m_nSignatureMethod != OAuthSignatureMethod.PlainText)
			{
				vParams.Add("oauth_timestamp", "TODO");
				vParams.Add("oauth_nonce", "TODO");
			}

			string sSignature = null;
			switch (m_nSignatureMethod)
			{
				case OAuthSignatureMethod.PlainText:
					{
						// With client secret "k" and credential secret "s" the signature is "k&s".
						string sPercentClientSecret = UrlQueryParam.PercentEncode(m_sClientSecret);
						string sPercentCredSecret = UrlQueryParam.PercentEncode(m_sCredSecret);
						sSignature = sPercentClientSecret + '&' + sPercentCredSecret;
					}
					break;
				// Other methods throw here, after the earlier parameters have already been added
				// to vParams.
				default:
					throw new NotSupportedException();
			}

			vParams.Add("oauth_signature", sSignature);
		}

		public void Cancel()
		{
			// The pending download then completes with Cancelled set and goes through the failure
			// branch of the handler.
			m_aWebClient.CancelAsync();
		}

		public bool CheckUnauthorizedError(AsyncCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				WebException aWebException = e.Error as WebException;

				// Only an HTTP 401 counts; the stored credentials are dropped and the state
				// returns to Null.
				if (aWebException != null && aWebException.Status == WebExceptionStatus.ProtocolError &&
					((HttpWebResponse) aWebException.Response).StatusCode == HttpStatusCode.Unauthorized)
				{
					DeleteTokenSecret();
					return true;
				}
			}
			return false;
		}

		#region Event receivers
		private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			// Completions arriving in any other state, for example after Dispose, are ignored.
			if (m_nState != OAuthState.RequestingTemporaryCredentials &&
				m_nState != OAuthState.RequestingToken)
			{
				return;
			}

			if (e.Cancelled || e.Error != null || e.Result == null)
			{
				switch (m_nState)
				{
					case OAuthState.RequestingTemporaryCredentials:
						// A failed temporary request resets everything to Null before reporting
						// the error.
						DeleteTokenSecret();
						OnAuthorization(e);
						break;
					case OAuthState.RequestingToken:
						_SetState(OAuthState.TemporaryCredentials);
						OnAuthorization(e);
						break;
				}
				return;
			}

			UrlQueryParams vResult = new UrlQueryParams(e.Result);
			// Both responses carry oauth_token and oauth_token_secret, which replace whatever was
			// stored.
			m_sCredToken = vResult.GetValue("oauth_token");
			m_sCredSecret = vResult.GetValue("oauth_token_secret");

			switch (m_nState)
			{
				case OAuthState.RequestingTemporaryCredentials:
					// Once the server confirms the callback it is dropped, so
					// BuildAuthorizationUrl omits oauth_callback; otherwise the URL repeats it.
					if (vResult.GetValue("oauth_callback_confirmed") == "true")
					{
						m_sCallbackUri = null;
					}
					_SetState(OAuthState.TemporaryCredentials);
					OnAuthorization(e);
					break;
				case OAuthState.RequestingToken:
					m_sCallbackUri = null;
					_SetState(OAuthState.Authorized);
					OnAuthorized(e);
					break;
			}
		}
		#endregion

		#region Event dispatchers:
		protected virtual void OnAuthorization(AsyncCompletedEventArgs e)
		{
			if (Authorization != null)
				Authorization(this, e);
		}

		protected virtual void OnAuthorized(AsyncCompletedEventArgs e)
		{
			if (Authorized != null)
				Authorized(this, e);
		}

		protected virtual void OnStateChanged(EventArgs e)
		{
			if (StateChanged != null)
				StateChanged(this, e);
		}
		#endregion
	
		//==================================================
		// Private/protected methods:

		private void _SetState(OAuthState nNewState)
		{
			// StateChanged fires only on a real change.
			if (nNewState != m_nState)
			{
				m_nState = nNewState;
				OnStateChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Returns null for any value not listed below.
		/// </summary>
		private static string _GetSignatureMethodString(OAuthSignatureMethod nSignatureMethod)
		{
			string sSignatureMethod = null;
			switch (nSignatureMethod)
			{
				case OAuthSignatureMethod.PlainText:
					sSignatureMethod = "PLAINTEXT";
					break;
				case OAuthSignatureMethod.HMacSha1:
					sSignatureMethod = "HMAC-SHA1";
					break;
				case OAuthSignatureMethod.RsaSha1:
					sSignatureMethod = "RSA-SHA1";
					break;
			}
			return sSignatureMethod;
		}
	}
}
