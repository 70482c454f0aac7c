using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.Remoting;
using Galvira.Crypto;
using Galvira.Util;
using Galvira.SubWallet.Model;

namespace Galvira.BotWallet
{
    /// <summary>
    /// Encapsulates the main navigation state for an open wallet.
    /// </summary>
    internal class MainState
    {
        public MainState(Wallet aWallet)
        {
            m_aCurrentWallet       = aWallet;
            m_aCurrentFolder       = aWallet.RootFolder;
            m_aCurrentObject       = null;
            m_vCurrentObjectSiblings = null;
            m_aCurrentSubFolderInfo = null;

            m_aContextObject       = null;
        }

        /// <summary>
        /// Gets the current Wallet.
        /// </summary>
        public Wallet CurrentWallet
        {
            get { return m_aCurrentWallet; }
        }

        /// <summary>
        /// Gets the <see cref="WalletFolder"/> which is current.
        /// </summary>
        public WalletFolder CurrentFolder
        {
            get { return m_aCurrentFolder; }
        }

        /// <summary>
        /// Gets the <see cref="WalletObject"/> which is selected.
        /// </summary>
        public WalletObject CurrentObject
        {
            get { return m_aCurrentObject; }
        }

        /// <summary>
        /// Gets the <see cref="WalletFolderInfo"/> which is selected.
        /// </summary>
        public WalletFolderInfo CurrentSubFolderInfo
        {
            get { return m_aCurrentSubFolderInfo; }
        }

        public IWalletObject ContextObject
        {
            get { return m_aContextObject; }
            set { m_aContextObject = value; }
        }

        /// <summary>
        /// Releases resources used by the MainState.
        /// </summary>
        public void Dispose()
        {
            m_aCurrentWallet = null;
            m_aCurrentFolder = null;
            m_aCurrentObject = null;
            m_vCurrentObjectSiblings = null;
        }

        /// <summary>
        /// Navigates to the parent of the current folder.
        /// </summary>
        /// <returns>
        /// <i>true</i> if the current folder changed, otherwise <i>false</i>.
        /// </returns>
        public bool NavigateUp()
        {
            WalletFolder aParentFolder = null;

            switch(m_aCurrentFolder.OID)
            {
                case (int) WalletFolderType.RootFolder:
                case (int) WalletFolderType.Trash:
                case (int) WalletFolderType.MasterFolder:
                    aParentFolder = m_aCurrentWallet.RootFolder;
                    break;

                default:
                    aParentFolder = m_aCurrentFolder.GetParent();
                    break;
            }
            return(aParentFolder != null && this.Navigate(aParentFolder));
        }

        /// <summary>
        /// Navigates to a specified folder.
        /// </summary>
        /// <returns>
        /// <i>true</i> if the current folder changed, otherwise <i>false</i>.
        /// </returns>
        public bool Navigate(WalletFolder aFolder)
        {
            if (aFolder != m_aCurrentFolder)
            {
                m_aCurrentFolder         = aFolder;
                m_aCurrentObject         = null;
                m_vCurrentObjectSiblings = null;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the specified wallet object.
        /// </summary>
        public void SelectObject(WalletObject aObject)
        {
            m_aCurrentObject = aObject;
            m_vCurrentObjectSiblings = m_aCurrentFolder.GetAllObjects(true);

            m_aCurrentWallet.Visit(aObject);
        }

        /// <summary>
        /// Creates a new object in the current folder and selects it.
        /// </summary>
        /// <returns>
        /// The new object.
        /// </returns>
        public WalletObject NewObject()
        {
            m_aCurrentObject = m_aCurrentFolder.CreateObject();
            return m_aCurrentObject;
        }

        /// <summary>
        /// Adds a new object to the current folder.
        /// </summary>
        public void AddObject(WalletObject aObject)
        {
            aObject.Folder.Objects.InsertObject(aObject);
            m_aCurrentWallet.Visit(aObject);
        }

        /// <summary>
        /// Creates a new <see cref="WalletFolderInfo"/> for the current folder.
        /// </summary>
        public WalletFolderInfo NewFolder()
        {
            m_aCurrentSubFolderInfo = new WalletFolderInfo();
            m_aCurrentSubFolderInfo.ParentOID = m_aCurrentFolder.OID;
            return m_aCurrentSubFolderInfo;
        }

        /// <summary>
        /// Adds the given <see cref="WalletFolderInfo"/> to the current folder.
        /// </summary>
        public WalletFolder AddFolder(WalletFolderInfo aFolderInfo)
        {
            WalletFolder aFolder = m_aCurrentWallet.Folders.Create(aFolderInfo);
            m_aCurrentWallet.FlushFolders();
            return aFolder;
        }

        /// <summary>
        /// Gets a value indicating whether there is a previous <see cref="WalletObject"/>.
        /// </summary>
        public bool HasPrevObject
        {
            get
            {
                if (m_aCurrentObject == null || m_vCurrentObjectSiblings == null)
                    return false;

                return (Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject) > 0);
            }
        }

        /// <summary>
        /// Selects the object before the current one.
        /// </summary>
        public void SelectPrevObject()
        {
            if (m_aCurrentObject == null || m_vCurrentObjectSiblings == null)
                return;

            int i = Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject) - 1;

            if (i >= 0)
            {
                m_aCurrentObject = m_vCurrentObjectSiblings[i];
                m_aCurrentWallet.Visit(m_aCurrentObject);
            }
        }

        /// <summary>
        /// Gets a value indicating whether there is a next <see cref="WalletObject"/>.
        /// </summary>
        public bool HasNextObject
        {
            get
            {
                if (m_aCurrentObject == null || m_vCurrentObjectSiblings == null)
                    return false;

                int i = Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject);
                return (i >= 0 && i < m_vCurrentObjectSiblings.Length - 1);
            }
        }

        /// <summary>
        /// Selects the object after the current one.
        /// </summary>
        public void SelectNextObject()
        {
            if (m_aCurrentObject == null || m_vCurrentObjectSiblings == null)
                return;

            int i = Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject) + 1;

            if (i > 0 && i < m_vCurrentObjectSiblings.Length)
            {
                m_aCurrentObject = m_vCurrentObjectSiblings[i];
                m_aCurrentWallet.Visit(m_aCurrentObject);
            }
        }

        public static int GetIconResourceId(IWalletObject aObject)
        {
            return 0;
        }

        public static int GetIconResourceId(WalletObjectType nObjectType)
        {
            return 0;
        }

        private Wallet m_aCurrentWallet;
        private WalletFolder m_aCurrentFolder;
        private WalletObject m_aCurrentObject;
        private WalletObject[] m_vCurrentObjectSiblings;
        private WalletFolderInfo m_aCurrentSubFolderInfo;
        private IWalletObject m_aContextObject;
    }
}
