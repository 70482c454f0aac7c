// The base under the cloud jobs: the JSON the services answer with, and the handlers that a login
// (job 13) and an upload (job 15) hang on the service and the WalletManager, against the stand-in.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Galvira;
using Galvira.Util;
using Xunit;
using static SPMExporter.Tests.ExporterFixture;

namespace SPMExporter.Tests
{
	[Collection("Exporter")]
	public class CloudBaseTests : IClassFixture<CloudStandIn>, IDisposable
	{
		readonly ExporterFixture m_aFixture;
		readonly SPMExporterImpl x;

		public CloudBaseTests(ExporterFixture aFixture, CloudStandIn aStandIn)
		{
			m_aFixture = aFixture;
			x = aFixture.Exporter;
		}

		/// <summary>Drops the cloud (and its stored tokens), so that no other test finds one.</summary>
		public void Dispose()
		{
			x.SetService(ServiceId.None);
		}

		[Fact]
		public void JsonNullMember_ReadsAsAnEmptyString()
		{
			JsonValue aAnswer = JsonValue.Parse("{ \"access_token\": \"a1\", \"refresh_token\": null }");

			Assert.Equal("a1", aAnswer["access_token"].ValueAsString);
			Assert.Equal("", aAnswer["refresh_token"].ValueAsString);
		}

		[Fact]
		public void LoginOnTheConnectedTelekom_LeavesNoHandlerForALaterResult()
		{
			Connect("Telekom");
			CloudTelekom aTelekom = (CloudTelekom)WalletManager.Singleton.Cloud;
			// The login ends at the step that opens the browser; the cloud stays connected.
			Assert.Equal((int)Result.Error, x.SetService(ServiceId.Telekom));

			// The Ok that a later login of the service reports must not reach this login's handler.
			aTelekom.OnOAuthResultEvent(new OAuthResultEventArgs(Result.Ok));
			Assert.Equal("Telekom", B(x.GetServicename()));
		}

		[Fact]
		public void UploadWallet_Twice_RunsItsCompletionHandlerOncePerCall()
		{
			Connect("Google");
			string sPath = m_aFixture.PathOf("twice.wlt");
			x.CreateWallet(U(sPath), U("Sync password 1"));

			TextWriter aOut = Console.Out;
			StringWriter aCapture = new StringWriter();
			Console.SetOut(aCapture);
			try
			{
				Assert.Equal((int)Result.Ok, x.UploadWallet(U(sPath)));
				Assert.Equal((int)Result.Ok, x.UploadWallet(U(sPath)));
			}
			finally
			{
				Console.SetOut(aOut);
			}
			Assert.Equal(2, Regex.Matches(aCapture.ToString(), "WalletManager_AsyncCompleted").Count);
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
