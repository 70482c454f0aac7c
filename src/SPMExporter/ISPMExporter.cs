/*
 * Declares the exporter's operations: selecting a service, creating, opening, uploading or
 * downloading a wallet, and adding folders plus password, account and card records. Text crosses
 * the interface as pointer-sized IntPtr values, and most results come back as int codes rather
 * than .NET strings or exceptions.
 */
using System;

namespace SPMExporter
{
	public interface ISPMExporter
	{
		void Init(string[] args);
		int SetService(int serviceId);
		int GetServiceId();
		void Cancel();
		IntPtr GetServicename();
		IntPtr GetServiceDisplayName();
		void CreateWallet(IntPtr wallet, IntPtr password);
		void OpenWallet(IntPtr wallet, IntPtr password);
		void CloseWallet();
		int UploadWallet(IntPtr wallet);
		int DownloadWallet(IntPtr wallet);
		void EnumItems();
		void CreateFolder(int type, IntPtr name);
		void CreateSubFolder(int type, IntPtr name, int nFirst);
		int FindFolder(IntPtr name, int nFromRoot);
		/// <summary>
		/// Flag arguments such as autofill and autofillEnabled are passed as ints rather than
		/// bools.
		/// </summary>
		int AddPasswordRecord(IntPtr name, IntPtr user, IntPtr password, IntPtr note, IntPtr domain, IntPtr usernameId, IntPtr passwordId, int autofill, int autofillEnabled, IntPtr tags, IntPtr keyword);
		int AddAccountRecord(IntPtr name, IntPtr bankname, IntPtr bankcode, IntPtr acctno, IntPtr user, IntPtr password, IntPtr note, IntPtr domain, IntPtr iban, IntPtr bic);
		int AddCardRecord(IntPtr name, IntPtr cardtype, IntPtr cardno, IntPtr pin, IntPtr cardholder, IntPtr cardissuer, IntPtr validfrom, IntPtr validthru, IntPtr extra);
		int IsAuthorized();
		int FindAllFiles();
		IntPtr GetLastErrorInfo();
	}
}
