/*
 * Holds one record of a schema-based table folder and fills, shows, copies, searches and imports
 * its values column by column through the folder's schema. Each of these first looks the schema up
 * through Folder.GetSchema and does nothing, or returns null or false, when the folder has none.
 * Values are written through the inherited indexer, so a write saves the folder's table only once
 * the object is in its objects collection and no update is running.
 */
using System;
using System.Collections;

namespace Galvira.SubWallet.Model
{
    #region WalletRecordObject

    /// <summary>
    /// Represents a single record within a table folder in a wallet.
    /// </summary>
    /*PORTABLE*/
    public class WalletRecordObject : WalletObject
    {
        #region Construction

        /// <summary>
        /// Used internally by the Wallet model to create a folder object.
        /// </summary>
        /// <param name="aFolder">Folder containing this object.</param>
        internal WalletRecordObject(WalletRecordFolder aFolder) :
            base(aFolder, WalletObjectType.Record)
        {
        }

        #endregion
        #region Methods

        /*PORTABLE*/
        public override WalletPreviewItem[] GetPreviewItems()
        {
            WalletSchema vSchema = Folder.GetSchema();
            if (vSchema == null)
            {
                return (null);
            }

            // Fields with no column name or an empty value give no preview item, so the result is
            // an empty array when nothing is filled in.
            ArrayList vaFields = new ArrayList(vSchema.Fields.Count);
            foreach (WalletSchemaField vField in vSchema.Fields)
            {
                if ((vField.ColName == null) || (vField.ColName == ""))
                {
                    continue;
                }
                string sValue = this[vField.ColName];
                if ((sValue == null) || (sValue == ""))
                {
                    continue;
                }

                // format date fields to normal date strings
                if ((vField.Type == WalletFieldType.Date) && (sValue.Length >= 10))
                {
                    DateTime vDate;
                    // Only the first ten characters are parsed, so any time part after the date is
                    // dropped. A value in yyyy-MM-dd form is shown as a short date of the current
                    // culture, and one that fails to parse is shown unchanged.
                    if (DateTime.TryParseExact(sValue.Substring(0, 10), "yyyy-MM-dd",
                                               null, System.Globalization.DateTimeStyles.AssumeLocal, out vDate))
                    {
                        sValue = vDate.ToShortDateString();
                    }
                }

                WalletPreviewItem vItem = new WalletPreviewItem();
                vItem.Label = vField.Caption;
                vItem.Value = sValue;
                vItem.Type = vField.Type;
                vaFields.Add(vItem);
            }
            return ((WalletPreviewItem[])vaFields.ToArray(typeof(WalletPreviewItem)));
        }

        /*PORTABLE*/
        internal override void OnInitDefault()
        {
            WalletSchema vSchema = Folder.GetSchema();
            if (vSchema == null)
            {
                return;
            }
            // This runs from InitDefault before the object has a collection, so this write through
            // the indexer saves nothing, and the icon reaches the file only with a later save of
            // the table.
            IconName = vSchema.RecordIconName;
        }

        /*PORTABLE*/
        internal override bool OnCopyHere(WalletObject aFromObject)
        {
            WalletSchema vSchema = Folder.GetSchema();
            if (vSchema == null)
            {
                return (false);
            }

            // cycle through each data field in the schema
            foreach (WalletSchemaField vField in vSchema.Fields)
            {
                // ignore sub-headers
                if (vField.Type == WalletFieldType.SubHeader)
                {
                    continue;
                }

                // copy the field value
                string sColName = vField.ColName;
                // Each assignment goes through the indexer, so for an object already in its
                // folder's collection the table is saved once per field, unless the caller wraps
                // the copy in BeginUpdate and EndUpdate.
                this[sColName] = aFromObject[sColName];
            }
            return (true);
        }

        /*PORTABLE*/
        internal override bool OnMatchSearchPattern(string sSearchPattern)
        {
            WalletSchema vSchema = Folder.GetSchema();
            if (vSchema == null)
            {
                return (false);
            }

            // cycle through each data field in the schema
            foreach (WalletSchemaField vField in vSchema.Fields)
            {
                // ignore sub-headers
                if (vField.Type == WalletFieldType.SubHeader)
                {
                    continue;
                }

                // check if field value matches the pattern
                if (WalletModel.MatchSearchPattern(this[vField.ColName], sSearchPattern))
                {
                    return (true);
                }
            }
            return (false);
        }

        /*PORTABLE*/
        internal void ImportCsv(Galvira.Csv.CsvRecord aCsvRecord, IDictionary aMapping)
        {
            // The base columns are taken first, so name, icon and notes are imported even when the
            // folder has no schema.
            _ImportColumnValue(COLNAME_ICONNAME, aCsvRecord, aMapping);
            _ImportColumnValue(COLNAME_NAME, aCsvRecord, aMapping);
            _ImportColumnValue(COLNAME_NOTES, aCsvRecord, aMapping);

            WalletSchema vSchema = Folder.GetSchema();
            if (vSchema == null)
            {
                return;
            }

            foreach (WalletSchemaField vField in vSchema.Fields)
            {
                // accept non-null column names only
                if ((vField.ColName != null) && (vField.ColName != ""))
                {
                    _ImportColumnValue(vField.ColName, aCsvRecord, aMapping);
                }
            }
        }

        /*PORTABLE*/
        private void _ImportColumnValue(string sColName, Galvira.Csv.CsvRecord aCsvRecord, IDictionary aMapping)
        {
            string sValue = null;
            if (aMapping == null)
            {
                sValue = aCsvRecord[sColName];
            }
            else
            {
                Object vIndex = aMapping[sColName];
                // A column name missing from the mapping gives -1 and is skipped, and so is an
                // index past the record's values. For example, if the mapping sends Name to 2 and
                // the record has two values, 2 is not below NumValues 2, so the name keeps its
                // default.
                int nIndex = (vIndex == null) ? -1 : (int)vIndex;
                if ((nIndex >= 0) && (nIndex < aCsvRecord.NumValues))
                {
                    sValue = aCsvRecord[nIndex];
                }
            }
            // A null value never overwrites, so columns absent from the import keep what
            // InitDefault set. During ImportTable the object is not yet in a collection, so these
            // writes save nothing, and the table is saved once at the end.
            if (sValue != null)
            {
                this[sColName] = sValue;
            }
        }

        #endregion
    }

    #endregion
}
