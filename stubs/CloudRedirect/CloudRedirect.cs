// Stand-in wiring, not part of the product: sends the https calls of the cloud classes to the
// loopback stand-in of the cloud services (stubs/CloudServer/cloud_server.py), which can't be had
// here. https://HOST/PATH becomes STANDIN/HOST/PATH, so the stand-in tells the services apart by
// the first path segment. Whoever plays the host calls Register before the first cloud call.
using System;
using System.Net;

public class CloudRedirect : IWebRequestCreate
{
	static readonly string[] HOSTS = {
		"api.dropbox.com", "www.dropbox.com", "api-content.dropbox.com",
		"gateway.plone.telekom.com", "extauth.example", "auth-relay.example",
		"login.live.com", "api.onedrive.com", "accounts.google.com", "www.googleapis.com",
	};

	static string s_sStandIn;

	/// <summary>
	/// Points the cloud hosts at the stand-in, e.g. "http://127.0.0.1:8080"; a later call moves
	/// them to another stand-in.
	/// </summary>
	public static void Register(string sStandInBaseUrl)
	{
		s_sStandIn = sStandInBaseUrl.TrimEnd('/');
		foreach (string sHost in HOSTS)
			WebRequest.RegisterPrefix("https://" + sHost + "/", new CloudRedirect());
	}

	public WebRequest Create(Uri aUri)
	{
		return WebRequest.CreateDefault(new Uri(s_sStandIn + "/" + aUri.Host + aUri.PathAndQuery));
	}
}
