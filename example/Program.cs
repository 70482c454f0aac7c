/*
 * Plays the part of the password-manager program that loads SPMExporter.dll through COM, and no
 * more: it creates SPMExporterImpl, calls Init, then makes one call per input line, e.g.
 *   CreateFolder 0 "Web logins"
 * IntPtr parameters get a UTF-16 copy of the word, int a number, string[] the items split on '|';
 * ints are printed as numbers, IntPtr returns are read as BSTRs.
 * SPM_CLOUD_STANDIN=http://127.0.0.1:PORT points the cloud services' hosts at the stand-in server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SPMExporter;

static class Program
{
	static void Main(string[] args)
	{
		string sStandIn = Environment.GetEnvironmentVariable("SPM_CLOUD_STANDIN");
		if (!string.IsNullOrEmpty(sStandIn))
			CloudRedirect.Register(sStandIn);

		SPMExporterImpl aExporter = new SPMExporterImpl();
		aExporter.Init(args);

		string sLine;
		while ((sLine = Console.ReadLine()) != null) {
			List<string> vsWords = Regex.Matches(sLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
				.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
			if (vsWords.Count == 0 || vsWords[0].StartsWith("#"))
				continue;
			MethodInfo aMethod = typeof(SPMExporterImpl).GetMethods()
				.FirstOrDefault(m => m.Name == vsWords[0] && m.GetParameters().Length == vsWords.Count - 1);
			if (aMethod == null) {
				Console.WriteLine("{0}: no such call with {1} argument(s)", vsWords[0], vsWords.Count - 1);
				continue;
			}
			ParameterInfo[] vaParams = aMethod.GetParameters();
			object[] vaArgs = new object[vaParams.Length];
			for (int i = 0; i < vaParams.Length; i++) {
				string sWord = vsWords[i + 1];
				Type aType = vaParams[i].ParameterType;
				if (aType == typeof(IntPtr))
					vaArgs[i] = Marshal.StringToHGlobalUni(sWord);
				else if (aType == typeof(int))
					vaArgs[i] = int.Parse(sWord);
				else if (aType == typeof(string[]))
					vaArgs[i] = sWord.Split('|');
				else
					vaArgs[i] = sWord;
			}
			object aResult = aMethod.Invoke(aExporter, vaArgs);
			foreach (object aArg in vaArgs)
				if (aArg is IntPtr)
					Marshal.FreeHGlobal((IntPtr)aArg);
			if (aResult is IntPtr) {
				Console.WriteLine("{0} -> {1}", aMethod.Name, Marshal.PtrToStringBSTR((IntPtr)aResult));
				Marshal.FreeBSTR((IntPtr)aResult);
			}
			else if (aResult != null)
				Console.WriteLine("{0} -> {1}", aMethod.Name, aResult);
		}
	}
}
