// Jobs 12 (SetService -1 / -2) and 14 (the reports on the service), and how a login started by
// SetService ends without an answer: an error with no network, 0 when Cancel stops it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galvira;
using Galvira.Util;
using Xunit;
using static SPMExporter.Tests.ExporterFixture;

namespace SPMExporter.Tests
{
	[Collection("Exporter")]
	public class ServiceJobsTests : IDisposable
	{
		readonly SPMExporterImpl m_aExporter;

		public ServiceJobsTests(ExporterFixture aFixture)
		{
			m_aExporter = aFixture.Exporter;
			m_aExporter.SetService(ServiceId.None);
		}

		public void Dispose()
		{
			m_aExporter.SetService(ServiceId.None);
		}

		/// <summary>
		/// A Dropbox cloud, authorized with a token secret as its sign-in page hands it over, and
		/// connected as the login's result handler does.
		/// </summary>
		static void ConnectAuthorizedDropbox()
		{
			CloudDropbox aDropbox = (CloudDropbox)CloudFactory.Create("Dropbox");
			aDropbox.OAuth.SetDropboxTokenSecret("token", "secret");
			WalletManager.Singleton.ConnectCloud(aDropbox);
		}

		[Fact]
		public void SetService_FileExportAndNone_DropTheCloud_AndGetServiceIdGivesTheirIds()
		{
			ConnectAuthorizedDropbox();
			Assert.Equal(ServiceId.Dropbox, m_aExporter.GetServiceId());

			Assert.Equal(ServiceId.None, m_aExporter.SetService(ServiceId.FileExport));
			Assert.Equal(ServiceId.FileExport, m_aExporter.GetServiceId());

			m_aExporter.SetService(ServiceId.None);
			Assert.Equal(ServiceId.None, m_aExporter.GetServiceId());
		}

		[Fact]
		public void ServiceReports_NameTheAuthorizedCloud_AndNoneWithoutOne()
		{
			ConnectAuthorizedDropbox();
			Assert.Equal("Dropbox", B(m_aExporter.GetServicename()));
			Assert.Equal("Dropbox", B(m_aExporter.GetServiceDisplayName()));
			Assert.Equal(1, m_aExporter.IsAuthorized());

			// Dropping the cloud drops its stored token too.
			m_aExporter.SetService(ServiceId.None);
			Assert.Equal("NONE", B(m_aExporter.GetServicename()));
			Assert.Equal("NONE", B(m_aExporter.GetServiceDisplayName()));
			Assert.Equal(0, m_aExporter.IsAuthorized());

			// A connected cloud that is not authorized keeps its id but is reported as NONE.
			WalletManager.Singleton.ConnectCloud(CloudFactory.Create("Microsoft"));
			Assert.Equal(ServiceId.Microsoft, m_aExporter.GetServiceId());
			Assert.Equal("NONE", B(m_aExporter.GetServicename()));
		}

		[Fact]
		public void SetService_WithNoNetwork_EndsWithError()
		{
			// Nothing listens on the port the cloud hosts are sent to: every connection is refused.
			TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
			aListener.Start();
			int nPort = ((IPEndPoint)aListener.LocalEndpoint).Port;
			aListener.Stop();
			CloudRedirect.Register("http://127.0.0.1:" + nPort);

			Assert.Equal((int)Result.Error, SetServiceWithin(ServiceId.Microsoft, 30000));
			Assert.Equal(ServiceId.None, m_aExporter.GetServiceId());
		}

		[Fact]
		public void Cancel_FromAnotherThread_EndsALoginThatWaits_AndSetServiceReturns0()
		{
			// The relay page takes the login's first request and never answers it.
			TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
			aListener.Start();
			try {
				CloudRedirect.Register("http://127.0.0.1:" + ((IPEndPoint)aListener.LocalEndpoint).Port);
				int nResult = -100;
				Thread aThread = new Thread(() => nResult = m_aExporter.SetService(ServiceId.Microsoft));
				aThread.Start();
				Thread.Sleep(1000);
				Assert.True(aThread.IsAlive);

				m_aExporter.Cancel();

				Assert.True(aThread.Join(5000));
				Assert.Equal(0, nResult);
				// The cancelled request still reports its end, which connects nothing.
				for (int i = 0; i < 100 && !m_aExporter.AuthActionCompleted; i++)
					Thread.Sleep(50);
				Assert.Equal(ServiceId.None, m_aExporter.GetServiceId());
			}
			finally {
				aListener.Stop();
			}
		}

		/// <summary>
		/// SetService on a thread of its own; when it has not returned in time it is cancelled and
		/// the test fails.
		/// </summary>
		int SetServiceWithin(int nServiceId, int nMilliseconds)
		{
			int nResult = -100;
			Thread aThread = new Thread(() => nResult = m_aExporter.SetService(nServiceId));
			aThread.Start();
			if (!aThread.Join(nMilliseconds)) {
				m_aExporter.Cancel();
				aThread.Join();
				Assert.Fail("SetService did not return");
			}
			return nResult;
		}
	}
}
