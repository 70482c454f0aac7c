/*
 * Serves as the entry surface for a caller that passes UTF-16 string pointers and reads back
 * integers or BSTRs. Init must run first, since it creates the application singleton and the
 * WalletManager that every cloud call reads through the Cloud property. Login, upload, download
 * and listing each start a Worker thread and poll until it ends, so these calls block their
 * caller. Event handlers report back by writing AuthActionResult, AuthActionCompleted and
 * WalletManagerResult. Folder and record calls are forwarded to one Exporter.
 */
using System;
using System.Windows.Forms;
using Galvira.Util;
using System.Runtime.InteropServices;
using System.Threading;
using Galvira.SubFileSystem;
using Galvira.SubWallet.Model;
using System.IO;
using Galvira.AppBase;
using Galvira;
using Galvira.Crypto;

namespace SPMExporter
{
    public class SPMExporterImpl : ISPMExporter
    {
        public const string ServiceNameFileExport = "FILEEXPORT";
        /// <summary>
        /// Reads the cloud through the WalletManager kept by Init, so it stays null until Init
        /// succeeds and then follows whatever ConnectCloud last set.
        /// </summary>
        private ICloudService Cloud
        {
            get
            {
                if (m_aWalletManager == null)
                    return null;
                else
                    return m_aWalletManager.Cloud;
            }
        }

        /// <summary>
        /// Set as the last step of the login result handler and polled by Worker.SetService, which
        /// resets it to false before starting a login.
        /// </summary>
        public bool AuthActionCompleted = false;
        public Result AuthActionResult;

        /// <summary>
        /// Holds the service being logged in to until its result event connects or drops it;
        /// SetService cancels it when the wait is stopped.
        /// </summary>
        private ICloudService m_aTempCloud;
        private WalletManager m_aWalletManager;


        internal void ShowDropbox()
        {
            CrySimpleCrypt crypt = new CrySimpleCrypt();
            crypt.SetPassword("***CloudFactory***");

            // Reuses the connected cloud when it already is a Dropbox service, otherwise asks the
            // factory for a new one.
            CloudDropbox aDropbox = Cloud as CloudDropbox;
            if (aDropbox == null)
                aDropbox = (CloudDropbox)CloudFactory.Create("Dropbox");
            if (aDropbox != null)
            {
                m_aTempCloud = aDropbox;
                // The OAuth settings reach the dialog through static properties on OAuthActivity,
                // so they are set before the dialog is created.
                OAuthActivity.OAuthParam = aDropbox.OAuth;
                OAuthActivity.OAuthNameParam = aDropbox.Name;
                OAuthActivity.OAuthResultEvent += new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
                
                OAuthActivity aDialog = new OAuthActivity();
                // ShowDialog blocks this thread until the dialog closes; the result arrives
                // through the subscribed handler.
                aDialog.ShowDialog();
            }
        }

        internal void ShowTelekom()
        {
            // Same reuse rule as for Dropbox, but the login runs through the service's own DoAuth
            // and its own OAuthResultEvent.
            CloudTelekom aTelekom = Cloud as CloudTelekom;
            if (aTelekom == null)
                aTelekom = (CloudTelekom)CloudFactory.Create("Telekom");
            if (aTelekom != null)
            {
                m_aTempCloud = aTelekom;
                aTelekom.OAuthResultEvent += new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
                aTelekom.DoAuth();
            }
        }

        internal void ShowOAuth2ServiceAuth(int iServiceId)
        {
            string sServiceName = ServiceId.GetName(iServiceId);
            // An unknown id gives an empty name, so nothing is started.
            if (sServiceName == "")
                return;

            OAuth2CloudService aOAuth2CloudService = null;

            // A new service is created only when no cloud is connected or the connected one has
            // another name; when it already matches, aOAuth2CloudService stays null and no login
            // starts.
            if (Cloud == null || Cloud.Name != sServiceName){
                aOAuth2CloudService = (OAuth2CloudService)CloudFactory.Create(sServiceName);
            }

            if (aOAuth2CloudService != null)
            {
                m_aTempCloud = aOAuth2CloudService;
                aOAuth2CloudService.OAuthResultEvent += new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
                aOAuth2CloudService.DoAuth();
            }
        }

