/*
 * Builds folders and records inside the wallet held by SPMExporter.Main.MainState, for callers
 * that pass either .NET strings or pointers to null-terminated UTF-16 strings. The IntPtr
 * overloads turn each pointer into a string and forward to the string overload, which does the
 * work. Two fields carry state between calls: the current folder, which receives records added
 * through the IntPtr methods and AddRecord, and a remembered parent OID, which decides where
 * CreateSubFolder places a folder. A folder must be created, found or assigned through
 * CurrentFolder before records are added, since the current folder starts as null.
 */
using Galvira.SubWallet.Model;
using Galvira.Util;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Galvira.AppBase;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galvira.Crypto;

namespace Galvira
{
	public class Exporter
	{
		const string LOGTAG = "Exporter";

		/// <summary>
		/// Folder type codes for CreateFolder and CreateSubFolder. GENERIC (4) and MASTERDATA (6)
		/// have no branch there, so they fall into the else case: a freshly generated schema GUID
		/// and no icon.
		/// </summary>
		public static int SPM_WALLET_FOLDER_PASSWORD = 0;
		public static int SPM_WALLET_FOLDER_BANK_ACCOUNT = 1;
		public static int SPM_WALLET_FOLDER_CREDIT_CARD = 2;
		public static int SPM_WALLET_FOLDER_MASTER_DATA = 3;
		public static int SPM_WALLET_FOLDER_GENERIC = 4;
		public static int SPM_WALLET_FOLDER_FAVORITE = 5;
		public static int SPM_WALLET_FOLDER_MASTERDATA = 6;

		/// <summary>
		/// Gates the informational message boxes below; with false none is shown.
		/// </summary>
		private static bool LOGINFO = false;

		/// <summary>
		/// Target folder for AddRecord and for the IntPtr record methods; set by CreateFolder,
		/// CreateSubFolder, FindFolder or the CurrentFolder setter.
		/// </summary>
		private WalletRecordFolder m_currentfolder = null;
		/// <summary>
		/// Parent that CreateSubFolder uses when nFirst is not 1, so consecutive calls create
		/// siblings under one parent.
		/// </summary>
		private int m_currentparentfolderOID = WalletObject.NOPARENT_OID;

		public void EnumItems()
		{
			foreach (WalletFolder folder in SPMExporter.Main.MainState.CurrentWallet.GetFolder(WalletFolder.ROOTFOLDER_OID).GetAllSubFolders(true))
			{
				if (folder.Name == "Testfolder")
					folder.OID.ToString();
				if (folder.Objects.Count > 0)
				{
					foreach (WalletObject rec in folder.Objects)
					{
					}
				}
			}
		}


		/// <summary>
		/// Only nFromRoot == 1 searches from the root; any other value, such as 2, searches from
		/// the current folder's parent.
		/// </summary>
		public int FindFolder(IntPtr name, int nFromRoot)
		{
			string sName = Marshal.PtrToStringUni(name);
			return FindFolder(sName, nFromRoot == 1);
		}

		public int FindFolder(String strName, bool bFromRoot)
		{
			// Without bFromRoot the search starts at the current folder's parent, so
			// m_currentfolder must already be set. The first folder in the returned list whose
			// name matches exactly wins.
			foreach (WalletFolder folder in SPMExporter.Main.MainState.CurrentWallet.GetFolder(bFromRoot ? WalletFolder.ROOTFOLDER_OID : m_currentfolder.ParentOID).GetAllSubFolders(true))
			{
				if (folder.Name == strName)
				{
					folder.OID.ToString();
					// The cast throws InvalidCastException if the matching folder is not a
					// WalletRecordFolder.
					m_currentfolder = (WalletRecordFolder)folder;
					m_currentparentfolderOID = folder.ParentOID;
					return 1;
				}
			}
			// On no match neither the current folder nor the remembered parent changes.
			return 0;
		}
		public void CreateFolder(int type, IntPtr name)
		{

			string sName = Marshal.PtrToStringUni(name);
			CreateFolder(type, sName);
		}

