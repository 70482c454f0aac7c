/*
 * Keeps a wallet's folders in memory, sorted by ascending OID. It loads and saves them as one
 * 7-field record per folder through the Csv reader and writer. It finds folders by OID, by parent
 * or by schema. Every insertion goes through _InsertFolder, which uses the binary search in _Find
 * either to place a folder or to replace the one with the same OID, so the order and unique OIDs
 * hold. Create, Delete and Read change the list and set or clear the dirty flag, and Write clears
 * it after saving.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

using Galvira.Csv;

namespace Galvira.SubWallet.Model
{
	public class WalletFolders : IList
	{
		// Fields
		private WalletModel m_aModel;
		/// <summary>
		/// Kept sorted by OID at all times, because _Find's binary search gives wrong indexes if
		/// this order breaks.
		/// </summary>
		private ArrayList m_vaFolders;
		private Wallet m_aWallet;
		private bool m_fDirty;

		// Interface

		internal WalletFolders(WalletModel aModel, Wallet aWallet)
		{
			m_aModel = aModel;
			m_aWallet = aWallet;
			m_vaFolders = new ArrayList();
			// A new collection starts dirty so that it gets written even if no folder is added.
			m_fDirty = true;
		}

		public int Count
		{
			get  { return m_vaFolders.Count;  }
		}

		public bool IsDirty
		{
			get { return m_fDirty;  }
		}

		internal void SetDirty()
		{
			m_fDirty = true;
		}

		public WalletFolder this[int nIndex]
		{
			get  { return (WalletFolder) m_vaFolders[nIndex];  }
		}

		public WalletRecordFolder[] GetAllRecordFolders(string sSchemaGUID)
		{
			ArrayList vaFolderList = new ArrayList();

			foreach (WalletFolder aFolder in m_vaFolders)
			{
				if (aFolder.ObjectType == WalletObjectType.Table &&
					aFolder.SchemaGUID == sSchemaGUID)
				{
					vaFolderList.Add(aFolder);
				}
			}

			// Every Table folder with a matching schema must be a WalletRecordFolder, or ToArray
			// with that element type throws. No match gives an empty array.
			return (WalletRecordFolder[]) vaFolderList.ToArray(typeof(WalletRecordFolder));
		}		

		public WalletFolder[] GetAllSubFolders(int nParentOID)
		{
			ArrayList vaFolderList = new ArrayList();

			foreach (WalletFolder aFolder in m_vaFolders)
			{
				// The root folder is left out even when its ParentOID equals nParentOID, so it is
				// never listed as a child.
				if (aFolder.ParentOID == nParentOID && aFolder.OID != WalletModel.ROOTFOLDEROID)
				{
					vaFolderList.Add(aFolder);
				}
			}

			return (WalletFolder[]) vaFolderList.ToArray(typeof(WalletFolder));
		}

		public WalletFolder Create(WalletFolderInfo aFolderInfo)
		{
			WalletFolder aFolder = WalletFolderFactory.CreateFolder(m_aWallet, aFolderInfo);
			if (aFolder != null)
			{
				// Any type other than Folder gets a fresh table GUID, not only Table.
				if (aFolder.ObjectType != WalletObjectType.Folder)
				{
					// Table folders need a table GUID
					aFolder.SetTableGUID(WalletModel.GenerateGUID());
				}

				_InsertFolder(aFolder);

				// if this folder has a schema then force save of wallet so that
				// the schema gets added to wallet schema records
				string sSchemaGUID = aFolder.SchemaGUID;
				// A null or empty GUID, or one with no known schema, skips the save.
				if (sSchemaGUID != null && sSchemaGUID != "")
				{
					WalletSchema aSchema = this.m_aModel.Schemas.GetSchema(sSchemaGUID);
					if (aSchema != null)
					{
						m_aWallet.SaveSchema(aSchema);
					}
				}
			}

			return aFolder;
		}

		public void Delete(WalletFolder aFolder)
		{
			// recursively delete all objects in this folder, all sub-folders and all objects in
			// the sub-folders
			aFolder.DeleteAllObjects();

			// move the folder to "unfiled" folder
			aFolder.SetParentOID(WalletModel.INVALIDOID);

			// remove folder from this collection
			int nIndex = _Find(aFolder.OID);
			// The index comes from _Find, so the folder must still be in the list when this runs.
			m_vaFolders.RemoveAt(nIndex);
			m_fDirty = true;
		}

		public WalletFolder GetFolder(int nFolderOID)
		{
			int nIndex = _Find(nFolderOID);
			if (nIndex >= 0)
			{
				return (WalletFolder) m_vaFolders[nIndex];
			}

			return null;
		}

		internal void Read(Stream aStream)
		{
			m_vaFolders.Clear();

			CsvFile aCsvFile = new CsvFile();
			aCsvFile.Asv = true;

			StreamReader aReader = new StreamReader(aStream, Encoding.UTF8);

			CsvReader aCsvReader = new CsvReader(aCsvFile, aReader);
			// Each folder takes one record of 7 fields, the same record size that Write uses.
			CsvRecord aRecord = new CsvRecord(7);

			while (true)
			{
				// read next record from stream
				int nResult = aCsvReader.ReadRecord(aRecord);
				if (nResult == 0)
				{
					break;
				}

				WalletFolder aFolder = WalletFolderFactory.CreateFolder(m_aWallet, aRecord);
				// Records that the factory can't turn into a folder are dropped.
				if (aFolder != null)
				{
					_InsertFolder(aFolder);
				}
			}
			// Cleared last, because each _InsertFolder call above set the flag.
			m_fDirty = false;
		}

		internal void Write(Stream aStream)
		{
			StreamWriter aWriter = new StreamWriter(aStream, Encoding.UTF8);

			CsvWriter aCsvWriter = new CsvWriter(new CsvFile() { Asv = true }, aWriter);
			CsvRecord aRecord = new CsvRecord(7);

			// Write the folders in order
			foreach (WalletFolder aFolder in m_vaFolders)
			{
				aFolder.FillRecord(aRecord);
				aCsvWriter.WriteRecord(aRecord);
			}
			// The CsvWriter is flushed before the StreamWriter so its buffered records reach
			// aStream. Neither writer is disposed, so aStream stays open.
			aCsvWriter.Flush();
			aWriter.Flush();
			m_fDirty = false;
		}

		// Implementation

		private int _InsertFolder(WalletFolder aFolder)
		{
			int nIndex = _Find(aFolder.OID);
			if (nIndex < 0)
			{
				// A negative BinarySearch result is the complement of the insertion point. For
				// example, with OIDs 3 and 8 and a new OID 5, the search returns -2, and ~(-2) = 1
				// places 5 between them.
				nIndex = ~nIndex;

				// new folder, insert
				m_vaFolders.Insert(nIndex, aFolder);
			}
			else
			{
				// existing folder, update
				m_vaFolders[nIndex] = aFolder;
			}
			m_fDirty = true;

			return nIndex;
		}

		private int _Find(int nFolderOID)
		{
			// Searches with a bare int key. This works because WalletObjectComparer reads OIDs
			// from both folders and boxed ints.
			return m_vaFolders.BinarySearch(0, m_vaFolders.Count, nFolderOID, WalletObjectComparer.Comparer);
		}

		// IList

		bool IList.IsReadOnly  { get  { return true;  } }

		/// <summary>
		/// The setter and the IList mutators throw NotSupportedException, so changes go only
		/// through Create, Delete and Read, which keep the order and the dirty flag.
		/// </summary>
		object IList.this[int nIndex]
		{
			get  { return m_vaFolders[nIndex];  }
			set  { throw new NotSupportedException();  }
		}

		void IList.RemoveAt(int nIndex)  { throw new NotSupportedException();  }

		void IList.Insert(int nIndex, object aObject)  { throw new NotSupportedException();  }
		
		void IList.Remove(object aObject)  { throw new NotSupportedException();  }

		bool IList.Contains(object aObject)  { return m_vaFolders.Contains(aObject);  }

		void IList.Clear()  { throw new NotSupportedException();  }

		int IList.IndexOf(object aObject)  { return m_vaFolders.IndexOf(aObject);  }

		int IList.Add(object aObject)  { throw new NotSupportedException();  }

		bool IList.IsFixedSize  { get  { return true;  } }

		// ICollection

		bool ICollection.IsSynchronized  { get  { return m_vaFolders.IsSynchronized;  } }
		int ICollection.Count  { get  { return m_vaFolders.Count;  } }
		void ICollection.CopyTo(Array vArray, int nIndex)  { m_vaFolders.CopyTo(vArray, nIndex);  }
		object ICollection.SyncRoot  { get  { return m_vaFolders.SyncRoot;  } }

		// IEnumerable

		IEnumerator IEnumerable.GetEnumerator()  { return m_vaFolders.GetEnumerator();  }
	}
}
