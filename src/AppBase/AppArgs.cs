/*
 * Splits command-line arguments in one pass into positional file arguments and a table of options
 * keyed by their full text, leading dash included. An option takes the next argument as its string
 * value unless that argument is itself an option or there is none, in which case the option is
 * stored as boolean true. The typed getters read the table back and return null or false when the
 * key is missing or holds the other type.
 */
using System;
using System.Collections;

namespace Galvira.AppBase
{
	/// <summary>
	/// Command line arguments, split into file args and named options.
	/// </summary>
	internal class AppArgs
	{
		//------------------------------------------------------------------------------------------
		// Public members
		//------------------------------------------------------------------------------------------

		public					AppArgs(string[] vsArgs)
								{
									// Holds an option that has been seen but not yet given a
									// value; e.g. "-lang de x.txt" sets "-lang" to "de" and adds
									// "x.txt" as a file arg, while "-v -q" stores both as true.
									string sPendingOption = null;
									for ( int i = 0; i < vsArgs.Length; i++ ) {
										string sArg = vsArgs[i];
										bool fIsOption = sArg.StartsWith("-");
										if ( sPendingOption == null ) {
											if ( fIsOption ) {
												sPendingOption = sArg;
											} else {
												m_vFileArgs.Add(sArg);
											}
										} else if ( fIsOption ) {
											SetOption(sPendingOption, true); // option without value
											sPendingOption = sArg;
										} else {
											SetOption(sPendingOption, sArg);
											sPendingOption = null;
										}
									}
									if ( sPendingOption != null ) {
										SetOption(sPendingOption, true); // trailing option without value
									}
								}

		public string[]			FileArgs
								{
									get { return (string[])m_vFileArgs.ToArray(typeof(string)); }
								}

		public object			GetOption(string sOption)
								{
									return m_vOptions[sOption];
								}

		internal void			SetOption(string sOption, object aValue)
								{
									m_vOptions[sOption] = aValue;
								}

		public string			GetStringOption(string sOption)
								{
									object aValue = m_vOptions[sOption];
									if ( aValue == null ) return null;
									if ( aValue is string ) return (string)aValue;
									return null;
								}

		public bool				GetBoolOption(string sOption)
								{
									object aValue = m_vOptions[sOption];
									if ( aValue == null ) return false;
									// An option that received a string value reads as false here,
									// e.g. "-v" directly followed by a non-dash argument.
									return ( aValue is bool ) && (bool)aValue;
								}

		//------------------------------------------------------------------------------------------
		// Private members
		//------------------------------------------------------------------------------------------

		private ArrayList		m_vFileArgs = new ArrayList();
		private Hashtable		m_vOptions = new Hashtable();
	}
}
