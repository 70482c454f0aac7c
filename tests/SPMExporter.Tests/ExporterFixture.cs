using System;
using System.IO;
using System.Runtime.InteropServices;
using SPMExporter;
using Xunit;

// The library keeps process-wide state (the App singleton, the open wallet): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPMExporter.Tests
{
	/// <summary>
	/// One SPMExporterImpl for all tests, after Init, as the program holds it: the App singleton
	/// is process-wide. The test host's HOME (test.runsettings) is emptied first, so the settings
	/// (HKCU under Mono) start empty.
	/// </summary>
	public sealed class ExporterFixture
	{
		public readonly SPMExporterImpl Exporter = new SPMExporterImpl();
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "spmexporter-tests", "work");

		public ExporterFixture()
		{
			string sHome = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if (sHome.StartsWith(Path.Combine(Path.GetTempPath(), "spmexporter-tests")) && Directory.Exists(sHome))
				Directory.Delete(sHome, true);
			if (Directory.Exists(Dir))
				Directory.Delete(Dir, true);
			Directory.CreateDirectory(Dir);
			Exporter.Init(new string[0]);
		}

		/// <summary>A UTF-16 copy of s, as the program passes strings.</summary>
		public static IntPtr U(string s)
		{
			return Marshal.StringToHGlobalUni(s);
		}

		/// <summary>The text of a BSTR that the library returned.</summary>
		public static string B(IntPtr p)
		{
			string s = Marshal.PtrToStringBSTR(p);
			Marshal.FreeBSTR(p);
			return s;
		}

		public string PathOf(string sName)
		{
			return Path.Combine(Dir, sName);
		}
	}

	[CollectionDefinition("Exporter")]
	public class ExporterCollection : ICollectionFixture<ExporterFixture>
	{
	}
}
