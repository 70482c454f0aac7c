using System;
using System.Collections;

namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// The objects of a folder, kept sorted by OID.
	/// </summary>
	public class WalletObjects : IEnumerable
	{
		// Fields

		private ArrayList m_vaObjects;

		// Interface

		internal WalletObjects()
		{
			m_vaObjects = new ArrayList();
		}

		public int Count
		{
			get  { return m_vaObjects.Count;  }
		}

		public WalletObject this[int nIndex]
		{
			get  { return (WalletObject) m_vaObjects[nIndex];  }
		}

		public WalletObject GetObject(int nOID)
		{
			int nIndex = _Find(nOID);
			if (nIndex >= 0)
			{
				return (WalletObject) m_vaObjects[nIndex];
			}

			return null;
		}

		/// <summary>
		/// Adds the object and saves the folder's table (at the end of the object's update if one
		/// is running).
		/// </summary>
		public void InsertObject(WalletObject aObject)
		{
			InternalInsertObject(aObject);
			aObject.SetObjectsCollection(this);
			aObject.Save();
		}

		internal void InternalInsertObject(WalletObject aObject)
		{
			int nIndex = _Find(aObject.OID);
			if (nIndex < 0)
			{
				m_vaObjects.Insert(~nIndex, aObject);
			}
			else
			{
				m_vaObjects[nIndex] = aObject;
			}
		}

		internal void InternalRemoveObject(int nOID)
		{
			int nIndex = _Find(nOID);
			if (nIndex >= 0)
			{
				m_vaObjects.RemoveAt(nIndex);
			}
		}

		internal void InternalRemoveAt(int nIndex)
		{
			m_vaObjects.RemoveAt(nIndex);
		}

		internal WalletObject[] ToArray()
		{
			return (WalletObject[]) m_vaObjects.ToArray(typeof(WalletObject));
		}

		// Implementation

		private int _Find(int nOID)
		{
			return m_vaObjects.BinarySearch(0, m_vaObjects.Count, nOID, WalletObjectComparer.Comparer);
		}

		// IEnumerable

		IEnumerator IEnumerable.GetEnumerator()  { return m_vaObjects.GetEnumerator();  }
	}
}
