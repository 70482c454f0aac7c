/*
 * Prefixes messages with a severity and an optional bracketed tag before writing them to the
 * application log, e.g. Warn("Sync", "late") logs "Warn: [Sync] late".
 */
namespace Galvira
{

	/// <summary>
	/// Wrapper for finer grade logging
	/// </summary>
	class Log
	{
		public static void Warn(string s)
		{
            Galvira.AppBase.App.Singleton.Logging.Message("Warn: " + s);
		}

		public static void Warn(string tag, string s)
		{
            Galvira.AppBase.App.Singleton.Logging.Message("Warn: [" + tag + "] " + s);
		}

		public static void Error(string s)
		{
            Galvira.AppBase.App.Singleton.Logging.Message("Error: " + s);
		}

		public static void Error(string tag, string s)
		{
            Galvira.AppBase.App.Singleton.Logging.Message("Error: [" + tag + "] " + s);
		}
	}
}
