using System;
using System.Collections;

namespace Galvira.SubWallet.Model
{
    #region WalletRecordFolder

    /// <summary>
    /// Represents a database style table folder within a wallet.
    /// </summary>
    /*PORTABLE*/
    public class WalletRecordFolder : WalletFolder
    {
        #region Construction

        /// <summary>
        /// Used internally by the Wallet model to create a folder container.
        /// </summary>
        /// <param name="aWallet">Parent Wallet.</param>
        /// <param name="aFolderInfo">Basic information about the folder.</param>
        public WalletRecordFolder(Wallet aWallet, WalletFolderInfo aFolderInfo) :
            base(aWallet, aFolderInfo)
        {
        }

        /// <summary>
        /// Used internally by the Wallet model to create a folder container.
        /// </summary>
        /// <param name="aWallet">Parent Wallet.</param>
        /// <param name="aFolderRecord">Folder CSV table record.</param>
        public WalletRecordFolder(Wallet aWallet, Galvira.Csv.CsvRecord aFolderRecord) :
            base(aWallet, aFolderRecord)
        {
        }

        #endregion
        #region Methods

        /// <summary>
        /// Adds a column to the table for each field of the table's schema,
        /// leaving out sub-headers.
        /// </summary>
        /*PORTABLE*/
        protected override void OnInitTableSchema(Galvira.Csv.CsvTable aCsvTable)
        {
            WalletSchema vSchema = GetSchema();
            if (vSchema == null)
            {
                return;
            }
            foreach (WalletSchemaField aField in vSchema.Fields)
            {
                if (aField.Type != WalletFieldType.SubHeader)
                {
                    aCsvTable.AddColumn(aField.ColName);
                }
            }
        }

        /// <summary>
        /// Virtual method called when the default object name is requested. Should
        /// be overridden by derived classes so that they can provide a suitable
        /// default object name based on the current model.
        /// </summary>
        protected override string OnGetDefaultObjectName()
        {
            WalletSchema vSchema = GetSchema();
            if (vSchema == null)
            {
                return (base.OnGetDefaultObjectName());
            }
            return (vSchema.Name);
        }

        /*PORTABLE*/
        protected override WalletObject OnCreateObject()
        {
            return new WalletRecordObject(this);
        }

        /// <summary>
        /// Sends all records currently in the table to the CSV file indicated.
        /// </summary>
        public int ExportTable(Galvira.Csv.CsvWriter aCsvWriter)
        {
            WalletObjects vRecordObjects = Objects;
            if (vRecordObjects != null)
            {
                Galvira.Csv.CsvTable vCsvTable = GetCsvTable();
                vCsvTable.WriteHeader(aCsvWriter);

                foreach (WalletObject vObject in vRecordObjects)
                {
                    vObject.WriteRecord(aCsvWriter);
                }
            }

            return (vRecordObjects.Count);
        }

        /// <summary>
        /// Reads all records from the CSV file indicated and adds them to the
        /// table. Returns the number of records imported.
        /// </summary>
        public int ImportTable(Galvira.Csv.CsvTable aCsvTable, Galvira.Csv.CsvReader aCsvReader, IDictionary aMapping)
        {
            int nCountImports = 0;

            while (true)
            {
                Galvira.Csv.CsvRecord vCsvRecord = new Galvira.Csv.CsvRecord(aCsvTable);
                int nNumValues = aCsvReader.ReadRecord(vCsvRecord);
                if (nNumValues == 0)
                {
                    break;
                }

                _ImportRecord(vCsvRecord, aMapping);
                nCountImports++;
            }

            SaveTable();
            return (nCountImports);
        }

        private WalletRecordObject _ImportRecord(Galvira.Csv.CsvRecord aCsvRecord, IDictionary aMapping)
        {
            WalletRecordObject vRecordObject = (WalletRecordObject)CreateObject();
            vRecordObject.ImportCsv(aCsvRecord, aMapping);
            Objects.InternalInsertObject(vRecordObject);
            return (vRecordObject);
        }

        public void Migrate(WalletSchema aNewSchema)
        {
            InternalMigrate(aNewSchema);
            Wallet.SaveSchema(aNewSchema);
        }

        internal void InternalMigrate(WalletSchema aNewSchema)
        {
            SetSchemaGUID(aNewSchema.SchemaGUID);
            foreach (WalletRecordObject vRecord in Objects)
            {
                vRecord.MigrateRecord();
            }
            IconName = aNewSchema.TableIconName;
            SaveTable();
        }

        #endregion
    }

    #endregion
}