        private void DisconnectService()
        {
            // Passing null to ConnectCloud drops the current cloud connection.
            WalletManager.Singleton.ConnectCloud(null);
        }

        private void OAuthActivity_OAuthResultEvent(object sender, OAuthResultEventArgs e)
        {
            OAuthActivity.OAuthResultEvent -= new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
            // A service that reports its own result is left as well, so that a later login on the
            // same service finds no handler of this one.
            if (sender is CloudTelekom)
                ((CloudTelekom)sender).OAuthResultEvent -= new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
            else if (sender is OAuth2CloudService)
                ((OAuth2CloudService)sender).OAuthResultEvent -= new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
            // Ok connects the service under login and FirstUser disconnects any cloud; any other
            // result leaves the current connection as it was.
            switch (e.OAuthResult)
            {
                case Result.Ok:
                    WalletManager.Singleton.ConnectCloud(m_aTempCloud);
                    break;
                case Result.FirstUser:
                    WalletManager.Singleton.ConnectCloud(null);
                    break;
            }
            m_aTempCloud = null;
            // The result is stored before the completion flag is set, so the thread waiting on
            // AuthActionCompleted finds the matching result.
            AuthActionResult = e.OAuthResult;
            AuthActionCompleted = true;
        }

        private void PseudoCode()
        {
        }

        /// <summary>
        /// Returns 1 when a non-empty Dropbox token secret is stored under a setting name built
        /// from a fixed prefix and key, otherwise 0; only the length of the stored value is
        /// checked.
        /// </summary>
        public int IsAuthorized()
        {
            Console.WriteLine("In IsAuthorized()");
            string sKey = "YOUR_DROPBOX_APP_KEY";
            string sTokenSecretSetting = "Dropbox_TokenSecret_" + sKey;
            string sTokenSecretEncrypted = Galvira.AppBase.App.Singleton.Settings.GetValue(sTokenSecretSetting);

            int result = 0;
            if ((sTokenSecretEncrypted != null) && (sTokenSecretEncrypted.Length > 0))
                result = 1;

            return result;
        }

        /// <summary>
        /// Outcome of the last WalletManager completion event; it starts as FirstUser and only
        /// FindAllFiles resets it, to None.
        /// </summary>
        private Result WalletManagerResult = Result.FirstUser;
        protected Exporter exporter = new Exporter();
        /// <summary>
        /// Worker from the latest SetService call, kept for Cancel; upload, download and listing
        /// use local workers that Cancel does not reach.
        /// </summary>
        private Worker _workerObject;

        public SPMExporterImpl()
        {}

        public int SetService(int serviceId)
        {
            // File export and no service both drop the cloud and store "FILEEXPORT" or "NONE" for
            // GetServiceId; e.g. -2 stores "FILEEXPORT" and returns -1.
            if (serviceId == ServiceId.None || serviceId == ServiceId.FileExport){
                DisconnectService();
                Galvira.AppBase.App.Singleton.Settings.SetValue(
                    "WalletManager_CloudService", serviceId == ServiceId.FileExport ? ServiceNameFileExport : "NONE");
                return ServiceId.None;
            }

            // Other ids start the login on a worker thread, which waits until the result handler
            // sets AuthActionCompleted or Cancel stops it.
            _workerObject = new Worker();
            _workerObject.PrepareSetService(serviceId, this);
            Thread workerThread = new Thread(_workerObject.SetService);
            workerThread.Start();
            Console.WriteLine("main thread: Starting worker thread...");

            // Blocks the calling thread, polling every 10 ms, until the worker thread ends.
            while (workerThread.IsAlive)
            {
                Thread.Sleep(10);
            }
            // A stopped wait means no result arrived, so the pending login is cancelled and 0 is
            // returned.
            if (_workerObject.Cancelled)
            {
                if (m_aTempCloud != null)
                    m_aTempCloud.Cancel();
                return 0;
            }
            // Otherwise returns the Result recorded by the login handler, cast to int.
            return (int)AuthActionResult;
        }

