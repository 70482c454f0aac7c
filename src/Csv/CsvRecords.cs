/*
 * Keeps an ordered list of CsvRecord objects on an ArrayList and exposes it through typed public
 * methods and through the non-generic IList, ICollection and IEnumerable interfaces. AddRecord and
 * Insert reject null and refuse a record the list already contains. The IList add, insert, remove
 * and lookup members cast to CsvRecord and forward to the typed methods. Index checks throw
 * ArgumentOutOfRangeException before the ArrayList is touched. BinarySearch and IsSorted take an
 * IComparer that receives records, so the ordering rule is the caller's.
 */
using System;
using System.Collections;

namespace Galvira.Csv
{
//==============================================================================
public class CsvRecords : IList
{
//==============================================================================
private ArrayList m_vaRecords;
//==============================================================================

//------------------------------------------------------------------------------
internal CsvRecords(int nCapacity)
{
	// The capacity only presizes the ArrayList, which still grows past it.
	m_vaRecords = new ArrayList(nCapacity);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int Count
{
	get
	{
		return m_vaRecords.Count;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public CsvRecord this[int nIndex]
{
	get
	{
		if (nIndex < 0 || nIndex >= m_vaRecords.Count)
			throw new ArgumentOutOfRangeException();
		return (CsvRecord)m_vaRecords[nIndex];
	}
	set
	{
		if (nIndex < 0 || nIndex >= m_vaRecords.Count)
			throw new ArgumentOutOfRangeException();
		m_vaRecords[nIndex] = value;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void  Clear()
{
	m_vaRecords.Clear();
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int AddRecord(CsvRecord aNewRecord)
{
	if (aNewRecord == null)
		throw new ArgumentNullException();

	// ArrayList.Contains compares with Equals, which CsvRecord doesn't override, so a duplicate
	// here means the same instance; two records with equal values can both be added.
	if (m_vaRecords.Contains(aNewRecord))
		throw new InvalidOperationException();

	// Returns the new record's index, which equals the Count before the add.
	return m_vaRecords.Add(aNewRecord);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void  RemoveAt(int nIndex)
{
	if (nIndex < 0 || nIndex >= m_vaRecords.Count)
		throw new ArgumentOutOfRangeException();

	m_vaRecords.RemoveAt(nIndex);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void  Remove(CsvRecord aRecord)
{
	if (aRecord == null)
		throw new ArgumentNullException();

	// Removing a record not in the list throws InvalidOperationException instead of doing nothing.
	if (!m_vaRecords.Contains(aRecord))
		throw new InvalidOperationException();

	m_vaRecords.Remove(aRecord);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void  Insert(int nIndex, CsvRecord aRecord)
{
	if (aRecord == null)
		throw new ArgumentNullException();

	// nIndex may equal Count, which appends at the end.
	if (nIndex < 0 || nIndex > m_vaRecords.Count)
		throw new ArgumentOutOfRangeException();

	if (m_vaRecords.Contains(aRecord))
		throw new InvalidOperationException();

	m_vaRecords.Insert(nIndex, aRecord);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int IndexOf(CsvRecord aRecord)
{
	if (aRecord == null)
		throw new ArgumentNullException();

	// A record not in the list returns -1.
	if (!m_vaRecords.Contains(aRecord))
		return -1;

	return m_vaRecords.IndexOf(aRecord);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public bool Contains(CsvRecord aRecord)
{
	if (aRecord == null)
		throw new ArgumentNullException();
	return m_vaRecords.Contains(aRecord);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int BinarySearch(object aValue, IComparer aComparer)
{
	// The list must already be sorted by the same comparer. aValue goes to the comparer unchanged,
	// and the result follows ArrayList.BinarySearch: the index if found, otherwise the bitwise
	// complement of the insertion point.
	return m_vaRecords.BinarySearch(0, m_vaRecords.Count, aValue, aComparer);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public bool IsSorted(IComparer aComparer)
{
	int nCount = m_vaRecords.Count;
	// Checks each neighbouring pair, so lists of 0 or 1 records count as sorted because the loop
	// never runs. Example: comparisons returning 0 and -1 pass, and any result above 0 returns
	// false.
	for (int i = 0; i < nCount - 1; i++)
	{
		if (aComparer.Compare(m_vaRecords[i], m_vaRecords[i+1]) > 0)
			return false;
	}
	return true;
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
#region IList Members
//------------------------------------------------------------------------------
bool IList.IsReadOnly
{
	get
	{
		return false;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
object IList.this[int nIndex]
{
	get
	{
		if (nIndex < 0 || nIndex >= m_vaRecords.Count)
			throw new ArgumentOutOfRangeException();
		
		return m_vaRecords[nIndex];
	}
	set
	{
		if (nIndex < 0 || nIndex >= m_vaRecords.Count)
			throw new ArgumentOutOfRangeException();

		// Unlike the typed setter, this object setter rejects anything that isn't a CsvRecord,
		// null included, with ArgumentException.
		if (!(value is CsvRecord))
			throw new ArgumentException();

		m_vaRecords[nIndex] = value;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
void IList.Insert(int nIndex, object aObject)
{
	// A cast of a non-CsvRecord throws InvalidCastException; null passes the cast and is rejected
	// by the typed method.
	this.Insert(nIndex, (CsvRecord)aObject);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
void IList.Remove(object aObject)
{
	this.Remove((CsvRecord)aObject);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
bool IList.Contains(object aObject)
{
	return (Contains((CsvRecord)aObject));
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
int IList.IndexOf(object aObject)
{
	return IndexOf((CsvRecord)aObject);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
int IList.Add(object aObject)
{
	return this.AddRecord((CsvRecord)aObject);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
bool IList.IsFixedSize
{
	get
	{
		return false;
	}
}
//------------------------------------------------------------------------------
#endregion
//------------------------------------------------------------------------------
#region ICollection Members
//------------------------------------------------------------------------------
bool ICollection.IsSynchronized
{
	get
	{
		return m_vaRecords.IsSynchronized;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
void ICollection.CopyTo(Array vArray, int nIndex)
{
	// Copies the record references, not the records, into vArray starting at nIndex.
	m_vaRecords.CopyTo(vArray, nIndex);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
object ICollection.SyncRoot
{
	get
	{
		return m_vaRecords.SyncRoot;
	}
}
//------------------------------------------------------------------------------
#endregion
//------------------------------------------------------------------------------
#region IEnumerable Members
//------------------------------------------------------------------------------
IEnumerator IEnumerable.GetEnumerator()
{
	// The enumerator comes from the ArrayList, so changing the list during enumeration makes the
	// next step throw InvalidOperationException.
	return m_vaRecords.GetEnumerator();
}
//------------------------------------------------------------------------------
#endregion
//------------------------------------------------------------------------------
}
//==============================================================================

}
