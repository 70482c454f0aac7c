/*
 * Defines a general outcome code where Ok is -1 and Canceled is 0, so FirstUser, None, Error and
 * Timeout take the values 1 to 4.
 */
using System.Windows.Forms;

using Galvira.SubWallet.Model;
using Galvira.Util;

//=============================================================================
//  local enums
//=============================================================================

public enum Result
{
	Ok = -1,
	Canceled = 0,
	FirstUser,
	None,
	Error,
	Timeout,
};
