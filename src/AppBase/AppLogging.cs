/*
 * Appends diagnostic lines to one log file, whose path is set at construction from the folder plus
 * the base name plus ".log". Each line starts with the local time to the millisecond. Exception
 * adds its context and the full exception text, then writes through Message. A lock held by each
 * instance serializes writes made through that instance.
 */
using System;
using System.IO;

namespace Galvira.AppBase
{
	/// <summary>
	/// Diagnostic log: appends time-stamped lines to BaseName.log in the given folder.
	/// </summary>
	internal sealed class AppLogging
	{
		//------------------------------------------------------------------------------------------
		// Public members
		//------------------------------------------------------------------------------------------

		public					AppLogging(string sPath, string sBaseName)
								{
									m_sLogPathName = Path.Combine(sPath, sBaseName + ".log");
								}

		public void				Message(string sMessage)
								{
									string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sMessage + Environment.NewLine;
									// The lock belongs to the instance, so two AppLogging objects
									// writing to the same file are not serialized against each
									// other.
									lock ( m_aLock ) {
										File.AppendAllText(m_sLogPathName, sLine);
									}
								}

		public void				Exception(Exception aException, string sContext)
								{
									Message("Exception in " + sContext + ": " + aException.ToString());
								}

		//------------------------------------------------------------------------------------------
		// Private members
		//------------------------------------------------------------------------------------------

		private string			m_sLogPathName;
		private readonly object	m_aLock = new object();
	}
}
