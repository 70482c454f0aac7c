/*
 * Loads and saves a wallet kept as named streams in a SubFile, and gives access to its folders,
 * objects and schemas. CreateWallet or OpenWallet must run first, because they set the root folder
 * that most other methods read. The folder table lives in the encrypted "_Folders" stream. Each
 * schema lives in a stream named by its GUID and is cached in m_vaSchemas. The search and history
 * link folders are built in memory. History entries are saved to an external ".history" file in
 * the model's history path, not to the SubFile. HTML export writes an embedded stylesheet, hands
 * the body to the chosen object, then closes the document.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using Galvira.SubFileSystem;
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
    /// <summary>
    /// Holds one open wallet and ties together the model, the SubFile streams and the folder table.
    /// </summary>
    public class Wallet
    {
        private WalletModel m_aModel;
        private SubFile m_aSubFile;
        /// <summary>
        /// Keyed table that no method below reads or writes.
        /// </summary>
        private Hashtable m_vaIcons;
        /// <summary>
        /// Cache of schemas read from or written to the SubFile, keyed by schema GUID. Model
        /// resident schemas are not stored here.
        /// </summary>
        private Hashtable m_vaSchemas;
        private WalletFolders m_aFolders;
        private WalletFolder m_aRootFolder;
        /// <summary>
        /// Null until _ProcureHistoryFolder builds it, and it stays null when the model has no
        /// history folder path.
        /// </summary>
        private WalletLinkFolder m_aHistoryFolder;
        /// <summary>
        /// Full path of the external history file: the model's history folder plus the SubFile's
        /// FileGuid and ".history".
        /// </summary>
        private string m_sHistoryFolderPath;
        /// <summary>
        /// Created by the first Search call and then reused; it is not part of m_aFolders.
        /// </summary>
        private WalletLinkFolder m_aSearchFolder;
        private string m_sLastSearchPattern;

        const int BUFSIZE = 64 * 1024;     // Buffer size for file copying.
        /// <summary>
        /// Largest number of entries the history folder holds once Visit returns; older entries are
        /// dropped least recently used first.
        /// </summary>
        const int HISTORYFOLDER_CAPACITY = 20;


        /// <summary>
        /// Leaves the root folder unset; only CreateWallet and OpenWallet fill it in, so callers
        /// must go through one of them.
        /// </summary>
        private Wallet(WalletModel aModel, SubFile aSubFile)
        {
            m_aModel = aModel;
            m_aSubFile = aSubFile;
            m_vaIcons = new Hashtable();
            m_vaSchemas = new Hashtable();
            m_aFolders = new WalletFolders(aModel, this);
        }


        /// <summary>
        /// Builds a new wallet whose only folder is the root, named sName, and writes the folder
        /// table to "_Folders" at once, so a reopened file can find its root.
        /// </summary>
        public static Wallet CreateWallet(WalletModel aModel, SubFile aSubFile, string sName)
        {
            Wallet aWallet = new Wallet(aModel, aSubFile);
            aWallet.m_aRootFolder = aWallet._CreateRootFolder(sName);
            aWallet.FlushFolders();

            return aWallet;
        }


        /// <summary>
        /// Reads the folder table from the SubFile. If "_Folders" is missing or cannot be read,
        /// RootFolder stays null.
        /// </summary>
        public static Wallet OpenWallet(WalletModel aModel, SubFile aSubFile)
        {
            Wallet aWallet = new Wallet(aModel, aSubFile);
            aWallet._LoadFolders();

            return aWallet;
        }


        public WalletModel Model
        {
            get { return m_aModel; }
        }


        public SubFile SubFile
        {
            get { return m_aSubFile; }
        }


        public WalletFolders Folders
        {
            get { return m_aFolders; }
        }


        public WalletFolder RootFolder
        {
            get { return m_aRootFolder; }
        }


        public WalletLinkFolder HistoryFolder
        {
            get { return _ProcureHistoryFolder(); }
        }


        public WalletLinkFolder SearchFolder
        {
            get { return m_aSearchFolder; }
        }


        public string LastSearchPattern
        {
            get { return m_sLastSearchPattern; }
        }


        /// <summary>
        /// Adds one root-level folder for each model schema that has a non-empty PresetName, using
        /// that name. It then adds one text notes folder and writes the table once at the end
        /// rather than after each folder.
        /// </summary>
        public void CreateDefaultContent()
        {
            // Build default content.
            WalletFolderInfo aFolderInfo;

            foreach (WalletSchema aSchema in m_aModel.Schemas)
            {
                if (aSchema.PresetName != null && aSchema.PresetName != "")
                {
                    aFolderInfo = aSchema.GetFolderInfo();

                    aFolderInfo.Name = aSchema.PresetName;
                    aFolderInfo.ParentOID = WalletFolder.ROOTFOLDER_OID;

                    m_aFolders.Create(aFolderInfo);
                }
            }

            aFolderInfo = new WalletFolderInfo();
            aFolderInfo.Name = Txt.Get("Wallet_TextNotes");
            aFolderInfo.ObjectType = WalletObjectType.TextNotes;
            aFolderInfo.ParentOID = WalletFolder.ROOTFOLDER_OID;
            m_aFolders.Create(aFolderInfo);

            FlushFolders();
        }


        /// <summary>
        /// The root, history and search OIDs map to the wallet's own fields. Other OIDs are looked
        /// up in the folder table. The history OID gives null until the history folder has been
        /// built.
        /// </summary>
        public WalletFolder GetFolder(int nOID)
        {
            if (nOID == WalletModel.INVALIDOID)
                return null;

            switch (nOID)
            {
                case WalletFolder.ROOTFOLDER_OID:
                    return m_aRootFolder;
                case WalletFolder.HISTORYFOLDER_OID:
                    return m_aHistoryFolder;
                case WalletFolder.SEARCHFOLDER_OID:
                    return m_aSearchFolder;
                default:
                    return m_aFolders.GetFolder(nOID);
            }
        }


        /// <summary>
        /// Goes through the folders in table order and returns the first object with the OID, then
        /// falls back to the search folder's link objects. It returns null if no folder has the
        /// object.
        /// </summary>
        public WalletObject GetObject(int nOID)
        {
            if (nOID == WalletModel.INVALIDOID)
                return null;

            WalletObject aObject;
            foreach (WalletFolder aFolder in m_aFolders)
            {
                WalletObjects aObjects = aFolder.Objects;
                if (aObjects != null)
                {
                    aObject = aObjects.GetObject(nOID);
                    if (aObject != null)
                        return aObject;
                }
            }

            if (m_aSearchFolder != null)
            {
                aObject = m_aSearchFolder.Objects.GetObject(nOID);
                if (aObject != null)
                    return aObject;
            }
            return null;
        }


        /// <summary>
        /// Same lookup order as GetObject, but each folder resolves the OID to an IWalletObject
        /// itself. Unlike GetObject, it does not return early for INVALIDOID.
        /// </summary>
        public IWalletObject GetIObject(int nOID)
        {
            IWalletObject aObject = null;
            foreach (WalletFolder aFolder in m_aFolders)
            {
                aObject = aFolder.GetIObject(nOID);
                if (aObject != null)
                    return aObject;
            }

            if (m_aSearchFolder != null)
            {
                aObject = m_aSearchFolder.GetIObject(nOID);
                if (aObject != null)
                    return aObject;
            }
            return null;
        }


        /// <summary>
        /// Each call clears the previous results, so only one search is held at a time. The folder
        /// name gets the pattern appended, so "bank" gives the localized name followed by "
        /// (bank)". A null or empty pattern leaves the folder empty.
        /// </summary>
        public WalletLinkFolder Search(string sSearchPattern)
        {
            if (m_aSearchFolder == null)
                m_aSearchFolder = _CreateSearchFolder();
            else
                m_aSearchFolder.DeleteAllObjects();

            string sName = Txt.Get("Wallet_SearchFolderName");
            if (sSearchPattern != null && sSearchPattern != "")
                sName += " (" + sSearchPattern + ")";

            m_aSearchFolder.Name = sName;
            m_sLastSearchPattern = sSearchPattern;

            if (sSearchPattern != null && sSearchPattern != "")
            {
                // Searches from the root folder with true as the second argument. Every hit
                // becomes a new link in the search folder that points at the hit's OID; the
                // objects themselves are not copied.
                WalletObject[] aResults = m_aRootFolder.FindObjects(sSearchPattern, true);
                WalletLinkObject aLink;

                foreach (WalletObject aObject in aResults)
                {
                    aLink = (WalletLinkObject)m_aSearchFolder.CreateObject();
                    aLink.TargetOID = aObject.OID;

                    m_aSearchFolder.Objects.InsertObject(aLink);
                }
            }

            return m_aSearchFolder;
        }


        /// <summary>
        /// Records a visit in the history folder and writes the history file after every call.
        /// </summary>
        public void Visit(WalletObject aObject)
        {
            // Procure the history folder on first use; without a history folder path
            // the model keeps no history.

            if (m_aHistoryFolder == null && _ProcureHistoryFolder() == null)
                return;


            // Determine target OID of aObject.

            int nTargetOID = aObject.OID;

            // Visiting a link records its target, so a search result and the object it points to
            // share one history entry.
            if (aObject.ObjectType == WalletObjectType.Link)
                nTargetOID = ((WalletLinkObject)aObject).TargetOID;


            // Find history folder entry for target OID.

            WalletObject[] aObjects = m_aHistoryFolder.GetAllObjects(false);
            WalletLinkObject aLink = null;

            // The foreach casts each entry to WalletLinkObject. An existing entry is refreshed
            // through Visit() instead of being added a second time.
            foreach (WalletLinkObject aObject2 in aObjects)
            {
                if (aObject2.TargetOID == nTargetOID)
                {
                    aLink = aObject2;
                    aLink.Visit();
                    break;
                }
            }


            // Add new history folder entry if none was found.

            if (aLink == null)
            {
                aLink = (WalletLinkObject)m_aHistoryFolder.CreateObject();
                aLink.TargetOID = nTargetOID;
                // Uses the internal insert, unlike Search, which calls InsertObject.
                m_aHistoryFolder.Objects.InternalInsertObject(aLink);
            }


            // Remove least recently used entries if the folder has grown to big.

            while (m_aHistoryFolder.Objects.Count > HISTORYFOLDER_CAPACITY)
            {
                // The loop drops one least recently used entry per pass. With capacity 20, a new
                // twenty-first target makes the count 21, and one pass brings it back to 20.
                int nLRUOID = m_aHistoryFolder.FindLeastRecentlyUsed();
                m_aHistoryFolder.Objects.InternalRemoveObject(nLRUOID);
            }

            // Save history.

            _SaveHistory();
        }


        /// <summary>
        /// Order matters: folders are migrated to the new schema first. Then the new schema is
        /// written and cached, and only then are the old schema's cache entry and stream removed.
        /// If migration throws, the old stream is kept.
        /// </summary>
        public void MigrateFolders(WalletSchema aOldSchema, WalletSchema aNewSchema)
        {
            foreach (WalletRecordFolder aFolder in m_aFolders.GetAllRecordFolders(aOldSchema.SchemaGUID))
            {
                aFolder.InternalMigrate(aNewSchema);
            }

            SaveSchema(aNewSchema);

            m_vaSchemas.Remove(aOldSchema.SchemaGUID);

            Delete(aOldSchema.SchemaGUID);
        }


        public void ExportHTML(string sFileName, IWalletObject aRoot)
        {
            // The false argument replaces any existing file, and the text is written as UTF-8 to
            // match the charset meta tag in the prolog.
            using (TextWriter aWriter = new StreamWriter(sFileName, false, Encoding.UTF8))
            {
                _WriteHTMLProlog(aWriter);
                aRoot.ExportHTML(aWriter);
                _WriteHTMLEpilog(aWriter);
                aWriter.Flush();
            }
        }


        /// <summary>
        /// A schema the model holds itself wins over one stored in the wallet with the same GUID.
        /// The SubFile is read only when the model has none.
        /// </summary>
        public WalletSchema GetSchema(string sSchemaGUID)
        {
            // Try to get model resident schema first.
            WalletSchema aSchema = m_aModel.Schemas.GetSchema(sSchemaGUID);

            // Try to get schema from database next.
            if (aSchema == null)
                aSchema = _GetSchema(sSchemaGUID);

            return aSchema;
        }


        public WalletSchema[] GetAllSchemas()
        {
            // Get all model resident schemas.
            WalletSchema[] aModelSchemas = m_aModel.Schemas.GetSchemas();

            // Get all database schemas.
            WalletSchema[] aDatabaseSchemas = _GetAllSchemas();

            // Merge them into a table.
            Hashtable vaTable = new Hashtable();
            // Database schemas go in first and model schemas second, so a model schema overwrites
            // a stored one with the same GUID. With stored {A, B} and model {B, C}, the result is
            // A, model B and C, sorted by name.
            for (int i = 0 ; i < aDatabaseSchemas.Length ; i++)
            {
                WalletSchema aSchema = aDatabaseSchemas[i];
                vaTable[aSchema.SchemaGUID] = aSchema;
            }

            for (int i = 0 ; i < aModelSchemas.Length ; i++)
            {
                WalletSchema aSchema = aModelSchemas[i];
                vaTable[aSchema.SchemaGUID] = aSchema;
            }

            // To array.
            WalletSchema[] aSchemas = new WalletSchema[vaTable.Count];
            vaTable.Values.CopyTo(aSchemas, 0);

            // Sort them by name.
            Array.Sort(aSchemas, 0, aSchemas.Length, new SchemaNameComparer());

            // Return array.
            return aSchemas;
        }


        /// <summary>
        /// Updates the cache before writing, so GetSchema sees the new version even if the write
        /// fails. The stream is created encrypted if it does not exist yet.
        /// </summary>
        internal void SaveSchema(WalletSchema aSchema)
        {
            string sGUID = aSchema.SchemaGUID;
            m_vaSchemas[sGUID] = aSchema;

            using (Stream aStream = OpenWrite(sGUID, true))
            {
                using (XmlTextWriter aXmlWriter = new XmlTextWriter(aStream, null))
                {
                    aSchema.WriteXml(aXmlWriter);
                }
            }
        }


        /// <summary>
        /// Copies aInput to the end in 64 KiB blocks. A 150 KiB input is read as 64, 64 and 22 KiB,
        /// and the next read returns 0, which ends the loop. aInput is not closed here.
        /// </summary>
        internal void SaveFile(string sInternalFileName, Stream aInput)
        {
            byte[] aBuffer = new byte[BUFSIZE];

            using (Stream aOutput = OpenWrite(sInternalFileName, true))
            {
                while (true)
                {
                    int sz = aInput.Read(aBuffer, 0, aBuffer.Length);
                    if (sz == 0)
                        break;

                    aOutput.Write(aBuffer, 0, sz);
                }
            }
        }


        /// <summary>
        /// A missing internal stream writes nothing and returns quietly. The input stream is closed
        /// on both the normal path and the exception path, and the exception is then rethrown.
        /// </summary>
        internal void LoadFile(string sInternalFileName, Stream aExternalFileStream)
        {
            byte[] aBuffer = new byte[BUFSIZE];
            Stream aInput = OpenRead(sInternalFileName);

            if (aInput == null)
                return;

            try
            {
                while (true)
                {
                    int sz = aInput.Read(aBuffer, 0, aBuffer.Length);
                    if (sz == 0)
                        break;

                    aExternalFileStream.Write(aBuffer, 0, sz);
                }
            }
            catch
            {
                aInput.Close();
                throw;
            }

            aInput.Close();
        }


        /// <summary>
        /// The output stream is opened or created before the input is looked up. If sInputFile does
        /// not exist, sOutputFile still exists afterwards but nothing has been written to it.
        /// </summary>
        internal void DuplicateFile(string sInputFile, string sOutputFile)
        {
            using(Stream aOutput = OpenWrite(sOutputFile, true))
            {
                LoadFile(sInputFile, aOutput);
            }
        }


        internal Stream OpenRead(string sStreamName)
        {
            // Every internal stream name lives directly in the SubFile's root directory.
            SubDirEntry aEntry = m_aSubFile.RootDir.GetEntry(sStreamName);
            if (aEntry == null)
                return null;

            return aEntry.OpenRead();
        }


        /// <summary>
        /// fEncrypted only matters when the entry is new; an existing entry is reopened with the
        /// flags it already has.
        /// </summary>
        internal Stream OpenWrite(string sStreamName, bool fEncrypted)
        {
            SubDirEntry aEntry = m_aSubFile.RootDir.GetEntry(sStreamName);
            if (aEntry == null)
            {
                SubDirEntryFlags wFlags = fEncrypted ? SubDirEntryFlags.Encrypted : SubDirEntryFlags.None;
                aEntry = m_aSubFile.RootDir.CreateEntry(sStreamName, wFlags);
            }

            return aEntry.OpenWrite();
        }


        internal void Delete(string sStreamName)
        {
            m_aSubFile.RootDir.DeleteEntry(sStreamName);
        }


        /// <summary>
        /// Skips the write when the folder table reports no change since it was last saved.
        /// </summary>
        internal void FlushFolders()
        {
            if (m_aFolders.IsDirty)
                _SaveFolders();
        }


        /// <summary>
        /// The root gets the fixed root OID and no parent, which GetFolder's root case and the
        /// default content's ParentOID both rely on.
        /// </summary>
        private WalletFolder _CreateRootFolder(string sName)
        {
            WalletFolderInfo aFolderInfo = new WalletFolderInfo();
            aFolderInfo.Name = sName;
            aFolderInfo.IconName = "Wallet.ico";
            aFolderInfo.ObjectType = WalletObjectType.Folder;
            aFolderInfo.OID = WalletFolder.ROOTFOLDER_OID;
            aFolderInfo.ParentOID = WalletObject.NOPARENT_OID;

            return m_aFolders.Create(aFolderInfo);
        }


        /// <summary>
        /// Built straight from WalletFolderInfo instead of through m_aFolders.Create, so the search
        /// folder stays out of the folder table and out of "_Folders".
        /// </summary>
        private WalletLinkFolder _CreateSearchFolder()
        {
            WalletFolderInfo aFolderInfo = new WalletFolderInfo();
            aFolderInfo.Name = Txt.Get("Wallet_SearchFolderName");
            aFolderInfo.IconName = "Search.ico";
            aFolderInfo.ObjectType = WalletObjectType.Links;
            aFolderInfo.OID = WalletFolder.SEARCHFOLDER_OID;
            aFolderInfo.ParentOID = WalletObject.NOPARENT_OID;

            return new WalletLinkFolder(this, aFolderInfo);
        }


        /// <summary>
        /// Builds the history folder on first use, and only if the model gives a history folder
        /// path. After that the same instance is returned and no more loading happens.
        /// </summary>
        private WalletLinkFolder _ProcureHistoryFolder()
        {
            if (m_aHistoryFolder == null && m_aModel.HistoryFolderPath != null)
            {
                WalletFolderInfo aFolderInfo = new WalletFolderInfo();
                aFolderInfo.Name = Txt.Get("Wallet_HistoryFolderName");
                aFolderInfo.IconName = "History.ico";
                aFolderInfo.ObjectType = WalletObjectType.Links;
                aFolderInfo.OID = WalletFolder.HISTORYFOLDER_OID;
                aFolderInfo.ParentOID = WalletObject.NOPARENT_OID;

                m_aHistoryFolder = new WalletLinkFolder(this, aFolderInfo);

                // One history file per wallet, named from the SubFile's FileGuid, so each wallet
                // keeps its own history in the shared folder.
                m_sHistoryFolderPath = Path.Combine(m_aModel.HistoryFolderPath,
                    m_aSubFile.FileGuid.ToString() + ".history");
                _LoadHistory();
            }

            return m_aHistoryFolder;
        }


        /// <summary>
        /// A missing stream, or a read that throws, returns before the root is set. Any exception
        /// from Read is swallowed here, and finally still closes the stream.
        /// </summary>
        private void _LoadFolders()
        {
            Stream aFolderStream = OpenRead("_Folders");
            if (aFolderStream == null)
                return;

            try
            {
                m_aFolders.Read(aFolderStream);
            }
            catch
            {
                return;
            }
            finally
            {
                aFolderStream.Close();
            }

            // A readable table with no root entry gets a fresh root under the localized default
            // name, added to the table.
            m_aRootFolder = m_aFolders.GetFolder(WalletFolder.ROOTFOLDER_OID);
            if (m_aRootFolder == null)
                m_aRootFolder = _CreateRootFolder(Txt.Get("Wallet_RootFolderName"));

            // Any folder stored under the history OID is removed from the table. History entries
            // come only from the external file read by _LoadHistory.
            WalletFolder aOldHistoryFolder = m_aFolders.GetFolder(WalletFolder.HISTORYFOLDER_OID);
            if (aOldHistoryFolder != null)
                m_aFolders.Delete(aOldHistoryFolder);
        }


        /// <summary>
        /// The stream is closed even when Write throws. The exception still reaches the caller, and
        /// the table is then not marked clean by this method.
        /// </summary>
        private void _SaveFolders()
        {
            Stream aFolderStream = OpenWrite("_Folders", true);
            try
            {
                m_aFolders.Write(aFolderStream);
            }
            finally
            {
                aFolderStream.Close();
            }
        }


        /// <summary>
        /// A missing file leaves the history empty. Any error while reading is ignored, so history
        /// failures never stop the wallet from opening.
        /// </summary>
        private void _LoadHistory()
        {
            try
            {
                if(File.Exists(m_sHistoryFolderPath))
                {
                    using(Stream aTableStream = File.OpenRead(m_sHistoryFolderPath))
                    {
                        m_aHistoryFolder.LoadTable(aTableStream);
                    }
                }
            }
            catch(Exception)
            {
            }
        }


        /// <summary>
        /// File.Create replaces the whole file each time. Errors are ignored, so a failed save
        /// leaves the in-memory history unchanged and the caller is not told.
        /// </summary>
        private void _SaveHistory()
        {
            try
            {
                using(Stream aTableStream = File.Create(m_sHistoryFolderPath))
                {
                    m_aHistoryFolder.SaveTable(aTableStream);
                }
            }
            catch(Exception)
            {
            }
        }


        /// <summary>
        /// Loads into the cache the schema of every folder that names one, then returns everything
        /// cached. Schemas saved with SaveSchema are included even when no folder uses them.
        /// </summary>
        private WalletSchema[] _GetAllSchemas()
        {
            foreach (WalletFolder aFolder in m_aFolders)
            {
                string sSchemaGUID = aFolder.SchemaGUID;
                if (sSchemaGUID != null && sSchemaGUID != "")
                    _GetSchema(sSchemaGUID);
            }

            WalletSchema[] aSchemas = new WalletSchema[m_vaSchemas.Count];
            m_vaSchemas.Values.CopyTo(aSchemas, 0);

            return aSchemas;
        }


        /// <summary>
        /// A successfully loaded schema is cached. A missing or unreadable one is not, so the next
        /// call tries the stream again.
        /// </summary>
        private WalletSchema _GetSchema(string sSchemaGUID)
        {
            WalletSchema aSchema = (WalletSchema)m_vaSchemas[sSchemaGUID];
            if (aSchema == null)
            {
                aSchema = _LoadSchema(sSchemaGUID);
                if (aSchema != null)
                    m_vaSchemas[sSchemaGUID] = aSchema;
            }

            return aSchema;
        }


        private WalletSchema _LoadSchema(string sSchemaGUID)
        {
            Stream aSchemaStream = OpenRead(sSchemaGUID);
            if (aSchemaStream == null)
                return null;

            XmlTextReader aReader = new XmlTextReader(aSchemaStream);
            // With no resolver set, the reader does not fetch external DTDs or entities while
            // parsing the stored schema.
            aReader.XmlResolver = null;

            WalletSchema aSchema = new WalletSchema();
            try
            {
                aSchema.ReadXml(aReader);
            }
            catch (Exception)
            {
                // A schema that fails to parse is reported as null, and the streams below are
                // still closed.
                aSchema = null;
            }

            aReader.Close();
            aSchemaStream.Close();

            return aSchema;
        }


        /// <summary>
        /// Writes everything up to the opening of the body: doctype, title, embedded stylesheet, a
        /// heading and two sub lines. The root folder name is HTML-encoded, and m_aRootFolder must
        /// be set.
        /// </summary>
        private void _WriteHTMLProlog(TextWriter aWriter)
        {
            // XHTML/Word doesn't like the utf-8 stylesheet link, so embed the
            // stylesheet instead.

            aWriter.Write
                ("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" " +
                    "\"http://www.w3.org/TR/html4/loose.dtd\">");
            aWriter.Write("<html><head>");
            aWriter.Write("<title>");
            aWriter.Write(WebUtility.HtmlEncode(m_aRootFolder.Name));
            aWriter.Write("</title>");
            aWriter.Write("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
            aWriter.Write("<style type=\"text/css\">");


            aWriter.Write("body");
            aWriter.Write("{");
            aWriter.Write("color: #404040;");
            aWriter.Write("background: #FFFFFF;");
            aWriter.Write("font-family: \"Trebuchet MS\", \"Tahoma\", \"Arial\", \"Helvetica\";");
            aWriter.Write("font-size: small;");
            aWriter.Write("margin-left: 16px;");
            aWriter.Write("margin-top: 16px;");
            aWriter.Write("margin-right: 16px;");
            aWriter.Write("margin-bottom: 16px;");
            aWriter.Write("}");

            aWriter.Write("h1");
            aWriter.Write("{");
            aWriter.Write("font-size: large;");
            aWriter.Write("font-weight: bold;");
            aWriter.Write("margin-top: 18pt;");
            aWriter.Write("margin-bottom: 2pt;");
            aWriter.Write("}");

            aWriter.Write("h2");
            aWriter.Write("{");
            aWriter.Write("background: #E6ECF2;");
            aWriter.Write("font-size: medium;");
            aWriter.Write("font-weight: bold;");
            aWriter.Write("margin-top: 18pt;");
            aWriter.Write("margin-bottom: 0pt;");
            aWriter.Write("padding-left: 6pt;");
            aWriter.Write("padding-right: 6pt;");
            aWriter.Write("padding-top: 2pt;");
            aWriter.Write("padding-bottom: 2pt;");
            aWriter.Write("}");


            aWriter.Write("a:link");
            aWriter.Write("{");
            aWriter.Write("color: #404040;");
            aWriter.Write("text-decoration: none;");
            aWriter.Write("}");

            aWriter.Write("a:hover");
            aWriter.Write("{");
            aWriter.Write("color: #2968A8;");
            aWriter.Write("text-decoration: underline;");
            aWriter.Write("}");

            aWriter.Write("a:visited");
            aWriter.Write("{");
            aWriter.Write("color: #404040;");
            aWriter.Write("text-decoration: none;");
            aWriter.Write("}");


            aWriter.Write("ul");
            aWriter.Write("{");
            aWriter.Write("margin-top: 6pt;");
            aWriter.Write("margin-bottom: 0pt;");
            aWriter.Write("margin-left: 6pt;");
            aWriter.Write("margin-right: 6pt;");
            aWriter.Write("padding-left: 6pt;");
            aWriter.Write("list-style-type: none;");
            aWriter.Write("}");

            aWriter.Write("li");
            aWriter.Write("{");
            aWriter.Write("color: #000000;");
            aWriter.Write("font-weight: bold;");
            aWriter.Write("}");


            aWriter.Write("table");
            aWriter.Write("{");
            aWriter.Write("margin-top: 6pt;");
            aWriter.Write("margin-bottom: 0pt;");
            aWriter.Write("margin-left: 12pt;");
            aWriter.Write("margin-right: 12pt;");
            aWriter.Write("padding: 6pt;");
            aWriter.Write("border: 1px solid #E0E0E0;");
            aWriter.Write("}");

            aWriter.Write("th");
            aWriter.Write("{");
            aWriter.Write("font-weight: normal;");
            aWriter.Write("text-align: left;");
            aWriter.Write("padding-left: 6pt;");
            aWriter.Write("padding-right: 6pt;");
            aWriter.Write("}");

            aWriter.Write("td");
            aWriter.Write("{");
            aWriter.Write("color: #000000;");
            aWriter.Write("font-weight: bold;");
            aWriter.Write("text-align: left;");
            aWriter.Write("padding-left: 6pt;");
            aWriter.Write("padding-right: 6pt;");
            aWriter.Write("vertical-align: top;");
            aWriter.Write("}");

            aWriter.Write("td.password");
            aWriter.Write("{");
            aWriter.Write("color: #800000;");
            aWriter.Write("}");


            aWriter.Write("@media screen");
            aWriter.Write("{");
            aWriter.Write(".parent");
            aWriter.Write("{");
            aWriter.Write("font-size: x-small;");
            aWriter.Write("font-weight: normal;");
            aWriter.Write("margin-top: 0pt;");
            aWriter.Write("margin-bottom: 0pt;");
            aWriter.Write("}");
            aWriter.Write("}");

            // When printed, elements of class parent are hidden; on screen they are shown in small
            // text by the rule above.
            aWriter.Write("@media print");
            aWriter.Write("{");
            aWriter.Write(".parent");
            aWriter.Write("{");
            aWriter.Write("display: none;");
            aWriter.Write("}");
            aWriter.Write("}");


            aWriter.Write(".sub");
            aWriter.Write("{");
            aWriter.Write("font-size: x-small;");
            aWriter.Write("font-weight: normal;");
            aWriter.Write("margin-top: 0pt;");
            aWriter.Write("margin-bottom: 0pt;");
            aWriter.Write("}");

            aWriter.Write(".notes");
            aWriter.Write("{");
            aWriter.Write("background: #FDFFE1;");
            aWriter.Write("font-weight: normal;");
            aWriter.Write("margin-top: 6pt;");
            aWriter.Write("margin-bottom: 0pt;");
            aWriter.Write("margin-left: 12pt;");
            aWriter.Write("margin-right: 12pt;");
            aWriter.Write("padding: 6pt;");
            aWriter.Write("border: 1px solid #E9EBC9;");
            aWriter.Write("}");


            aWriter.Write("</style>");
            aWriter.Write("</head>");
            aWriter.Write("<body>");


            aWriter.Write("<H1>");
            aWriter.Write(WebUtility.HtmlEncode(m_aRootFolder.Name));
            aWriter.Write("</H1>");


            // Shows the SubFile's name, HTML-encoded, under the heading.
            aWriter.Write("<div class=\"sub\">");
            aWriter.Write("Wallet: " + WebUtility.HtmlEncode(m_aSubFile.Filename));
            aWriter.Write("</div>");


            aWriter.Write("<div class=\"sub\">");
            // The time stamp uses the current culture's short date and time formats.
            aWriter.Write(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
            aWriter.Write("</div>");
        }


        /// <summary>
        /// Closes only what the prolog opened; the exported object must close any tags it writes
        /// itself.
        /// </summary>
        private void _WriteHTMLEpilog(TextWriter aWriter)
        {
            aWriter.Write("</body>");
            aWriter.Write("</html>");
        }


        /// <summary>
        /// Sorts schemas by Name with string.CompareTo, which compares by culture. Both arguments
        /// must be WalletSchema with a non-null Name, or the cast or the call throws.
        /// </summary>
        private class SchemaNameComparer : IComparer
        {
            int IComparer.Compare(Object x, Object y)
            {
                return ((WalletSchema)x).Name.CompareTo(((WalletSchema)y).Name);
            }
        }
    }
}