        /// <summary>
        /// Runs on the worker thread from SetService and picks the login path by id: Dropbox uses
        /// the OAuth dialog, Telekom its DoAuth, and every other id the OAuth2 path.
        /// </summary>
        public void _SetService(int serviceId)
        {
            Console.WriteLine("In SetService()");

            if (serviceId == ServiceId.Dropbox)
                this.ShowDropbox();
            else if (serviceId == ServiceId.Telekom)
                this.ShowTelekom();
            else
                this.ShowOAuth2ServiceAuth(serviceId);
            
        }

        /// <summary>
        /// Reports "NONE" unless a cloud is connected and authorized; Marshal.StringToBSTR
        /// allocates the BSTR, so the caller must free it with SysFreeString.
        /// </summary>
        public IntPtr GetServicename()
        {
            string sServiceName = "NONE";
            if (Cloud != null && Cloud.State == CloudState.Authorized){
                sServiceName = Cloud.Name;
            }

            return Marshal.StringToBSTR(sServiceName);
        }

        public IntPtr GetLastErrorInfo()
        {
            return Marshal.StringToBSTR("");
        }

        /// <summary>
        /// Same rule as GetServicename, but returns the cloud's display name.
        /// </summary>
        public IntPtr GetServiceDisplayName()
        {
            string sServiceName = "NONE";
            if (Cloud != null && Cloud.State == CloudState.Authorized)
            {
                sServiceName = Cloud.DisplayName;
            }

            return Marshal.StringToBSTR(sServiceName);
        }

        /// <summary>
        /// Maps the connected cloud's name back to its id, or -1 for an unknown name; with no
        /// cloud, a stored "FILEEXPORT" setting gives -2 instead.
        /// </summary>
        public int GetServiceId()
        {
            int serviceId = ServiceId.None;
            if (Cloud != null ){
                if (Cloud.Name == "Dropbox")
                    serviceId = ServiceId.Dropbox;
                else if (Cloud.Name == "Telekom")
                    serviceId = ServiceId.Telekom;
                else if (Cloud.Name == "Microsoft")
                    serviceId = ServiceId.Microsoft;
                else if (Cloud.Name == "Google")
                    serviceId = ServiceId.Google;
                else if (Cloud.Name == "Magenta")
                    serviceId = ServiceId.Magenta;
                else if (Cloud.Name == "Dropbox2")
                    serviceId = ServiceId.Dropbox2;

            }
            else if (Galvira.AppBase.App.Singleton.Settings.GetValue("WalletManager_CloudService") == ServiceNameFileExport ){
                return ServiceId.FileExport;
            }

            return serviceId;
        }

        /// <summary>
        /// Stops the authorization worker's polling loop within about 100 ms, after which
        /// SetService cancels the pending login.
        /// </summary>
        public void Cancel()
        {
            _workerObject.RequestStop();
        }

        /// <summary>
        /// Directory holding this assembly, from its CodeBase URI; UnescapeDataString turns escapes
        /// such as %20 back into characters first.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Must run before any other call: it creates the application singleton and takes the
        /// WalletManager from it; on failure m_aWalletManager stays null and a message box is
        /// shown.
        /// </summary>
        public void Init(string[] args)
        {
            if (args.Length > 0)
            {
            }
            try
            {
                App.CreateAppSingleton(args);
                m_aWalletManager = WalletManager.Singleton;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Could not create singleton");
                Console.WriteLine("Manifest Exception {0}", exception.Message);
                Galvira.AppBase.App.Singleton.Logging.Message("Could not create singleton");
            }
            Galvira.AppBase.App.Singleton.Logging.Message("SPMExporter.dll: Init");
        }

        /// <summary>
        /// Creates the wallet file with the given password and closes it at once on success; the
        /// outcome is only written to the console.
        /// </summary>
        public void CreateWallet(IntPtr wallet, IntPtr password)
        {
            String stringWalletName = Marshal.PtrToStringUni(wallet);
            String stringPassword = Marshal.PtrToStringUni(password);

            Console.WriteLine("Trying to create wallet {0}", stringWalletName);

            WalletInfo walletInfo = new WalletInfo(stringWalletName, DateTime.Now);
            SubFileResult result = walletInfo.Create(stringPassword);

            if (result == SubFileResult.Ok)
            {
                walletInfo.Close();
                Console.WriteLine("Wallet {0} successfully created and closed.", stringWalletName);
            }
            else
            {
                Console.WriteLine("Creating of wallet {0} failed with '{1}'.", stringWalletName, result.ToString());
            }
        }

