// Jobs 13 (logins), 15 (UploadWallet), 16 (DownloadWallet) and 17 (FindAllFiles) against the
// stand-in of the cloud services (stubs/CloudServer), which the tests start as a child process and
// point the cloud classes' hosts at through CloudRedirect.
using System;
using System.Diagnostics;
using System.IO;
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
			SignIn.LogIn(sService);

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
		public void DownloadWallet_OfAFileTheCloudDoesNotHave_ReturnsError_AndKeepsTheLocalWallet(string sService)
		{
			Connect(sService);
			string sPath = m_aFixture.PathOf("not-in-the-cloud-" + sService + ".wlt");
			Exporter.CreateWallet(U(sPath), U("Sync password 1"));
			byte[] vWallet = File.ReadAllBytes(sPath);

			Assert.Equal((int)Result.Error, Exporter.DownloadWallet(U(sPath)));
			Assert.Equal(sService, B(Exporter.GetServicename()));	// still connected and ready
			Assert.Equal(vWallet, File.ReadAllBytes(sPath));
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
			SignIn.LogIn(sService);
			string sSetting = sService + "_TokenSecret";
			string sTokens = Settings.GetValue(sSetting);
			Settings.SetDateTimeValue(sSetting + "_AccessTokenExpires", DateTime.Now.AddMinutes(-1));
			WalletManager.Singleton.ConnectCloud(CloudFactory.Create(sService));

			Assert.Equal((int)Result.Ok, Exporter.FindAllFiles());
			Assert.NotEqual(sTokens, Settings.GetValue(sSetting));
			Assert.True(Settings.GetDateTimeValue(sSetting + "_AccessTokenExpires") > DateTime.Now);
		}

		/// <summary>
		/// The stand-in can't store the upload where a folder of the file's name is in its way, so
		/// it drops the connection without an answer. UploadWallet waits for the cloud's answer, so
		/// it runs on a thread of its own, and the test fails when it has not returned in time.
		/// </summary>
		[Fact]
		public void UploadWallet_ThatTheServerFails_ReturnsError()
		{
			Connect("Telekom");
			string sPath = m_aFixture.PathOf("failed-upload.wlt");
			Exporter.CreateWallet(U(sPath), U("Sync password 1"));
			Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "spmexporter-tests", "cloud", "telekom", "Quatetec", "failed-upload.wlt"));

			int nResult = -100;
			Thread aThread = new Thread(() => nResult = Exporter.UploadWallet(U(sPath)));
			aThread.IsBackground = true;
			aThread.Start();
			Assert.True(aThread.Join(30000), "UploadWallet did not return");
			Assert.Equal((int)Result.Error, nResult);
			Assert.Equal("Telekom", B(Exporter.GetServicename()));
		}

		[Fact]
		public void LoginOnTheConnectedTelekom_LeavesNoHandlerForALaterResult()
		{
			Connect("Telekom");
			CloudTelekom aTelekom = (CloudTelekom)WalletManager.Singleton.Cloud;
			// The login ends at the step that opens the browser; the cloud stays connected.
			Assert.Equal((int)Result.Error, Exporter.SetService(ServiceId.Telekom));

			// The Ok that a later login of the service reports must not reach this login's handler.
			aTelekom.OnOAuthResultEvent(new OAuthResultEventArgs(Result.Ok));
			Assert.Equal("Telekom", B(Exporter.GetServicename()));
		}

		[Fact]
		public void JsonNullMember_ReadsAsAnEmptyString()
		{
			JsonValue aAnswer = JsonValue.Parse("{ \"access_token\": \"a1\", \"refresh_token\": null }");

			Assert.Equal("a1", aAnswer["access_token"].ValueAsString);
			Assert.Equal("", aAnswer["refresh_token"].ValueAsString);
		}

		/// <summary>Logs in and connects a new instance, which reads the stored tokens.</summary>
		static void Connect(string sService)
		{
			SignIn.LogIn(sService);
			WalletManager.Singleton.ConnectCloud(CloudFactory.Create(sService));
			Assert.True(WalletManager.Singleton.CloudAuthorized);
		}
	}
}