		/// <summary>
		/// Always creates a top-level folder under the root and makes it current.
		/// </summary>
		public void CreateFolder(int type, string name)
		{
			if (LOGINFO)
				MsgBox.ShowInfo("CreateFolder: " + name + "(" + type + ")");

			WalletFolderInfo info = new WalletFolderInfo();
			info.Name = name;
			// Each known type gets a fixed schema GUID and icon. An unknown type gets a new GUID
			// per call, so two such folders never share a schema.
			if (type == SPM_WALLET_FOLDER_PASSWORD)
			{
				info.SchemaGUID = "e96a0165-bd91-4167-8a6a-e94d9d22be9f";
				info.IconName = "InternetFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_BANK_ACCOUNT)
			{
				info.SchemaGUID = "2e16e708-1ed5-483e-a3e7-36c0abd9e130";
				info.IconName = "BankFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_CREDIT_CARD)
			{
				info.SchemaGUID = "6c3fd6d0-89f7-4068-b816-ee405f615445";
				info.IconName = "CardFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_MASTER_DATA)
			{
				info.SchemaGUID = "af82c458-336a-4769-a9a1-f97ae548049e";
				info.IconName = "ContactFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_FAVORITE)
			{
				info.SchemaGUID = "6f7e583a-f7b7-4f9d-8d89-917267c27260";
				info.IconName = "InternetFolder.ico";
			}
			else
				info.SchemaGUID = WalletModel.GenerateGUID();
			info.ObjectType = WalletObjectType.Table;
			info.ParentOID = WalletFolder.ROOTFOLDER_OID;
			info.OID = WalletModel.GenerateOID();
			// The new folder becomes current, and the parent resets to root, so a following
			// CreateSubFolder with nFirst other than 1 also creates a root-level folder.
			m_currentfolder = (WalletRecordFolder)SPMExporter.Main.MainState.AddFolder(info);
			m_currentparentfolderOID = WalletFolder.ROOTFOLDER_OID;
		}

		public void CreateSubFolder(int type, IntPtr name, int nFirst)
		{

			string sName = Marshal.PtrToStringUni(name);
			CreateSubFolder(type, sName, nFirst);
		}

		/// <summary>
		/// Example: CreateFolder "A", then CreateSubFolder "B" with nFirst 1 puts B under A and
		/// remembers A as parent; CreateSubFolder "C" with nFirst 0 then puts C under A beside B.
		/// The current folder is C after that.
		/// </summary>
		public void CreateSubFolder(int type, string name, int nFirst)
		{
			WalletFolderInfo info = new WalletFolderInfo();
			info.Name = name;
			if (type == SPM_WALLET_FOLDER_PASSWORD)
			{
				info.SchemaGUID = "e96a0165-bd91-4167-8a6a-e94d9d22be9f";
				info.IconName = "InternetFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_BANK_ACCOUNT)
			{
				info.SchemaGUID = "2e16e708-1ed5-483e-a3e7-36c0abd9e130";
				info.IconName = "BankFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_CREDIT_CARD)
			{
				info.SchemaGUID = "6c3fd6d0-89f7-4068-b816-ee405f615445";
				info.IconName = "CardFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_FAVORITE)
			{
				info.SchemaGUID = "6f7e583a-f7b7-4f9d-8d89-917267c27260";
				info.IconName = "InternetFolder.ico";
				Log.Warn(LOGTAG, "CreateSubFolder: SPM_WALLET_FOLDER_FAVORITE");
				if (LOGINFO)
					MsgBox.ShowInfo("CreateFolder: " + name + "(" + type + ")");
			}
			else if (type == SPM_WALLET_FOLDER_MASTER_DATA)
			{
				info.SchemaGUID = "af82c458-336a-4769-a9a1-f97ae548049e";
				info.IconName = "ContactFolder.ico";
			}
			else
				info.SchemaGUID = WalletModel.GenerateGUID();
			info.ObjectType = WalletObjectType.Table;
			// Only nFirst == 1 nests under the current folder and makes it the remembered parent
			// for later siblings.
			if (nFirst == 1)
			{
				info.ParentOID = m_currentfolder.OID;
				m_currentparentfolderOID = m_currentfolder.OID;
			}
			else
				info.ParentOID = m_currentparentfolderOID;
			info.OID = WalletModel.GenerateOID();
			// The remembered parent stays as it is, so the next non-first call adds another
			// sibling.
			m_currentfolder = (WalletRecordFolder)SPMExporter.Main.MainState.AddFolder(info);
		}

		/// <summary>
		/// Adds to the current folder. The autofill flags are true only for exactly 1, and the
		/// result is 1 when a record comes back.
		/// </summary>
		public int AddPasswordRecord(IntPtr name, IntPtr user, IntPtr password, IntPtr note, IntPtr domain, IntPtr usernameId, IntPtr passwordId, int autofill, int autofillEnabled, IntPtr tags, IntPtr keyword)
		{
			string sName = Marshal.PtrToStringUni(name);
			string sUser = Marshal.PtrToStringUni(user);
			string sPassword = Marshal.PtrToStringUni(password);
			string sNotes = Marshal.PtrToStringUni(note);
			string sDomain = Marshal.PtrToStringUni(domain);
			string sUsernameids = Marshal.PtrToStringUni(usernameId);
			string sPasswordids = Marshal.PtrToStringUni(passwordId);
			bool bAutofill = autofill == 1;
			bool bAutofillEnabled = autofillEnabled == 1;
			string sTags = Marshal.PtrToStringUni(tags);
			string sKeyword = Marshal.PtrToStringUni(keyword);
			WalletRecordObject rec = AddPasswordRecord2(m_currentfolder, sName, sUser, sPassword, sNotes, sDomain, sUsernameids, sPasswordids, bAutofill, bAutofillEnabled, sTags, sKeyword);
			if (rec != null)
				return 1;
			return 0;
		}
		public WalletRecordObject AddPasswordRecord2(WalletFolder folder, String name, String user, String password, String note, String domain, String strUsernameId, String strPasswordId, bool bAutofill, bool bAutofillEnabled, String strTags, String strKeyword)
		{
			WalletRecordObject rec = new WalletRecordObject((WalletRecordFolder)folder);
			// Fields are written between BeginUpdate and EndUpdate. The record is inserted into
			// the folder's collection and linked back to it before EndUpdate.
			rec.BeginUpdate();
			// Each record gets a new OID; UpdateStamp is local time formatted with the current
			// culture.
			rec["OID"] = WalletModel.GenerateOID().ToString();
			rec["UpdateStamp"] = DateTime.Now.ToString();
			rec["Name"] = name;
			rec["IconName"] = "InternetRecord.ico";
			rec["Notes"] = note;
			rec["UserID"] = user;
			rec["Password"] = password;
			rec["Domain"] = domain;
			rec["UsernameId"] = strUsernameId;
			rec["PasswordId"] = strPasswordId;
			// The wallet stores flags as the strings "1" and "0".
			rec["Autofill"] = bAutofill ? "1" : "0";
			rec["AutofillEnabled"] = bAutofillEnabled ? "1" : "0";
			rec["Tags"] = strTags;
			rec["Keyword"] = strKeyword;
			folder.Objects.InsertObject(rec);
			rec.SetObjectsCollection(folder.Objects);
			rec.EndUpdate();
			if (LOGINFO)
				MsgBox.ShowInfo(folder.Name + "::AddPasswordRecord: " + name + " Paswoword: " + password);
			return rec;
		}
		/// <summary>
		/// Writes the same fields as AddPasswordRecord2 in the same order, with no message box.
		/// </summary>
		public WalletRecordObject AddFavoriteRecord2(WalletFolder folder, String name, String user, String password, String note, String domain, String strUsernameId, String strPasswordId, bool bAutofill, bool bAutofillEnabled, String strTags, String strKeyword)
		{
			WalletRecordObject rec = new WalletRecordObject((WalletRecordFolder)folder);
			rec.BeginUpdate();
			rec["OID"] = WalletModel.GenerateOID().ToString();
			rec["UpdateStamp"] = DateTime.Now.ToString();
			rec["Name"] = name;
			rec["IconName"] = "InternetRecord.ico";
			rec["Notes"] = note;
			rec["UserID"] = user;
			rec["Password"] = password;
			rec["Domain"] = domain;
			rec["UsernameId"] = strUsernameId;
			rec["PasswordId"] = strPasswordId;
			rec["Autofill"] = bAutofill ? "1" : "0";
			rec["AutofillEnabled"] = bAutofillEnabled ? "1" : "0";
			rec["Tags"] = strTags;
			rec["Keyword"] = strKeyword;
			folder.Objects.InsertObject(rec);
			rec.SetObjectsCollection(folder.Objects);
			rec.EndUpdate();
			return rec;
		}
		/// <summary>
		/// Generic record in the current folder. Each key is a field name, and its value is taken
		/// from the same index in aValues.
		/// </summary>
		public int AddRecord(int iType, String sName, String[] aKeys, String[] aValues)
		{
			// Mismatched array lengths return 0 without creating anything.
			if (aKeys.Length != aValues.Length)
			{
				return 0;
			}
			WalletRecordObject rec = new WalletRecordObject(m_currentfolder);
			rec.BeginUpdate();
			rec["OID"] = WalletModel.GenerateOID().ToString();
			rec["UpdateStamp"] = DateTime.Now.ToString();
			rec["Name"] = sName;
			rec["IconName"] = "InternetRecord.ico";
			// Caller keys are written after the fixed fields, so a key such as "Name" is assigned
			// after them.
			for (int i = 0; i < aKeys.Length; i++)
			{
				rec[aKeys[i]] = aValues[i];
			}
			m_currentfolder.Objects.InsertObject(rec);
			rec.SetObjectsCollection(m_currentfolder.Objects);
			rec.EndUpdate();
			return 1;
		}

		/// <summary>
		/// Marshals the pointers and adds an account record to the current folder, returning 1 when
		/// a record comes back.
		/// </summary>
		public int AddAccountRecord(IntPtr name, IntPtr bankname, IntPtr bankcode, IntPtr acctno, IntPtr user, IntPtr password, IntPtr note, IntPtr domain, IntPtr iban, IntPtr bic)
		{
			string sName = Marshal.PtrToStringUni(name);
			string sBankName = Marshal.PtrToStringUni(bankname);
			string sBankCode = Marshal.PtrToStringUni(bankcode);
			string sAcctNo = Marshal.PtrToStringUni(acctno);
			string sUser = Marshal.PtrToStringUni(user);
			string sPassword = Marshal.PtrToStringUni(password);
			string sNotes = Marshal.PtrToStringUni(note);
			string sDomain = Marshal.PtrToStringUni(domain);
			string sIBAN = Marshal.PtrToStringUni(iban);
			string sBIC = Marshal.PtrToStringUni(bic);
			WalletRecordObject rec = AddAccountRecord(m_currentfolder, sName, sBankName, sBankCode, sAcctNo, sUser, sPassword, sNotes, sDomain, sIBAN, sBIC);
			if (rec != null)
				return 1;
			return 0;
		}
		public WalletRecordObject AddAccountRecord(WalletFolder folder, String name, String bankname, String bankcode, String acctno, String user, String password, String note, String domain, String iban, String bic)
		{
			WalletRecordObject rec = new WalletRecordObject((WalletRecordFolder)folder);
			rec.BeginUpdate();
			rec["OID"] = WalletModel.GenerateOID().ToString();
			rec["UpdateStamp"] = DateTime.Now.ToString();
			rec["Name"] = name;
			rec["IconName"] = "BankRecord.ico";
			rec["Notes"] = note;
			rec["BankName"] = bankname;
			rec["BankCode"] = bankcode;
			rec["AcctNo"] = acctno;
			rec["Domain"] = domain;
			rec["UserID"] = user;
			// The password argument is stored in the "PIN" field.
			rec["PIN"] = password;
			rec["IBAN"] = iban;
			rec["BIC"] = bic;
			folder.Objects.InsertObject(rec);
			rec.SetObjectsCollection(folder.Objects);
			rec.EndUpdate();
			return rec;
		}

		/// <summary>
		/// Marshals the pointers and adds a card record to the current folder.
		/// </summary>
		public int AddCardRecord(IntPtr name, IntPtr cardtype, IntPtr cardno, IntPtr pin, IntPtr cardholder, IntPtr cardissuer, IntPtr validfrom, IntPtr validthru, IntPtr extra)
		{
			string sName = Marshal.PtrToStringUni(name);
			string sCardType = Marshal.PtrToStringUni(cardtype);
			string sCardNo = Marshal.PtrToStringUni(cardno);
			string sPIN = Marshal.PtrToStringUni(pin);
			string sCardHolder = Marshal.PtrToStringUni(cardholder);
			string sCardIssuer = Marshal.PtrToStringUni(cardissuer);
			string sValidFrom = Marshal.PtrToStringUni(validfrom);
			string sValidThru = Marshal.PtrToStringUni(validthru);
			string sExtra = Marshal.PtrToStringUni(extra);
			WalletRecordObject rec = AddCardRecord(m_currentfolder, sName, sCardType, sCardNo, sPIN, sCardHolder, sCardIssuer, sValidFrom, sValidThru, sExtra);
			if (rec != null)
				return 1;
			return 0;
		}
		public WalletRecordObject AddCardRecord(WalletFolder folder, String name, String cardtype, String cardno, String pin, String cardholder, String cardissuer, String validfrom, String validthru, String extra)
		{
			WalletRecordObject rec = new WalletRecordObject((WalletRecordFolder)folder);
			rec.BeginUpdate();
			rec["OID"] = WalletModel.GenerateOID().ToString();
			rec["UpdateStamp"] = DateTime.Now.ToString();
			rec["Name"] = name;
			rec["IconName"] = "CardRecord.ico";
			// Notes are always empty, and the extra argument goes into "CardSecurityCode".
			rec["Notes"] = "";
			rec["CardType"] = cardtype;
			rec["CardNo"] = cardno;
			rec["PIN"] = pin;
			rec["CardHolder"] = cardholder;
			rec["CardIssuer"] = cardissuer;
			rec["ValidFrom"] = validfrom;
			rec["ValidThru"] = validthru;
			rec["CardSecurityCode"] = extra;
			folder.Objects.InsertObject(rec);
			rec.SetObjectsCollection(folder.Objects);
			rec.EndUpdate();
			return rec;
		}
		/// <summary>
		/// Lets callers choose the target folder directly; setting it leaves the remembered parent
		/// OID unchanged.
		/// </summary>
		public WalletRecordFolder CurrentFolder
		{
			get
			{
				return m_currentfolder;
			}
			set
			{
				if (value != m_currentfolder)
				{
					m_currentfolder = value;
				}
			}
		}
	}
}
