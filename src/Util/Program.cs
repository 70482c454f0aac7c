/*
 * Runs a hidden Windows Forms host that lets native callers authorize Dropbox access through
 * OAuth, create, open, close and upload a wallet file, and fill an open wallet with folders and
 * password, bank account and card records. Authorization runs from Main or HandleAuth through
 * Authorize: AuthorizationInit builds the Dropbox object, AuthorizationDo starts the OAuth
 * exchange, and two event handlers show dialogs, store an encrypted token in the app settings and
 * end the message loop with Application.Exit. Wallet editing shares state across calls. OpenWallet
 * loads m_aSubFile into the model, CreateFolder, FindFolder and CreateSubFolder set the current
 * folder, the IntPtr Add*Record overloads insert into that folder, and CloseWallet closes the
 * model and then the file. Started with -registerassembly, Main only registers the exporter DLL.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using Galvira;
using Galvira.Util;
using Galvira.Crypto;
using Galvira.AppBase;
using Galvira.SubWallet.Model;
using Galvira.SubFileSystem;
using System.Windows.Forms;
using System.Drawing;

namespace Galvira.Util
{
	/// <summary>
	/// The numeric values are set explicitly, so reordering the members does not change them.
	/// </summary>
	public enum DropboxState
	{
		/// <summary>
		/// Null.
		/// </summary>
		Null = 0,

		/// <summary>
		/// Authorized.
		/// </summary>
		Authorized = 1,

		/// <summary>
		/// Authorizing.
		/// </summary>
		Authorizing = 2,
		
		/// <summary>
		/// Finding all files.
		/// </summary>
		FindingAllFiles = 3,

		/// <summary>
		/// Pushing a file.
		/// </summary>
		PushingFile = 4,

		/// <summary>
		/// Pulling a file.
		/// </summary>
		PullingFile = 5
	}
}

namespace SPMExporter
{
	/// <summary>
	/// The members come in pairs where the IntPtr version reads null-terminated UTF-16 strings with
	/// Marshal.PtrToStringUni and forwards them to the string version. The pointer record methods
	/// report 1 or 0 where the string versions return the record object.
	/// </summary>
	public interface ISPMExporter
	{
		/// <summary>
		/// Target folder for the pointer-based Add*Record calls. CreateFolder, CreateSubFolder and
		/// FindFolder replace it through the backing field.
		/// </summary>
		WalletRecordFolder CurrentFolder { get; set; }
		void AuthorizationInit();
		void AuthorizationDo();
		void Authorize();
		int IsAuthorized();
		void Init(string[] args);
		
		int HandleAuth();
		void CreateWallet(IntPtr wallet, IntPtr password);
		void OpenWallet(IntPtr wallet, IntPtr password);
		void CloseWallet();
		void UploadWallet(IntPtr wallet);
		
		void EnumItems();
		
		int FindFolder(IntPtr name, int nFromRoot);
		int FindFolder(string strName, int nFromRoot);
		void CreateFolder(int type, IntPtr name);
		void CreateFolder(int type, string name);
		void CreateSubFolder(int type, IntPtr name, int nFirst);
		void CreateSubFolder(int type, string name, int nFirst);
		
		int AddPasswordRecord(IntPtr name, IntPtr user, IntPtr password, IntPtr note, IntPtr domain);
		WalletRecordObject AddPasswordRecord2(WalletFolder folder, string name, string user, string password, string note, string domain);
		int AddAccountRecord(IntPtr name, IntPtr bankname, IntPtr bankcode, IntPtr acctno, IntPtr user, IntPtr password, IntPtr note, IntPtr domain, IntPtr iban, IntPtr bic);
		WalletRecordObject AddAccountRecord(WalletFolder folder, string name, string bankname, string bankcode, string acctno, string user, string password, string note, string domain, string iban, string bic);
		int AddCardRecord(IntPtr name, IntPtr cardtype, IntPtr cardno, IntPtr pin, IntPtr cardholder, IntPtr cardissuer, IntPtr validfrom, IntPtr validthru, IntPtr extra);
		WalletRecordObject AddCardRecord(WalletFolder folder, string name, string cardtype, string cardno, string pin, string cardholder, string cardissuer, string validfrom, string validthru, string extra);
	}

	// http://msdn.microsoft.com/en-us/library/aa645596%28VS.71%29.aspx
	
	public class Program : Form, ISPMExporter
	{		
		// http://msdn.microsoft.com/en-us/library/ms173102.aspx
		public int AddPasswordRecord(IntPtr name, IntPtr user, IntPtr password, IntPtr note, IntPtr domain)
		{
			// Each pointer is read as a UTF-16 string before the record is built. The record goes
			// into CurrentFolder, so a folder must have been created or found first.
			string strname = Marshal.PtrToStringUni(name);
			string struser = Marshal.PtrToStringUni(user);
			string strpassword = Marshal.PtrToStringUni(password);
			string strnote = Marshal.PtrToStringUni(note);
			string strdomain = Marshal.PtrToStringUni(domain);
			// Turns the object result into an int for native callers: 1 when a record object comes
			// back, 0 otherwise.
			if (AddPasswordRecord2(CurrentFolder, strname, struser, strpassword, strnote, strdomain) != null)
				return 1;
			return 0;
		}
		
		public WalletRecordObject AddPasswordRecord2(WalletFolder folder, string name, string user, string password, string note, string domain)
		{
			// The WalletRecordFolder cast throws InvalidCastException for any other WalletFolder
			// subtype.
			WalletRecordObject aWalletRecordObject = new WalletRecordObject((WalletRecordFolder)folder);
			// All fields are assigned between BeginUpdate and EndUpdate, so the record is finished
			// only after its insertion into the folder below.
			aWalletRecordObject.BeginUpdate();
			// Every record gets a newly generated OID and the local time as its update stamp.
			aWalletRecordObject["OID"] = WalletModel.GenerateOID().ToString();
			aWalletRecordObject["UpdateStamp"] = DateTime.Now.ToString();
			aWalletRecordObject["Name"] = name;
			aWalletRecordObject["IconName"] = "InternetRecord.ico";
			aWalletRecordObject["Notes"] = note;
			
			aWalletRecordObject["Domain"] = domain;
			aWalletRecordObject["UserID"] = user;
			aWalletRecordObject["Password"] = password;

			// Inserts the record into the folder's collection and then links the record back to
			// that same collection before EndUpdate.
			folder.Objects.InsertObject(aWalletRecordObject);
			aWalletRecordObject.SetObjectsCollection(folder.Objects);
			aWalletRecordObject.EndUpdate();
			return aWalletRecordObject;
		}

		// http://msdn.microsoft.com/en-us/library/ms173102.aspx
		public int AddAccountRecord(IntPtr name, IntPtr bankname, IntPtr bankcode, IntPtr acctno, IntPtr user, IntPtr password, IntPtr note, IntPtr domain, IntPtr iban, IntPtr bic)
		{
			string strname = Marshal.PtrToStringUni(name);
			string strbankname = Marshal.PtrToStringUni(bankname);
			string strbankcode = Marshal.PtrToStringUni(bankcode);
			string stracctno = Marshal.PtrToStringUni(acctno);
			string struser = Marshal.PtrToStringUni(user);
			string strpassword = Marshal.PtrToStringUni(password);
			string strnote = Marshal.PtrToStringUni(note);
			string strdomain = Marshal.PtrToStringUni(domain);
			string striban = Marshal.PtrToStringUni(iban);
			string strbic = Marshal.PtrToStringUni(bic);
			// Same conversion as AddPasswordRecord: all ten pointers become strings, and the
			// record lands in CurrentFolder with 1 or 0 as the result.
			if (AddAccountRecord(CurrentFolder, strname, strbankname, strbankcode, stracctno, struser, strpassword, strnote, strdomain, striban, strbic) != null)
				return 1;
			return 0;
		}
		
		public WalletRecordObject AddAccountRecord(WalletFolder folder, string name, string bankname, string bankcode, string acctno, string user, string password, string note, string domain, string iban, string bic)
		{
			// Builds a bank account record in the same steps as the password record, with the bank
			// icon and the account fields.
			WalletRecordObject aWalletRecordObject = new WalletRecordObject((WalletRecordFolder)folder);
			aWalletRecordObject.BeginUpdate();
			aWalletRecordObject["OID"] = WalletModel.GenerateOID().ToString();
			aWalletRecordObject["UpdateStamp"] = DateTime.Now.ToString();
			aWalletRecordObject["Name"] = name;
			aWalletRecordObject["IconName"] = "BankRecord.ico";
			aWalletRecordObject["Notes"] = note;
			
			aWalletRecordObject["BankName"] = bankname;
			aWalletRecordObject["BankCode"] = bankcode;
			aWalletRecordObject["AcctNo"] = acctno;
			aWalletRecordObject["Domain"] = domain;
			aWalletRecordObject["UserID"] = user;
			// The password argument is stored under the PIN field, not a Password field.
			aWalletRecordObject["PIN"] = password;
			aWalletRecordObject["IBAN"] = iban;
			aWalletRecordObject["BIC"] = bic;

			folder.Objects.InsertObject(aWalletRecordObject);
			aWalletRecordObject.SetObjectsCollection(folder.Objects);
			aWalletRecordObject.EndUpdate();
			return aWalletRecordObject;
		}
		
		// http://msdn.microsoft.com/en-us/library/ms173102.aspx
		public int AddCardRecord(IntPtr name, IntPtr cardtype, IntPtr cardno, IntPtr pin, IntPtr cardholder, IntPtr cardissuer, IntPtr validfrom, IntPtr validthru, IntPtr extra)
		{
			string strname = Marshal.PtrToStringUni(name);
			string strcardtype = Marshal.PtrToStringUni(cardtype);
			string strcardno = Marshal.PtrToStringUni(cardno);
			string strpin = Marshal.PtrToStringUni(pin);
			string strcardholder = Marshal.PtrToStringUni(cardholder);
			string strcardissuer = Marshal.PtrToStringUni(cardissuer);
			string strvalidfrom = Marshal.PtrToStringUni(validfrom);
			string strvalidthru = Marshal.PtrToStringUni(validthru);
			string strextra = Marshal.PtrToStringUni(extra);
			// Same conversion as the other pointer overloads: nine strings in, 1 or 0 out, record
			// placed in CurrentFolder.
			if (AddCardRecord(CurrentFolder, strname, strcardtype, strcardno, strpin, strcardholder, strcardissuer, strvalidfrom, strvalidthru, strextra) != null)
				return 1;
			return 0;
		}
		
		public WalletRecordObject AddCardRecord(WalletFolder folder, string name, string cardtype, string cardno, string pin, string cardholder, string cardissuer, string validfrom, string validthru, string extra)
		{
			WalletRecordObject aWalletRecordObject = new WalletRecordObject((WalletRecordFolder)folder);
			aWalletRecordObject.BeginUpdate();
			aWalletRecordObject["OID"] = WalletModel.GenerateOID().ToString();
			aWalletRecordObject["UpdateStamp"] = DateTime.Now.ToString();
			aWalletRecordObject["Name"] = name;
			aWalletRecordObject["IconName"] = "CardRecord.ico";
			// Card records take no note argument, so Notes is always set to an empty string.
			aWalletRecordObject["Notes"] = string.Empty;
			
			aWalletRecordObject["CardType"] = cardtype;
			aWalletRecordObject["CardNo"] = cardno;
			aWalletRecordObject["PIN"] = pin;
			aWalletRecordObject["CardHolder"] = cardholder;
			aWalletRecordObject["CardIssuer"] = cardissuer;
			aWalletRecordObject["ValidFrom"] = validfrom;
			aWalletRecordObject["ValidThru"] = validthru;
			// The extra argument is stored as the card security code.
			aWalletRecordObject["CardSecurityCode"] = extra;

			folder.Objects.InsertObject(aWalletRecordObject);
			aWalletRecordObject.SetObjectsCollection(folder.Objects);
			aWalletRecordObject.EndUpdate();
			return aWalletRecordObject;
		}
		
		/// <summary>
		/// Folder type codes accepted by CreateFolder and CreateSubFolder. Any value other than 0
		/// to 3 takes the generic branch there.
		/// </summary>
		public static int SPM_WALLET_FOLDER_PASSWORD = 0;
		public static int SPM_WALLET_FOLDER_BANK_ACCOUNT = 1;
		public static int SPM_WALLET_FOLDER_CREDIT_CARD = 2;
		public static int SPM_WALLET_FOLDER_MASTER_DATA = 3;
		public static int SPM_WALLET_FOLDER_GENERIC = 4;
		
		
		// http://msdn.microsoft.com/en-us/library/aa645596%28VS.71%29.aspx

		/// <summary>
		/// Dropbox object used to manage the Dropbox account.
		/// </summary>
		private Dropbox m_aDropBox = null;
		
		/// <summary>
		/// Backing field that FindFolder, CreateFolder and CreateSubFolder write directly,
		/// bypassing the property setter.
		/// </summary>
		private WalletRecordFolder m_currentfolder = null;
		public WalletRecordFolder CurrentFolder
		{
		    get
		    {
		        return m_currentfolder;
		    }
		    set
		    {
		        // Assigning the same folder again leaves the field untouched.
		        if (value != m_currentfolder)
		        {
		            m_currentfolder = value;
		        }
		    }
		}

		/// <summary>
		/// OID of the parent that CreateSubFolder uses when nFirst is not 1. CreateFolder resets it
		/// to 0, FindFolder sets it to the match's parent, and CreateSubFolder with nFirst 1 sets
		/// it to the current folder.
		/// </summary>
		private int m_currentparentfolder = 0;
		
		/// <summary>
		/// Creates the App singleton for callers that do not start through Main. A failure is shown
		/// in a message box and logged, and the method returns normally, so later App.Singleton
		/// calls must not assume success.
		/// </summary>
		public void Init(string[] args)
		{
			try
			{
				// Get our singleton App object which is globally available
				// throughout the app.
				// Manifest singleton must be created before any other
				// singleton objects. Possibly need to pass in commandline
				// args in some cases.
				App.CreateAppSingleton(args);
			}
			catch (Exception exception)
			{
                MessageBox.Show(exception.Message, "Could not create singleton");
				Console.WriteLine("Manifest Exception {0}", exception.Message);
			}
		}
		
		
		/// <summary>
		/// Reads the encrypted manifest parameter and decrypts it with the parameter name as the
		/// password. Only a result with exactly two '&amp;' parts creates the Dropbox client. For
		/// example, "id&amp;secret" gives client id "id" and secret "secret", while "a&amp;b&amp;c"
		/// splits into three parts and creates nothing.
		/// </summary>
		public void AuthorizationInit()
		{
		    Console.WriteLine("In AuthorizationInit()");
			Galvira.AppBase.AppManifest aManifest = Galvira.AppBase.App.Singleton.Manifest;
			string param = "WalletManager_Dropbox";
			if (aManifest.AppParameters.ContainsKey(param))
			{
				string sClientIdAndSecret = aManifest.AppParameters[param];
				CrySimpleCrypt crypt = new CrySimpleCrypt();
				crypt.SetPassword(param);
				sClientIdAndSecret = crypt.Decrypt(sClientIdAndSecret);
				
				char[] vcSeparator = { '&' };
				string[] vsClientIdAndSecret = sClientIdAndSecret.Split(vcSeparator);
				if (vsClientIdAndSecret!=null)
				if (vsClientIdAndSecret.Length == 2)
				{
					string clientid = vsClientIdAndSecret[0];
					string clientsecret = vsClientIdAndSecret[1];
					m_aDropBox = new Dropbox(clientid, clientsecret);
				}
			}
			
		}

		/// <summary>
		/// Token secret captured when the Authorization event fires, then passed back to
		/// RequestToken after the user confirms in the dialog.
		/// </summary>
		string m_strRequestToken = null;
		/// <summary>
		/// Requires AuthorizationInit to have created m_aDropBox. It subscribes before requesting
		/// temporary credentials so the Authorization event is not missed.
		/// </summary>
		public void AuthorizationDo()
		{
		    Console.WriteLine("In AuthorizationDo()");
			m_aDropBox.OAuth.Authorization += OAuth_Authorization;
			m_aDropBox.OAuth.RequestTemporaryCredentials(null);
		}
		
		/// <summary>
		/// Guards the Authorized subscription in ShowAuthorizationMessage so a repeated OK adds the
		/// handler only once.
		/// </summary>
		private bool m_bHandlerAdded = false;
		/// <summary>
		/// Runs when temporary credentials arrive. It saves the token secret, opens the
		/// authorization URL with the shell's default handler, and then asks the user to confirm.
		/// </summary>
		private void OAuth_Authorization(object sender, EventArgs e)
		{
			m_bHandlerAdded = false;
			m_strRequestToken = m_aDropBox.OAuth.GetTokenSecret();
			string url = m_aDropBox.OAuth.BuildAuthorizationUrl();
			Process.Start(url);
			ShowAuthorizationMessage();
		}

		/// <summary>
		/// On OK it subscribes OAuth_Authorized if needed and requests the access token with the
		/// saved value. On Cancel it closes the form and exits the message loop, which ends
		/// HandleAuth's Application.Run or Main's.
		/// </summary>
		private void ShowAuthorizationMessage()
		{
			string s = Galvira.Util.Txt.Get("Dropbox_OAuth_Start");
			DialogResult result = MessageBox.Show(s, "Quatetec Password Manager 14", MessageBoxButtons.OKCancel);

			if (result == DialogResult.OK)
			{
				if (m_bHandlerAdded == false)
				{
					m_aDropBox.OAuth.Authorized += OAuth_Authorized;
					m_bHandlerAdded = true;
				}
				m_aDropBox.OAuth.RequestToken(m_strRequestToken);
				return;
			}
			// User cancel
			this.Close();
			Application.Exit();
		}

		/// <summary>
		/// Final OAuth step. A null token secret shows the error text and exits. Otherwise the
		/// token is stored encrypted and the success text is shown before exiting.
		/// </summary>
		private void OAuth_Authorized(object sender, EventArgs e)
		{
			string tokensecret = m_aDropBox.OAuth.GetTokenSecret();
			if (tokensecret == null)
			{
				string s = Galvira.Util.Txt.Get("Dropbox_OAuth_Error");
				MessageBox.Show(s, "Quatetec Password Manager 14");
				this.Close();
				Application.Exit();
				return;
			}
			// Splits at the first '&': "tok&sec" gives oauthtoken "tok" and oauthtokensecret
			// "sec", and any later '&' stays in the secret part.
			int nCharIdx = 0;
			int index = tokensecret.IndexOf('&', nCharIdx);
			string oauthtoken = tokensecret.Substring(nCharIdx, index - nCharIdx);
			nCharIdx = index + 1;
			string oauthtokensecret = tokensecret.Substring(nCharIdx, tokensecret.Length - nCharIdx);
			
			// obtain client id which is Dropbox app key (id)
			string clientid = "";
			string clientsecret = "";
			// Re-derives the client id and secret from the manifest in the same way as
			// AuthorizationInit, because only the Dropbox object was kept from that call.
			Galvira.AppBase.AppManifest aManifest = Galvira.AppBase.App.Singleton.Manifest;
			string param = "WalletManager_Dropbox";
			if (aManifest.AppParameters.ContainsKey(param))
			{
				string sClientIdAndSecret = aManifest.AppParameters[param];
				CrySimpleCrypt crypt = new CrySimpleCrypt();
				crypt.SetPassword(param);
				sClientIdAndSecret = crypt.Decrypt(sClientIdAndSecret);

				char[] vcSeparator = { '&' };
				string[] vsClientIdAndSecret = sClientIdAndSecret.Split(vcSeparator);
				if (vsClientIdAndSecret != null)
					if (vsClientIdAndSecret.Length == 2)
					{
						clientid = vsClientIdAndSecret[0];
						clientsecret = vsClientIdAndSecret[1];
					}
			}

			// The setting key includes the client id, and the value is encrypted with the client
			// secret as the password, in the same "token&secret" form as the parsed input.
			string sTokenSecretSetting = "Dropbox_TokenSecret_" + clientid;
			CrySimpleCrypt aTokenCrypt = new CrySimpleCrypt();
			aTokenCrypt.SetPassword(clientsecret);
			string sTokenSecretValue = oauthtoken + "&" + oauthtokensecret;
			sTokenSecretValue = aTokenCrypt.Encrypt(sTokenSecretValue);
			App.Singleton.Settings.SetValue(sTokenSecretSetting, sTokenSecretValue);

			Console.WriteLine("Authorization completed.");
			string s = Galvira.Util.Txt.Get("Dropbox_OAuth_Success");
			MessageBox.Show(s, "Quatetec Password Manager 14");
			// Closing and exiting here ends the Application.Run loop that Main or HandleAuth is
			// blocked in.
			this.Close();
			Application.Exit();
		}

	    /// <summary>
	    /// Sets the form's left edge to x = 3000 and hides it, so the form only hosts the message
	    /// loop and dialogs. The icon path is relative, so it resolves against the current working
	    /// directory.
	    /// </summary>
	    public Program()
	    {
	        Left = 3000;
	        Hide();
	        
	        Icon ic = new Icon(@".\spm14.product.ico");
	        this.Icon = ic;
	    }

	    public static string AssemblyDirectory
	    {
	        get
	        {
	            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
	            UriBuilder uri = new UriBuilder(codeBase);
	            string path = Uri.UnescapeDataString(uri.Path);
	            return Path.GetDirectoryName(path);
	        }
	    }
	    
		[STAThread]
		static void Main(string[] args)
		{
		    // Startup order: the App singleton first, then optional registration, then the
		    // authorization flow.
		    Console.WriteLine("In Main()");		    
		    
			// Get our singleton App object which is globally available
			// throughout the app.
			try
			{
				AppManifest a = App.CreateAppSingleton(args);
			}
			catch (Exception exception)
			{
				// Without the singleton nothing else can run, so Main logs the error and returns.
				Console.WriteLine("Manifest Exception {0}", exception.Message);
				return;
			}

			if (args.Length>0)
			if (args[0] == "-registerassembly")
			{
                // Loads SPMExporter.dll from the directory this assembly runs from and registers
                // it for COM with its code base recorded. Main then returns without authorizing.
                Assembly asm = Assembly.LoadFile(AssemblyDirectory+"\\SPMExporter.dll");
                RegistrationServices reg = new RegistrationServices();
                reg.RegisterAssembly(asm, AssemblyRegistrationFlags.SetCodeBase);
                return;
			}
			
			bool ui = false;
			if (ui)
			{
				Application.EnableVisualStyles();
				Application.Run(new Program());
			    Console.WriteLine("Ending program.");
				return;
			}

			// Authorize only starts the asynchronous OAuth exchange. Application.Run() with no
			// form then keeps a message loop going until a handler calls Application.Exit.
			Program prog = new Program();
			Application.EnableVisualStyles();
			prog.Authorize();
			
			prog.Hide();
			Application.Run();
		}
	    
	    /// <summary>
	    /// Runs AuthorizationInit and then AuthorizationDo in that order, because the second call
	    /// uses the Dropbox object the first one creates.
	    /// </summary>
	    public void Authorize()
	    {
		    Console.WriteLine("In Authorize()");
		    
		    AuthorizationInit();
		    AuthorizationDo();
		    Console.WriteLine("After Authorize()");
	    }
	    
	    /// <summary>
	    /// Returns 1 when a non-empty value is stored under "Dropbox_TokenSecret_" plus a fixed
	    /// client id string, and 0 otherwise. The value is neither decrypted nor checked against
	    /// Dropbox.
	    /// </summary>
	    public int IsAuthorized()
	    {
		    Console.WriteLine("In IsAuthorized()");
		    
		    string clientid = "YOUR_DROPBOX_APP_KEY";
		    string sTokenSecretSetting = "Dropbox_TokenSecret_" + clientid;
		    string sTokenSecretEncrypted = App.Singleton.Settings.GetValue(sTokenSecretSetting);
		    if (sTokenSecretEncrypted != null)
		    {
		        if (sTokenSecretEncrypted.Length > 0)
		        {
    		        return 1;
		        }
		    }
		    return 0;
	    }
	    
	    /// <summary>
	    /// Blocks in Application.Run(this) until an OAuth handler closes the form and exits. Only
	    /// then does it read the stored token, so the result reflects what OAuth_Authorized saved.
	    /// </summary>
	    public int HandleAuth()
	    {
            Application.EnableVisualStyles(); 
            Authorize();
            Application.Run(this);
            
            int ret = IsAuthorized();
            Console.WriteLine("Authorization done. Authorized? {0}", ret);
            return ret;
	    }

		/// <summary>
		/// Creates the wallet file with the given password and closes it on success. On failure it
		/// only logs the result, and the caller gets no status.
		/// </summary>
		public void CreateWallet(IntPtr wallet, IntPtr password)
		{
			string strWallet = Marshal.PtrToStringUni(wallet);
			string strPassword = Marshal.PtrToStringUni(password);
		    Console.WriteLine("Trying to create wallet {0}", strWallet);
			WalletInfo walletinfo = new WalletInfo(strWallet, DateTime.Now);
			SubFileResult result = walletinfo.Create(strPassword);
			if (result == SubFileResult.Success)
			{
				walletinfo.Close();
		        Console.WriteLine("Wallet {0} successfully created and closed.", strWallet);
	            return;
			}
		    Console.WriteLine("Creating of wallet {0} failed with '{1}'.", strWallet, result);
	        return;
		}
		
		/// <summary>
		/// Replaces m_aSubFile with a new SubFile on every call, including failed opens. Only a
		/// successful open passes the file to Main.OpenModel, which EnumItems and the folder
		/// methods then read through MainState.
		/// </summary>
		public void OpenWallet(IntPtr wallet, IntPtr password)
		{
			string strWallet = Marshal.PtrToStringUni(wallet);
			string strPassword = Marshal.PtrToStringUni(password);
		    Console.WriteLine("Trying to open wallet {0}.", strWallet);
			SubFileResult result;
			this.m_aSubFile = new SubFile();
			this.m_aSubFile.Select(strWallet);
			result = m_aSubFile.Open(strPassword);
			if (result == SubFileResult.Success)
			{
			    Console.WriteLine("SubFile {0} opened.", this.m_aSubFile.Filename);
				SPMExporter.Main.OpenModel(m_aSubFile);
			}
			else
			{
			    Console.WriteLine("Error opening wallet ({0})", result);
			}
		}

		/// <summary>
		/// Expects a preceding OpenWallet. The model is closed before the file, and the close
		/// result separates unchanged, changed and failed closes.
		/// </summary>
		public void CloseWallet()
		{
			SPMExporter.Main.CloseModel(m_aSubFile);
			SubFileCloseResult result = this.m_aSubFile.Close();
			if (result == SubFileCloseResult.Unchanged)
			{
			    Console.WriteLine("File unchanged!");
			}
			else if (result == SubFileCloseResult.Changed)
			{
			    Console.WriteLine("File updated!");
			}
			else
			{
			    Console.WriteLine("Error closing file!");
			}
		}
		
		/// <summary>
		/// Blocks the caller until the upload ends. A worker thread starts the cloud push and is
		/// joined. The method then polls Cloud.State every second while it is PushingFile, waits
		/// another 5 seconds, and unsubscribes the completion handler.
		/// </summary>
		public void UploadWallet(IntPtr wallet)
		{
			string strWallet = Marshal.PtrToStringUni(wallet);
		    Console.WriteLine("Trying to upload wallet '{0}'", strWallet);
			// http://msdn.microsoft.com/en-us/magazine/ee819138.aspx
			// http://msdn.microsoft.com/en-us/library/system.threading.thread.aspx
			WalletManager walletmgr = WalletManager.Singleton;
			WalletInfo walletinfo = new WalletInfo(strWallet, DateTime.Now);

			// Subscribed before the push starts so the completion event is logged. It is removed
			// at the end so repeated uploads do not stack handlers.
			walletmgr.AsyncCompleted += WalletManager_AsyncCompleted;


			Worker worker = new Worker();
			worker.SetWalletManager(walletmgr);
			worker.SetWalletInfo(walletinfo);
			Thread workerThread = new Thread(worker.DoWork);
			workerThread.Start();
			Console.WriteLine("main thread: Starting worker thread...");

			// Wait for the worker thread, which starts the push, to end.
			workerThread.Join();
			Console.Write("Waiting for PushFile to complete...");
			while (walletmgr.Cloud.State == Galvira.Util.CloudState.PushingFile)
			{
				Console.Write(".");
				Thread.Sleep(1000);
			}
			Thread.Sleep(5000);
			walletmgr.AsyncCompleted -= WalletManager_AsyncCompleted;
			Console.Write(" Done.\n");
		}

		/// <summary>
		/// Only logs that the push finished. UploadWallet relies on polling, not on this event, to
		/// decide when to return.
		/// </summary>
		private void WalletManager_AsyncCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			Console.WriteLine("PushFile completed.");
		}

		// http://www.codeguru.com/cpp/tic/tic0217.shtml
		public class Worker
		{
			// This method will be called when the thread is started.
			public void DoWork()
			{
				// Starts the push and returns. UploadWallet's Join waits only for this start call,
				// not for the upload itself.
				m_aWalletManager.CloudStartPushFile(m_aWalletInfo);
				Console.WriteLine("worker thread: terminating.");
			}
			public void RequestStop()
			{
				_shouldStop = true;
			}
			// Volatile is used as hint to the compiler that this 
			// data member will be accessed by multiple threads.
			private volatile bool _shouldStop;
			private WalletManager m_aWalletManager = null;
			private WalletInfo m_aWalletInfo = null;
			/// <summary>
			/// The manager and wallet info must both be set before the thread runs DoWork, because
			/// DoWork reads them without checks.
			/// </summary>
			internal void SetWalletManager(Galvira.WalletManager aWalletManager)
			{
				m_aWalletManager = aWalletManager;
			}
			
			internal void SetWalletInfo(Galvira.WalletInfo aWalletInfo)
			{
				m_aWalletInfo = aWalletInfo;
			}
		}

        public void EnumItems()
		{
			// Starts from folder OID 0, the root that top-level folders use as their parent.
			WalletFolder rootfolder = SPMExporter.Main.MainState.CurrentWallet.GetFolder(0);
			
			WalletFolder[] walletfolders = rootfolder.GetAllSubFolders(true);
			foreach (WalletFolder walletfolder in walletfolders)
			{
				if (walletfolder.Name == "Testfolder")
				{
					int nOID = walletfolder.OID;
				}
				if (walletfolder.Objects.Count == 0)
				{
					continue;
				}
				foreach (object obj in walletfolder.Objects)
				{
					WalletObject wo = (WalletObject)obj;
				}
			}
		}
        
        public int FindFolder(IntPtr name, int nFromRoot)
        {
        	string strName = Marshal.PtrToStringUni(name);
        	return FindFolder(strName, nFromRoot);
        }
        
		/// <summary>
		/// Searches the subfolders of the root when nFromRoot is 1, and otherwise the subfolders of
		/// the current folder's parent, so m_currentfolder must be set in that case. The first
		/// folder whose name matches exactly becomes current, its parent is remembered, and 1 is
		/// returned. With no match it returns 0 and the state stays unchanged.
		/// </summary>
		public int FindFolder(string strName, int nFromRoot)
		{
			WalletFolder parent = SPMExporter.Main.MainState.CurrentWallet.GetFolder((nFromRoot==1) ? 0 : m_currentfolder.ParentOID);
			WalletFolder[] walletfolders = parent.GetAllSubFolders(true);
			foreach (WalletFolder walletfolder in walletfolders)
			{
				if (walletfolder.Name == strName)
				{
					int nOID = walletfolder.OID;
					m_currentfolder = (WalletRecordFolder)walletfolder;
					m_currentparentfolder = walletfolder.ParentOID;
					return 1;
				}
			}
			return 0;
		}

		public void CreateFolder(int type, IntPtr name)
		{
			string strName = Marshal.PtrToStringUni(name);
			CreateFolder(type, strName);
		}
		
		/// <summary>
		/// Makes a top-level folder (parent OID 0) of the given type and makes it the current
		/// folder. For example, type 2 gets the card schema and icon, while type 7 falls to the
		/// generic branch with a newly generated schema GUID and no icon set.
		/// </summary>
		public void CreateFolder(int type, string name)
		{
			WalletFolderInfo newfolder = new WalletFolderInfo();
			newfolder.Name = name;
			if (type == SPM_WALLET_FOLDER_PASSWORD)
			{
				newfolder.SchemaGUID = "e96a0165-bd91-4167-8a6a-e94d9d22be9f";
				newfolder.IconName = "InternetFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_BANK_ACCOUNT)
			{
				newfolder.SchemaGUID = "2e16e708-1ed5-483e-a3e7-36c0abd9e130";
				newfolder.IconName = "BankFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_CREDIT_CARD)
			{
				newfolder.SchemaGUID = "6c3fd6d0-89f7-4068-b816-ee405f615445";
				newfolder.IconName = "CardFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_MASTER_DATA)
			{
				newfolder.SchemaGUID = "af82c458-336a-4769-a9a1-f97ae548049e";
				newfolder.IconName = "ContactFolder.ico";
			}
			else // (type == SPM_WALLET_FOLDER_GENERIC)
			{
				newfolder.SchemaGUID = WalletModel.GenerateGUID();
			}
			newfolder.ObjectType = WalletObjectType.Table;
			// top-level folders have parent id 0
			newfolder.ParentOID = 0;
			newfolder.OID = WalletModel.GenerateOID();
			// AddFolder's result becomes the target of later record inserts, and the remembered
			// parent resets to the root.
			m_currentfolder = (WalletRecordFolder)SPMExporter.Main.MainState.AddFolder(newfolder);
			m_currentparentfolder = 0;
		}

		public void CreateSubFolder(int type, IntPtr name, int nFirst)
		{
			string strName = Marshal.PtrToStringUni(name);
			CreateSubFolder(type, strName, nFirst);
		}
		
		/// <summary>
		/// Same type mapping as CreateFolder. With nFirst 1 the new folder goes under the current
		/// folder, which is remembered as the parent. Otherwise it goes under the remembered
		/// parent, making it a sibling. For example, CreateFolder "A", CreateSubFolder "B" with 1,
		/// and CreateSubFolder "C" with 0 put both B and C under A.
		/// </summary>
		public void CreateSubFolder(int type, string name, int nFirst)
		{
			WalletFolderInfo newfolder = new WalletFolderInfo();
			newfolder.Name = name;
			if (type == SPM_WALLET_FOLDER_PASSWORD)
			{
				newfolder.SchemaGUID = "e96a0165-bd91-4167-8a6a-e94d9d22be9f";
				newfolder.IconName = "InternetFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_BANK_ACCOUNT)
			{
				newfolder.SchemaGUID = "2e16e708-1ed5-483e-a3e7-36c0abd9e130";
				newfolder.IconName = "BankFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_CREDIT_CARD)
			{
				newfolder.SchemaGUID = "6c3fd6d0-89f7-4068-b816-ee405f615445";
				newfolder.IconName = "CardFolder.ico";
			}
			else if (type == SPM_WALLET_FOLDER_MASTER_DATA)
			{
				newfolder.SchemaGUID = "af82c458-336a-4769-a9a1-f97ae548049e";
				newfolder.IconName = "ContactFolder.ico";
			}
			else // (type == SPM_WALLET_FOLDER_GENERIC)
			{
				newfolder.SchemaGUID = WalletModel.GenerateGUID();
			}
			newfolder.ObjectType = WalletObjectType.Table;
			if (nFirst==1)
			{
				newfolder.ParentOID = m_currentfolder.OID;
				m_currentparentfolder = m_currentfolder.OID;
			}
			else
			{
				newfolder.ParentOID = m_currentparentfolder;
			}
			newfolder.OID = WalletModel.GenerateOID();
			// The new subfolder becomes current, so later records go into it.
			// m_currentparentfolder keeps its value for the next sibling.
			m_currentfolder = (WalletRecordFolder)SPMExporter.Main.MainState.AddFolder(newfolder);
		}
		
		/// <summary>
		/// Set by OpenWallet and used by CloseWallet. It holds the last SubFile created, whether or
		/// not it opened.
		/// </summary>
		internal SubFile m_aSubFile = null;
	}
}
