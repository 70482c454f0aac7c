// Stand-in for the user's browser at the cloud services' sign-in pages, not part of the product.
// A login opens the browser with Process.Start(url), which Mono on Linux can't do, so a login
// started by the program ends at that step here. This runs a login as far as it runs, then visits
// the sign-in page of the stand-in server (stubs/CloudServer), which takes the visit as the user's
// approval, then makes the token request that follows it through the cloud class's own methods.
//   SPM_CLOUD_STANDIN=http://127.0.0.1:PORT mono SignIn.exe Dropbox|Telekom|Microsoft|Google
// logs in and connects the cloud, so the tokens and the service's name stay in the user's settings.
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Galvira;
using Galvira.Util;
using SPMExporter;

public static class SignIn
{
	static void Main(string[] args)
	{
		CloudRedirect.Register(Environment.GetEnvironmentVariable("SPM_CLOUD_STANDIN"));
		new SPMExporterImpl().Init(new string[0]);
		LogIn(args[0]);
		WalletManager.Singleton.ConnectCloud(CloudFactory.Create(args[0]));
		Console.WriteLine("{0}: {1}", args[0], WalletManager.Singleton.CloudAuthorized ? "authorized" : "not authorized");
	}

	/// <summary>
	/// The login of a service: up to the step that opens the browser, then the visit of the
	/// sign-in page, then the token request that follows it. The tokens are stored as the login
	/// stores them.
	/// </summary>
	public static void LogIn(string sService)
	{
		ICloudService aCloud = CloudFactory.Create(sService);
		if (aCloud is CloudDropbox aDropbox) {
			OAuth aOAuth = aDropbox.OAuth;
			aOAuth.RequestTemporaryCredentials(null);
			Wait(() => aOAuth.State == OAuthState.TemporaryCredentials);
			Visit(aOAuth.BuildAuthorizationUrl());
			aOAuth.RequestToken(null);
			Wait(() => aDropbox.State == CloudState.Authorized);
		}
		else if (aCloud is CloudTelekom aTelekom) {
			aTelekom.DoAuth();
			Wait(() => aTelekom.OAuthState == OAuthState.TemporaryCredentials);
			aTelekom.RequestToken(CodeOf(Visit(aTelekom.BuildAuthorizationUrl())));
			Wait(() => aTelekom.State == CloudState.Authorized);
		}
		else {
			OAuth2CloudService aOAuth2 = (OAuth2CloudService)aCloud;
			aOAuth2.DoAuth();
			Wait(() => aOAuth2.OAuthState == OAuthState.TemporaryCredentials);
			aOAuth2.RequestToken(CodeOf(Visit(aOAuth2.BuildAuthorizationUrl())));
			Wait(() => aOAuth2.OAuthState == OAuthState.Authorized);
		}
	}

	/// <summary>
	/// Visits a sign-in page as the browser would and returns the address it sends the browser
	/// on to (for OAuth 2 the relay page, with the code).
	/// </summary>
	static string Visit(string sUrl)
	{
		HttpWebRequest aRequest = (HttpWebRequest)WebRequest.Create(sUrl);
		aRequest.AllowAutoRedirect = false;
		using (HttpWebResponse aResponse = (HttpWebResponse)aRequest.GetResponse())
			return aResponse.Headers["Location"];
	}

	static string CodeOf(string sUrl)
	{
		return Regex.Match(sUrl, "[?&]code=([^&]+)").Groups[1].Value;
	}

	/// <summary>Waits up to 10 s for the condition.</summary>
	static void Wait(Func<bool> fCondition)
	{
		for (int i = 0; i < 200 && !fCondition(); i++)
			Thread.Sleep(50);
		if (!fCondition())
			throw new TimeoutException("The login did not get on.");
	}
}
