using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

using Galvira.Csv;
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// A folder of a wallet. Its entry in the _Folders list holds OID, ParentOID, Name, IconName,
	/// ObjectType, SchemaGUID and TableGUID; its objects are the records of a CSV table (ASV, a
	/// header line first) stored in the SubFile under the TableGUID. The table's columns are the
	/// base columns of every object plus those that the folder type adds.
	/// </summary>
	public class WalletFolder : IWalletObject
	{
		// Constants

		public const int ROOTFOLDER_OID = WalletModel.ROOTFOLDEROID;
		public const int HISTORYFOLDER_OID = WalletModel.HISTORYFOLDEROID;
		public const int SEARCHFOLDER_OID = WalletModel.SEARCHFOLDEROID;

		private const int TABLE_MAXCOLUMNS = 1024;

		// Fields

		private Wallet m_aWallet;
		private int m_nOID;
		private int m_nParentOID;
		private string m_sName;
		private string m_sIconName;
		private WalletObjectType m_nObjectType;
		private string m_sSchemaGUID;
		private string m_sTableGUID;
		private CsvTable m_aCsvTable;
		private WalletObjects m_aObjects;

		// Interface

		public WalletFolder(Wallet aWallet, WalletFolderInfo aFolderInfo)
		{
			m_aWallet = aWallet;
			m_nOID = (aFolderInfo.OID != WalletModel.INVALIDOID) ? aFolderInfo.OID : WalletModel.GenerateOID();
			m_nParentOID = aFolderInfo.ParentOID;
			m_sName = aFolderInfo.Name;
			m_sIconName = aFolderInfo.IconName;
			m_nObjectType = aFolderInfo.ObjectType;
			m_sSchemaGUID = aFolderInfo.SchemaGUID;
		}

		public WalletFolder(Wallet aWallet, CsvRecord aFolderRecord)
		{
			m_aWallet = aWallet;
			m_nOID = Txt.TryParseInt32(aFolderRecord[0], WalletModel.INVALIDOID);
			m_nParentOID = Txt.TryParseInt32(aFolderRecord[1], WalletObject.NOPARENT_OID);
			m_sName = aFolderRecord[2];
			m_sIconName = aFolderRecord[3];
			m_nObjectType = (WalletObjectType) Txt.TryParseInt32(aFolderRecord[4], 0);
			m_sSchemaGUID = aFolderRecord[5];
			m_sTableGUID = (aFolderRecord[6] != "") ? aFolderRecord[6] : null;
		}

		public Wallet Wallet
		{
			get  { return m_aWallet;  }
		}

		public WalletObjectType ObjectType
		{
			get  { return m_nObjectType;  }
		}

		public int OID
		{
			get  { return m_nOID;  }
		}

		public int ParentOID
		{
			get  { return m_nParentOID;  }
		}

		public int UpdateStamp
		{
			get  { return 0;  }
		}

		public string Name
		{
			get  { return m_sName;  }
			set
			{
				m_sName = value;
				_SaveFolders();
			}
		}

		public string IconName
		{
			get  { return m_sIconName;  }
			set
			{
				m_sIconName = value;
				_SaveFolders();
			}
		}

		// The _Folders list has no column for notes.
		public string Notes
		{
			get  { return null;  }
			set  { }
		}

		public string SchemaGUID
		{
			get  { return m_sSchemaGUID;  }
		}

		/// <summary>
		/// The objects of the folder, loaded from its table on first use.
		/// </summary>
		public WalletObjects Objects
		{
			get
			{
				if (m_aObjects == null)
				{
					m_aObjects = new WalletObjects();
					if (m_sTableGUID != null)
					{
						using (Stream aTableStream = m_aWallet.OpenRead(m_sTableGUID))
						{
							if (aTableStream != null)
							{
								LoadTable(aTableStream);
							}
						}
					}
				}
				return m_aObjects;
			}
		}

		public WalletFolder GetParent()
		{
			return m_aWallet.GetFolder(m_nParentOID);
		}

		public WalletSchema GetSchema()
		{
			if (m_sSchemaGUID == null || m_sSchemaGUID == "")
			{
				return null;
			}
			return m_aWallet.GetSchema(m_sSchemaGUID);
		}

		/// <summary>
		/// The columns of the folder's table: the base columns and those of the folder type.
		/// </summary>
		public CsvTable GetCsvTable()
		{
			if (m_aCsvTable == null)
			{
				CsvTable aCsvTable = new CsvTable();
				aCsvTable.AddColumn(WalletObject.COLNAME_OID);
				aCsvTable.AddColumn(WalletObject.COLNAME_UPDATESTAMP);
				aCsvTable.AddColumn(WalletObject.COLNAME_NAME);
				aCsvTable.AddColumn(WalletObject.COLNAME_ICONNAME);
				aCsvTable.AddColumn(WalletObject.COLNAME_NOTES);
				OnInitTableSchema(aCsvTable);
				m_aCsvTable = aCsvTable;
			}
			return m_aCsvTable;
		}

		public WalletFolder[] GetAllSubFolders(bool fSorted)
		{
			WalletFolder[] aFolders = m_aWallet.Folders.GetAllSubFolders(m_nOID);
			if (fSorted)
			{
				Array.Sort(aFolders, WalletObjectNameComparer.Comparer);
			}
			return aFolders;
		}

		public WalletObject[] GetAllObjects(bool fSorted)
		{
			WalletObject[] aObjects = Objects.ToArray();
			if (fSorted)
			{
				Array.Sort(aObjects, WalletObjectNameComparer.Comparer);
			}
			return aObjects;
		}

		public IWalletObject GetIObject(int nOID)
		{
			if (nOID == m_nOID)
			{
				return this;
			}
			return Objects.GetObject(nOID);
		}

		/// <summary>
		/// Creates a new object of the folder's type with its default values; it is not added to
		/// the folder's objects.
		/// </summary>
		public WalletObject CreateObject()
		{
			WalletObject aObject = OnCreateObject();
			if (aObject != null)
			{
				aObject.InitDefault(OnGetDefaultObjectName());
			}
			return aObject;
		}

		/// <summary>
		/// Objects of this folder (and of its sub-folders if fRecursive) whose values hold the
		/// search pattern, ignoring case.
		/// </summary>
		public WalletObject[] FindObjects(string sSearchPattern, bool fRecursive)
		{
			sSearchPattern = sSearchPattern.ToLower();
			ArrayList vaResults = new ArrayList();

			foreach (WalletObject aObject in Objects)
			{
				if (WalletModel.MatchSearchPattern(aObject.Name, sSearchPattern) ||
					WalletModel.MatchSearchPattern(aObject.Notes, sSearchPattern) ||
					aObject.OnMatchSearchPattern(sSearchPattern))
				{
					vaResults.Add(aObject);
				}
			}

			if (fRecursive)
			{
				foreach (WalletFolder aFolder in GetAllSubFolders(false))
				{
					vaResults.AddRange(aFolder.FindObjects(sSearchPattern, true));
				}
			}

			return (WalletObject[]) vaResults.ToArray(typeof(WalletObject));
		}

		/// <summary>
		/// Deletes all objects of this folder and all its sub-folders with their objects.
		/// </summary>
		public void DeleteAllObjects()
		{
			foreach (WalletFolder aFolder in GetAllSubFolders(false))
			{
				m_aWallet.Folders.Delete(aFolder);
			}

			m_aObjects = new WalletObjects();
			if (m_sTableGUID != null)
			{
				m_aWallet.Delete(m_sTableGUID);
			}
		}

		public virtual void ExportHTML(TextWriter aWriter)
		{
			aWriter.Write("<h2>" + WebUtility.HtmlEncode(m_sName) + "</h2>");

			foreach (WalletObject aObject in GetAllObjects(true))
			{
				aObject.ExportHTML(aWriter);
			}
			foreach (WalletFolder aFolder in GetAllSubFolders(true))
			{
				aFolder.ExportHTML(aWriter);
			}
		}

		public virtual WalletPreviewItem[] GetPreviewItems()
		{
			return null;
		}

		internal void SetTableGUID(string sTableGUID)
		{
			m_sTableGUID = sTableGUID;
		}

		internal void SetParentOID(int nParentOID)
		{
			m_nParentOID = nParentOID;
		}

		internal void SetSchemaGUID(string sSchemaGUID)
		{
			m_sSchemaGUID = sSchemaGUID;
			m_aCsvTable = null;
			_SaveFolders();
		}

		/// <summary>
		/// Fills a record of the _Folders list with this folder's entry.
		/// </summary>
		internal void FillRecord(CsvRecord aRecord)
		{
			aRecord[0] = m_nOID.ToString();
			aRecord[1] = m_nParentOID.ToString();
			aRecord[2] = m_sName;
			aRecord[3] = m_sIconName;
			aRecord[4] = ((int) m_nObjectType).ToString();
			aRecord[5] = m_sSchemaGUID;
			aRecord[6] = m_sTableGUID;
		}

		/// <summary>
		/// Reads the folder's objects from a table stream; the values of columns that the
		/// folder's table lacks are dropped.
		/// </summary>
		internal void LoadTable(Stream aTableStream)
		{
			CsvFile aCsvFile = new CsvFile();
			aCsvFile.Asv = true;
			CsvReader aCsvReader = new CsvReader(aCsvFile, new StreamReader(aTableStream, Encoding.UTF8));

			CsvTable aFileTable = new CsvTable();
			aFileTable.ReadHeader(aCsvReader, TABLE_MAXCOLUMNS);
			CsvRecords vaRecords = aFileTable.ReadTable(aCsvReader);

			WalletObjects aObjects = new WalletObjects();
			for (int i = 0; i < vaRecords.Count; i++)
			{
				WalletObject aObject = OnCreateObject();
				for (int nColumn = 0; nColumn < aFileTable.ColumnCount; nColumn++)
				{
					aObject.SetValueWithoutSaving(aFileTable.GetColumn(nColumn), vaRecords[i][nColumn]);
				}
				aObjects.InternalInsertObject(aObject);
				aObject.SetObjectsCollection(aObjects);
			}
			m_aObjects = aObjects;
		}

		/// <summary>
		/// Writes the folder's table to its stream in the SubFile.
		/// </summary>
		internal void SaveTable()
		{
			if (m_sTableGUID == null)
			{
				return;
			}
			using (Stream aTableStream = m_aWallet.OpenWrite(m_sTableGUID, true))
			{
				SaveTable(aTableStream);
			}
		}

		internal void SaveTable(Stream aTableStream)
		{
			StreamWriter aWriter = new StreamWriter(aTableStream, Encoding.UTF8);
			CsvWriter aCsvWriter = new CsvWriter(new CsvFile() { Asv = true }, aWriter);

			GetCsvTable().WriteHeader(aCsvWriter);
			foreach (WalletObject aObject in Objects)
			{
				aObject.WriteRecord(aCsvWriter);
			}
			aCsvWriter.Flush();
			aWriter.Flush();
		}

		// Virtuals for the folder types

		protected virtual void OnInitTableSchema(CsvTable aCsvTable)
		{
		}

		protected virtual string OnGetDefaultObjectName()
		{
			return Txt.Get("WalletFolder_DefaultObjectName");
		}

		protected virtual WalletObject OnCreateObject()
		{
			return null;
		}

		// Implementation

		private void _SaveFolders()
		{
			if (m_aWallet.Folders.GetFolder(m_nOID) == this)
			{
				m_aWallet.Folders.SetDirty();
				m_aWallet.FlushFolders();
			}
		}
	}
}
