/*
 * Runs one blocking cloud step on its own thread and waits until the step reports completion or a
 * stop is requested. The caller first sets the wallet manager, wallet info or service id and
 * registers the completion handlers. It then runs an entry method as a thread and unregisters the
 * handlers afterwards. Completion handlers raised by the cloud only set flags that the entry
 * methods poll, and RequestStop sets a flag that ends every poll loop.
 */
using System;
using System.Threading;

namespace SPMExporter
{
    public class Worker
    {
        Galvira.WalletManager m_aWalletManager;
        Galvira.WalletInfo m_aWalletInfo;
        int m_iServiceId;
        SPMExporterImpl m_aExporterImpl;
        /// <summary>
        /// Set only by RequestStop; ends whichever wait loop is running and is exposed as
        /// Cancelled.
        /// </summary>
        private bool _shouldStop;

        private bool m_bIsPushFileCompleted = false;
        private bool m_bIsPullFileCompleted = false;
        private bool m_bIsFindAllFilesCompleted = false;

        /// <summary>
        /// Arguments of the last listing completion, kept after the event.
        /// </summary>
        private Galvira.Util.CloudFindAllFilesAsyncCompletedEventArgs m_eFindAllFilesArgs = null;

        public bool Cancelled { get {return _shouldStop;} }

        public Worker(){
            _shouldStop=false;
        }

        internal void SetWalletManager(Galvira.WalletManager aWalletManager)
        {
            m_aWalletManager = aWalletManager;
        }

        /// <summary>
        /// Registers on the cloud connected right now, so the WalletManager must already have a
        /// cloud, and unregistering must see that same cloud.
        /// </summary>
        internal void RegisterCompleteCallbacks()
        {
            m_aWalletManager.Cloud.PushFileCompleted += new EventHandler<Galvira.Util.CloudPushFileAsyncCompletedEventArgs>(Cloud_PushFileCompleted);
            m_aWalletManager.Cloud.PullFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Cloud_PullFileCompleted);
            m_aWalletManager.Cloud.FindAllFilesCompleted += new EventHandler<Galvira.Util.CloudFindAllFilesAsyncCompletedEventArgs>(Cloud_FindAllFilesCompleted);
        }

        /// <summary>
        /// Removing with new delegate instances works because delegates with the same target and
        /// method compare equal.
        /// </summary>
        internal void UnregisterCompleteCallbacks()
        {
            m_aWalletManager.Cloud.PushFileCompleted -= new EventHandler<Galvira.Util.CloudPushFileAsyncCompletedEventArgs>(Cloud_PushFileCompleted);
            m_aWalletManager.Cloud.PullFileCompleted -= new System.ComponentModel.AsyncCompletedEventHandler(Cloud_PullFileCompleted);
            m_aWalletManager.Cloud.FindAllFilesCompleted -= new EventHandler<Galvira.Util.CloudFindAllFilesAsyncCompletedEventArgs>(Cloud_FindAllFilesCompleted);
        }

        void Cloud_PullFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            m_bIsPullFileCompleted = true;
        }

        void Cloud_PushFileCompleted(object sender, Galvira.Util.CloudPushFileAsyncCompletedEventArgs e)
        {
            Galvira.AppBase.App.Singleton.Logging.Message(String.Format("Cloud_PushFileCompleted UserState:'{0}'", e.UserState));
            m_bIsPushFileCompleted = true;
        }

        void Cloud_FindAllFilesCompleted(object sender, Galvira.Util.CloudFindAllFilesAsyncCompletedEventArgs e)
        {
            m_bIsFindAllFilesCompleted = true;
            m_eFindAllFilesArgs = e;
        }

        internal void SetWalletInfo(Galvira.WalletInfo aWalletInfo){
            m_aWalletInfo = aWalletInfo;
        }

        internal void PrepareSetService(int iServiceId, SPMExporterImpl aExporterImpl){
            m_iServiceId = iServiceId;
            m_aExporterImpl = aExporterImpl;
        }

        /// <summary>
        /// Clears AuthActionCompleted before starting the login so a flag left true by an earlier
        /// login cannot end this wait at once, then polls every 100 ms until the login handler sets
        /// it or a stop is requested.
        /// </summary>
        public void SetService()
        {
            m_aExporterImpl.AuthActionCompleted = false;
            m_aExporterImpl._SetService(m_iServiceId);
            do
            {
                Thread.Sleep(100);
            } while (!m_aExporterImpl.AuthActionCompleted && !_shouldStop);
            Console.WriteLine("worker thread: DoAuth terminating.");
        }

        /// <summary>
        /// A push that fails to start marks itself complete and returns, so the caller's wait ends
        /// without a completion event; otherwise it polls every millisecond.
        /// </summary>
        public void PushWallet()
        {
            m_bIsPushFileCompleted = false;
            if (!m_aWalletManager.CloudStartPushFile(m_aWalletInfo))
            {
                m_bIsPushFileCompleted = true;
                return;
            }
            do
            {
                Thread.Sleep(1);
            } while (!m_bIsPushFileCompleted && !_shouldStop);
            Console.WriteLine("worker thread: PushWallet terminating.");
        }

        /// <summary>
        /// Same pattern as PushWallet, for downloading.
        /// </summary>
        public void PullWallet()
        {
            m_bIsPullFileCompleted = false;
            if (!m_aWalletManager.CloudStartPullFile(m_aWalletInfo))
            {
                m_bIsPullFileCompleted = true;
                return;
            }
            do
            {
                Thread.Sleep(1);
            } while (!m_bIsPullFileCompleted && !_shouldStop);
            Console.WriteLine("worker thread: PullWallet terminating.");
        }

        /// <summary>
        /// Same pattern, for listing the cloud's files.
        /// </summary>
        public void FindAllFiles()
        {
            m_bIsFindAllFilesCompleted = false;
            if (!m_aWalletManager.CloudStartFindAllFiles())
            {
                m_bIsFindAllFilesCompleted = true;
                return;
            }
            do
            {
                Thread.Sleep(1);
            } while (!m_bIsFindAllFilesCompleted && !_shouldStop);
            Console.WriteLine("worker thread: FindAllFiles terminating.");
        }

        public void RequestStop()
        {
            _shouldStop = true;
        }

    }
}