        /// <summary>
        /// Opens the named wallet and, on success, starts the state machine through Main.OpenModel,
        /// keeping the SubFile for CloseWallet; a failure is only written to the console.
        /// </summary>
        public void OpenWallet(IntPtr wallet, IntPtr password)
        {
            String stringWalletName = Marshal.PtrToStringUni(wallet);
            String stringPassword = Marshal.PtrToStringUni(password);

            Console.WriteLine("Trying to open wallet {0}.", stringWalletName);

            SubFileResult result;

            m_aSubFile = new SubFile();
            m_aSubFile.Select(stringWalletName);
            result = m_aSubFile.Open(stringPassword);

            if (result == SubFileResult.Ok)
            {
                Console.WriteLine("SubFile {0} opened.", m_aSubFile.Filename);
                Main.OpenModel(m_aSubFile);
            }
            else
            {
                Console.WriteLine("Error opening wallet ({0})", result.ToString());
            }

        }
        internal SubFile m_aSubFile;

        /// <summary>
        /// Disposes the state machine before closing the file, so nothing uses the wallet while it
        /// closes; the close result is only reported on the console.
        /// </summary>
        public void CloseWallet()
        {
            Main.CloseModel(m_aSubFile);
            SubFileCloseResult result = m_aSubFile.Close();
            if (result == SubFileCloseResult.Unchanged)
            {
                Console.WriteLine("File unchanged!");
            }
            else if (result == SubFileCloseResult.Updated)
            {
                Console.WriteLine("File updated!");
            }
            else
            {
                Console.WriteLine("Error closing file!");
            }

        }

        /// <summary>
        /// Uploads the named wallet and blocks until the worker thread ends; the WalletManager
        /// completion handler sets WalletManagerResult, which is returned as an int.
        /// </summary>
        public int UploadWallet(IntPtr wallet)
        {
            String stringWallet = Marshal.PtrToStringUni(wallet);
            App.Singleton.Logging.Message(String.Format("Trying to upload wallet '{0}'", stringWallet));
            Galvira.WalletManager aWalletManager = Galvira.WalletManager.Singleton;
            WalletInfo walletInfo = new WalletInfo(stringWallet, DateTime.Now);
            aWalletManager.AsyncCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);
            Worker aWorker = new Worker();
            aWorker.SetWalletManager(aWalletManager);
            // The cloud completion handlers are registered before the worker starts the push, so
            // an early completion is not missed.
            aWorker.RegisterCompleteCallbacks();
            aWorker.SetWalletInfo(walletInfo);
            Thread workerThread = new Thread(aWorker.PushWallet);
            workerThread.Start();
            Console.WriteLine("main thread: Starting worker thread...");

            while (workerThread.IsAlive)
            {
                Thread.Sleep(100);
            }
            // Removes the worker's handlers from the cloud, and this call's handler from the
            // WalletManager, so they do not pile up across calls.
            aWorker.UnregisterCompleteCallbacks();
            aWalletManager.AsyncCompleted -= new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);

