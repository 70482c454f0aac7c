// Jobs 13 (logins), 15 (UploadWallet), 16 (DownloadWallet) and 17 (FindAllFiles) against the
// stand-in of the cloud services (stubs/CloudServer), which the tests start as a child process and
// point the cloud classes' hosts at through CloudRedirect.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Galvira;
using Galvira.AppBase;
using Galvira.Util;
using Xunit;
using static SPMExporter.Tests.ExporterFixture;

namespace SPMExporter.Tests
{
	/// <summary>
	/// The stand-in server, python3 stubs/CloudServer/cloud_server.py 0 DIR, found above the test
	/// assembly's folder.
	/// </summary>
	public sealed class CloudStandIn : IDisposable
	{
		readonly string m_sStoreDir = Path.Combine(Path.GetTempPath(), "spmexporter-tests", "cloud");
		Process m_aServer;

		public CloudStandIn()
		{
			if (Directory.Exists(m_sStoreDir))
				Directory.Delete(m_sStoreDir, true);
			Start();
		}

		/// <summary>
		/// Starts the stand-in (again) on the same files; a new one knows none of the tokens that
		/// the one before gave out.
		/// </summary>
		public void Start()
		{
			Dispose();
			string sRepo = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(sRepo, "stubs", "CloudServer", "cloud_server.py")))
				sRepo = Path.GetDirectoryName(sRepo);
			ProcessStartInfo aInfo = new ProcessStartInfo("python3", string.Format("\"{0}\" 0 \"{1}\"",
				Path.Combine(sRepo, "stubs", "CloudServer", "cloud_server.py"), m_sStoreDir));
			aInfo.UseShellExecute = false;
			aInfo.RedirectStandardOutput = true;
			m_aServer = Process.Start(aInfo);
			CloudRedirect.Register("http://127.0.0.1:" + m_aServer.StandardOutput.ReadLine());
		}

		public void Dispose()
		{
			if (m_aServer != null) {
				m_aServer.Kill();
				m_aServer.WaitForExit(5000);
				m_aServer = null;
			}
		}
	}

	[Collection("Exporter")]
	public class SyncJobsTests : IClassFixture<CloudStandIn>, IDisposable
	{
		readonly ExporterFixture m_aFixture;
		readonly CloudStandIn m_aStandIn;

		public SyncJobsTests(ExporterFixture aFixture, CloudStandIn aStandIn)
		{
			m_aFixture = aFixture;
			m_aStandIn = aStandIn;
		}

		/// <summary>Drops the cloud (and its stored tokens), so that no other test finds one.</summary>
		public void Dispose()
		{
			Exporter.SetService(ServiceId.None);
		}

		SPMExporterImpl Exporter
		{
			get { return m_aFixture.Exporter; }
		}

		AppSettings Settings
		{
			get { return App.Singleton.Settings; }
		}

		[Theory]
		[InlineData("Dropbox", "Dropbox_TokenSecret_YOUR_DROPBOX_APP_KEY")]
		[InlineData("Telekom", "Telekom_TokenSecret")]
		[InlineData("Microsoft", "Microsoft_TokenSecret")]
		public void Login_StoresTheTokensEncrypted_AndTheCloudIsAuthorized(string sService, string sSetting)
		{
			LogIn(sService);

			string sStored = Settings.GetValue(sSetting);
			Assert.False(string.IsNullOrEmpty(sStored));
			Assert.DoesNotContain("&", sStored);	// not the plain "token&secret"
			// On Ok the login's result handler connects the cloud; a new instance reads the tokens.
			WalletManager.Singleton.ConnectCloud(CloudFactory.Create(sService));
			Assert.Equal(sService, B(Exporter.GetServicename()));
		}

		[Theory]
		[InlineData("Dropbox")]
		[InlineData("Telekom")]
		[InlineData("Microsoft")]
		[InlineData("Google")]
		public void UploadWallet_FindAllFiles_DownloadWallet_GiveTheSameWalletBack(string sService)
		{
			Connect(sService);
			string sFile = "sync-" + sService + ".wlt";
			string sPath = m_aFixture.PathOf(sFile);
			Exporter.CreateWallet(U(sPath), U("Sync password 1"));

			Assert.Equal((int)Result.Ok, Exporter.UploadWallet(U(sPath)));

			Assert.Equal((int)Result.Ok, Exporter.FindAllFiles());
			CloudFile aListed = WalletManager.Singleton.FindWallet(sFile).CloudFile;
			Assert.Equal(new FileInfo(sPath).Length, aListed.FileSize);
			Assert.InRange(aListed.Modified, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));

			string sCopy = Path.Combine(m_aFixture.PathOf("download-" + sService), sFile);
			Directory.CreateDirectory(Path.GetDirectoryName(sCopy));
			Assert.Equal((int)Result.Ok, Exporter.DownloadWallet(U(sCopy)));
			Assert.Equal(File.ReadAllBytes(sPath), File.ReadAllBytes(sCopy));
		}

		[Theory]
		[InlineData("Dropbox")]
		[InlineData("Telekom")]
		[InlineData("Microsoft")]
		[InlineData("Google")]
		public void DownloadWallet_OfAFileTheCloudDoesNotHave_ReturnsError(string sService)
		{
			Connect(sService);

			Assert.Equal((int)Result.Error, Exporter.DownloadWallet(U(m_aFixture.PathOf("not-in-the-cloud.wlt"))));
			Assert.Equal(sService, B(Exporter.GetServicename()));	// still connected and ready
		}

		/// <summary>
		/// A refused token fails the upload; Dropbox also drops the stored token then, so it is no
		/// longer authorized, while the OAuth 2 services keep theirs.
		/// </summary>
		[Theory]
		[InlineData("Dropbox", "NONE")]
		[InlineData("Telekom", "Telekom")]
		[InlineData("Microsoft", "Microsoft")]
		[InlineData("Google", "Google")]
		public void UploadWallet_WithATokenTheCloudRefuses_ReturnsError(string sService, string sServiceAfter)
		{
			Connect(sService);
			string sPath = m_aFixture.PathOf("refused-" + sService + ".wlt");
			Exporter.CreateWallet(U(sPath), U("Sync password 1"));
			m_aStandIn.Start();

			Assert.Equal((int)Result.Error, Exporter.UploadWallet(U(sPath)));
			Assert.Equal(sServiceAfter, B(Exporter.GetServicename()));
		}

		[Theory]
		[InlineData("Telekom")]
		[InlineData("Microsoft")]
		public void FindAllFiles_WithAnExpiredAccessToken_RefreshesItFirst(string sService)
		{
			LogIn(sService);
			string sSetting = sService + "_TokenSecret";
			string sTokens = Settings.GetValue(sSetting);
			Settings.SetDateTimeValue(sSetting + "_AccessTokenExpires", DateTime.Now.AddMinutes(-1));
			WalletManager.Singleton.ConnectCloud(CloudFactory.Create(sService));

			Assert.Equal((int)Result.Ok, Exporter.FindAllFiles());
			Assert.NotEqual(sTokens, Settings.GetValue(sSetting));
			Assert.True(Settings.GetDateTimeValue(sSetting + "_AccessTokenExpires") > DateTime.Now);
		}

		/// <summary>
		/// The login of a service as far as it runs here: up to the step that opens the browser at
		/// the sign-in page (Process.Start, which Mono can't do), then the visit of that page, which
		/// the stand-in takes as the user's approval, then the token request that follows it.
		/// </summary>
		static void LogIn(string sService)
		{
			ICloudService aCloud = CloudFactory.Create(sService);
			if (aCloud is CloudDropbox aDropbox) {
				OAuth aOAuth = aDropbox.OAuth;
				aOAuth.RequestTemporaryCredentials(null);
				Wait(() => aOAuth.State == OAuthState.TemporaryCredentials);
				// Before the approval the token request fails, and the login keeps waiting.
				aOAuth.RequestToken(null);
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

		/// <summary>Logs in and connects a new instance, which reads the stored tokens.</summary>
		static void Connect(string sService)
		{
			LogIn(sService);
			WalletManager.Singleton.ConnectCloud(CloudFactory.Create(sService));
			Assert.True(WalletManager.Singleton.CloudAuthorized);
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
			Assert.True(fCondition());
		}
	}
}
