using System;
using System.IO;
using System.Net;

using Galvira.Csv;
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// An object within a folder of a wallet: one record of the folder's CSV table. Setting a value
	/// saves the folder's table, unless the object is not in the folder's objects yet or an update
	/// (BeginUpdate/EndUpdate) is running, which saves once at its end.
	/// </summary>
	public class WalletObject : IWalletObject
	{
		// Constants

		public const int NOPARENT_OID = -1;

		internal const string COLNAME_OID         = "OID";
		internal const string COLNAME_UPDATESTAMP = "UpdateStamp";
		internal const string COLNAME_NAME        = "Name";
		internal const string COLNAME_ICONNAME    = "IconName";
		internal const string COLNAME_NOTES       = "Notes";

		// Fields

		private WalletFolder m_aFolder;
		private WalletObjectType m_nObjectType;
		private CsvRecord m_aRecord;
		private WalletObjects m_aObjects;
		private int m_nUpdateLevel;
		private bool m_fChanged;

		// Interface

		internal WalletObject(WalletFolder aFolder, WalletObjectType nObjectType)
		{
			m_aFolder = aFolder;
			m_nObjectType = nObjectType;
			m_aRecord = new CsvRecord(aFolder.GetCsvTable());
		}

		public WalletFolder Folder
		{
			get  { return m_aFolder;  }
		}

		public WalletObjectType ObjectType
		{
			get  { return m_nObjectType;  }
		}

		public int OID
		{
			get  { return Txt.TryParseInt32(this[COLNAME_OID], WalletModel.INVALIDOID);  }
		}

		public int UpdateStamp
		{
			get  { return Txt.TryParseInt32(this[COLNAME_UPDATESTAMP], 0);  }
		}

		public virtual string Name
		{
			get  { return this[COLNAME_NAME];  }
			set  { this[COLNAME_NAME] = value;  }
		}

		public virtual string IconName
		{
			get  { return this[COLNAME_ICONNAME];  }
			set  { this[COLNAME_ICONNAME] = value;  }
		}

		public virtual string Notes
		{
			get  { return this[COLNAME_NOTES];  }
			set  { this[COLNAME_NOTES] = value;  }
		}

		/// <summary>
		/// Value of a column of the folder's table; a value set on a column that the table lacks is
		/// dropped.
		/// </summary>
		public string this[string sColName]
		{
			get  { return m_aRecord[sColName];  }
			set
			{
				m_aRecord[sColName] = value;
				Save();
			}
		}

		public void BeginUpdate()
		{
			m_nUpdateLevel++;
		}

		public void EndUpdate()
		{
			m_nUpdateLevel--;
			if (m_nUpdateLevel == 0 && m_fChanged)
			{
				m_fChanged = false;
				Save();
			}
		}

		public virtual void ExportHTML(TextWriter aWriter)
		{
			aWriter.Write("<ul><li>" + WebUtility.HtmlEncode(Name) + "</li></ul>");

			WalletPreviewItem[] aItems = GetPreviewItems();
			if (aItems != null && aItems.Length > 0)
			{
				aWriter.Write("<table>");
				foreach (WalletPreviewItem aItem in aItems)
				{
					aWriter.Write(aItem.ToHtmlTableRow());
				}
				aWriter.Write("</table>");
			}

			string sNotes = Notes;
			if (sNotes != null && sNotes != "")
			{
				aWriter.Write("<div class=\"notes\">" + WebUtility.HtmlEncode(sNotes) + "</div>");
			}
		}

		public virtual WalletPreviewItem[] GetPreviewItems()
		{
			return null;
		}

		internal void SetObjectsCollection(WalletObjects aObjects)
		{
			m_aObjects = aObjects;
		}

		internal void SetValueWithoutSaving(string sColName, string sValue)
		{
			m_aRecord[sColName] = sValue;
		}

		internal void WriteRecord(CsvWriter aCsvWriter)
		{
			aCsvWriter.WriteRecord(m_aRecord);
		}

		// Gives a new object its OID, time stamp, default name and the defaults of its type.
		internal void InitDefault(string sDefaultName)
		{
			SetValueWithoutSaving(COLNAME_OID, WalletModel.GenerateOID().ToString());
			SetValueWithoutSaving(COLNAME_UPDATESTAMP, WalletModel.GenerateTimeStamp().ToString());
			SetValueWithoutSaving(COLNAME_NAME, sDefaultName);
			OnInitDefault();
		}

		// Moves the values to a record of the folder's new table, by column name.
		internal void MigrateRecord()
		{
			CsvRecord aOldRecord = m_aRecord;
			CsvTable aOldTable = aOldRecord.Table;
			m_aRecord = new CsvRecord(m_aFolder.GetCsvTable());
			for (int nColumn = 0; nColumn < aOldTable.ColumnCount; nColumn++)
			{
				m_aRecord[aOldTable.GetColumn(nColumn)] = aOldRecord[nColumn];
			}
		}

		// Saves the folder's table, or at the end of a running update.
		internal void Save()
		{
			if (m_nUpdateLevel > 0)
				m_fChanged = true;
			else if (m_aObjects != null)
				m_aFolder.SaveTable();
		}

		internal virtual void OnInitDefault()
		{
		}

		internal virtual bool OnCopyHere(WalletObject aFromObject)
		{
			return true;
		}

		internal virtual bool OnMatchSearchPattern(string sSearchPattern)
		{
			return false;
		}
	}
}