            return (int)WalletManagerResult;
        }

        /// <summary>
        /// Same flow as UploadWallet, with the worker pulling the named wallet instead.
        /// </summary>
        public int DownloadWallet(IntPtr wallet)
        {
            String stringWallet = Marshal.PtrToStringUni(wallet);

            Console.WriteLine("Trying to download wallet '{0}'", stringWallet);

            Galvira.WalletManager aWalletManager = Galvira.WalletManager.Singleton;
            WalletInfo walletInfo = new WalletInfo(stringWallet, DateTime.Now);
            aWalletManager.AsyncCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);
            Worker aWorker = new Worker();
            aWorker.SetWalletManager(aWalletManager);
            aWorker.RegisterCompleteCallbacks();
            aWorker.SetWalletInfo(walletInfo);
            Thread workerThread = new Thread(aWorker.PullWallet);
            workerThread.Start();
            Console.WriteLine("main thread: Starting worker thread...");

            while (workerThread.IsAlive)
            {
                Thread.Sleep(100);
            }
            aWorker.UnregisterCompleteCallbacks();
            aWalletManager.AsyncCompleted -= new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);

            return (int)WalletManagerResult;
        }

        /// <summary>
        /// Lists the cloud's wallet files in the same blocking way; None is returned when no
        /// completion event arrives.
        /// </summary>
        public int FindAllFiles()
        {
            App.Singleton.Logging.Message("kjhkh");

            Galvira.WalletManager aWalletManager = Galvira.WalletManager.Singleton;
            aWalletManager.AsyncCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);

            WalletManagerResult = Result.None;
            Worker aWorker = new Worker();
            aWorker.SetWalletManager(aWalletManager);
            aWorker.RegisterCompleteCallbacks();
            Thread workerThread = new Thread(aWorker.FindAllFiles);
            workerThread.Start();

            while (workerThread.IsAlive)
            {
                Thread.Sleep(100);
            }
            aWorker.UnregisterCompleteCallbacks();
            aWalletManager.AsyncCompleted -= new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);

            return (int)WalletManagerResult;
        }

        /// <summary>
        /// Cancellation is checked before errors, so a cancelled operation reports Canceled even
        /// with an error; with neither, the result is Ok.
        /// </summary>
        void WalletManager_AsyncCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            Console.WriteLine("WalletManager_AsyncCompleted.");
            WalletManagerResult = Result.Ok;
            if (e.Cancelled)
            {
                WalletManagerResult = Result.Canceled;
            }
            else if (e.Error != null)
            {
                WalletManagerResult = Result.Error;
            }
        }

        // Enumerate (only) top-level items in the root folder.
        public void EnumItems(){
            exporter.EnumItems();
        }
    
        // Create folder in the root folder.
        public void CreateFolder(int type, IntPtr name) {
            exporter.CreateFolder(type, name);
        }

        // Create subfolder (first on last index of folder) in the root folder.
        public void CreateSubFolder(int type, IntPtr name, int nFirst){
            exporter.CreateSubFolder(type, name, nFirst);
        }

        // Find folder in the root folder.
        public int FindFolder(IntPtr name, int nFromRoot){
            return exporter.FindFolder(name,nFromRoot);
        }

        // Add a PasswordRecord into the found or created Folder 'name'
        public int AddPasswordRecord(IntPtr name
            , IntPtr user
            , IntPtr password
            , IntPtr note
            , IntPtr domain
            , IntPtr usernameId
            , IntPtr passwordId
            , int autofill
            , int autofillEnabled
            , IntPtr tags
            , IntPtr keyword)
        {
            return exporter.AddPasswordRecord(name
                , user
                , password
                , note
                , domain
                , usernameId
                , passwordId
                , autofill
                , autofillEnabled
                ,tags,keyword);
        }

        /// <summary>
        /// Bank-account fields go to the exporter as the raw UTF-16 pointers received.
        /// </summary>
        public int AddAccountRecord(IntPtr name
            , IntPtr bankname
            , IntPtr bankcode
            , IntPtr acctno
            , IntPtr user
            , IntPtr password
            , IntPtr note
            , IntPtr domain
            , IntPtr iban
            , IntPtr bic){
            
            return exporter.AddAccountRecord(name
                , bankname
                , bankcode
                , acctno
                , user
                , password
                , note
                , domain
                , iban
                , bic);
        }

        public int AddCardRecord(IntPtr name
            , IntPtr cardtype
            , IntPtr cardno
            , IntPtr pin
            , IntPtr cardholder
            , IntPtr cardissuer
            , IntPtr validfrom
            , IntPtr validthru
            , IntPtr extra)
        {

            return exporter.AddCardRecord(name
                , cardtype
                , cardno
                , pin
                , cardholder
                , cardissuer
                , validfrom
                , validthru
                ,extra);
        }
	/// <summary>
	/// Unlike the pointer-based calls, takes managed strings and forwards the keys and values as
	/// given.
	/// </summary>
	public int AddRecord(int iType, string sName, string[] aKeys, string[] aValues) {
	    return exporter.AddRecord(iType, sName, aKeys, aValues);
	}
    }
}
