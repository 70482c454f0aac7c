// Job 1 (Init): the App singleton from the shipped Manifest.xml, its settings and log, and the
// refusal of a Manifest.xml changed after its hash was computed.
using System;
using System.IO;
using Galvira.AppBase;
using Microsoft.Win32;
using Xunit;

namespace SPMExporter.Tests
{
	[Collection("Exporter")]
	public class AppStartTests
	{
		[Fact]
		public void InitCreatesAppFromManifestWithSettingsAndLog()
		{
			App aApp = App.Singleton;
			Assert.NotNull(aApp);
			Assert.Equal("Quatetec", aApp.Manifest.AppPublisher);
			Assert.Equal("SPMExporter", aApp.Manifest.AppBaseName);
			Assert.Equal("SPMExporter", aApp.Caption);

			aApp.Settings.SetValue("AppStartTests_Value", "42");
			Assert.Equal(42, aApp.Settings.GetIntValue("AppStartTests_Value", 0));
			using (RegistryKey aKey = Registry.CurrentUser.OpenSubKey(@"Software\Quatetec\SPMExporter"))
				Assert.Equal("42", (string)aKey.GetValue("AppStartTests_Value"));

			string sLog = File.ReadAllText(Path.Combine(aApp.AppDataPath, "SPMExporter.log"));
			Assert.Contains("SPMExporter.dll: Init", sLog);
		}

		[Fact]
		public void ChangedManifestIsRefused()
		{
			// The dll in a folder of its own with a Manifest.xml changed after its hash was computed,
			// started in an AppDomain of its own (the singleton is per domain). The domain is not
			// unloaded: unloading it crashes Mono's test host.
			string sBinDir = Path.GetDirectoryName(typeof(App).Assembly.Location);
			string sDir = Path.Combine(Path.GetTempPath(), "spmexporter-tests", "changed-manifest");
			Directory.CreateDirectory(sDir);
			foreach (string sFile in new string[] { "SPMExporter.dll", "Galvira.Stubs.dll", "Newtonsoft.Json.dll", "SPMExporter.Tests.dll", "xunit.core.dll", "xunit.abstractions.dll" })
				File.Copy(Path.Combine(sBinDir, sFile), Path.Combine(sDir, sFile), true);
			string sManifest = File.ReadAllText(Path.Combine(sBinDir, "Manifest.xml"));
			File.WriteAllText(Path.Combine(sDir, "Manifest.xml"), sManifest.Replace("<AppBaseName>SPMExporter<", "<AppBaseName>Other<"));

			AppDomainSetup aSetup = new AppDomainSetup();
			aSetup.ApplicationBase = sDir;
			AppDomain aDomain = AppDomain.CreateDomain("changed-manifest", null, aSetup);
			string sCurrentDir = Environment.CurrentDirectory;
			try
			{
				ApplicationException aException = Assert.Throws<ApplicationException>(() => aDomain.DoCallBack(CreateApp));
				Assert.Equal("Failed to load Manifest.xml!", aException.Message);
			}
			finally
			{
				Environment.CurrentDirectory = sCurrentDir;
			}
		}

		private static void CreateApp()
		{
			App.CreateAppSingleton(new string[0]);
		}
	}
}
