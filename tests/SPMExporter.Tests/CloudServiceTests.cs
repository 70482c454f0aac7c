// Jobs 15 (UploadWallet) and 16 (DownloadWallet) when the cloud service fails a request, against
// the stand-in of the cloud services (stubs/CloudServer).
using System;
using System.IO;
using System.Threading;
using Galvira;
using Galvira.Util;
using Xunit;
using static SPMExporter.Tests.ExporterFixture;

namespace SPMExporter.Tests
{
	[Collection("Exporter")]
	public class CloudServiceTests : IClassFixture<CloudStandIn>, IDisposable
	{
		readonly ExporterFixture m_aFixture;

		public CloudServiceTests(ExporterFixture aFixture, CloudStandIn aStandIn)
		{
			m_aFixture = aFixture;
		}

		public void Dispose()
		{
			Exporter.SetService(ServiceId.None);
		}

		SPMExporterImpl Exporter
		{
			get { return m_aFixture.Exporter; }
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
		public void DownloadWallet_OfAFileTheCloudDoesNotHave_KeepsTheLocalWallet()
		{
			Connect("Dropbox");
			string sPath = m_aFixture.PathOf("kept-local.wlt");
			Exporter.CreateWallet(U(sPath), U("Sync password 1"));
			byte[] vWallet = File.ReadAllBytes(sPath);

			Assert.Equal((int)Result.Error, Exporter.DownloadWallet(U(sPath)));
			Assert.Equal(vWallet, File.ReadAllBytes(sPath));
		}

		static void Connect(string sService)
		{
			SignIn.LogIn(sService);
			WalletManager.Singleton.ConnectCloud(CloudFactory.Create(sService));
		}
	}
}
