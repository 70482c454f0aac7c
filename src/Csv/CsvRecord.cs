/*
 * Holds one row as a fixed-length array of string values, reached by position or by column name
 * through a CsvTable. Name lookup works only when the record was built for that table. The length
 * is fixed at construction, as a given count or as the table's ColumnCount at that moment.
 * CsvReader and CsvWriter fill and read this same array directly through GetInternalValuesArray.
 */
using System;

namespace Galvira.Csv
{
//==============================================================================
public class CsvRecord
{
//==============================================================================
private CsvTable	m_aTable;
/// <summary>
/// Slots start as null; both reader paths fill every slot, using empty strings for missing columns.
/// </summary>
private string[]	m_vsValues;
//==============================================================================

//------------------------------------------------------------------------------
public CsvRecord(int nNumValues)
{
	if (nNumValues <= 0)
		throw new ArgumentOutOfRangeException();

	m_vsValues = new string[nNumValues];
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
protected internal CsvRecord(CsvTable aTable)
{
	m_aTable	= aTable;
	// The size is taken once, so columns added to the table later get no slot here.
	m_vsValues	= new string[m_aTable.ColumnCount];
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public CsvTable Table
{
	get
	{
		return m_aTable;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int NumValues
{
	get
	{
		return m_vsValues.Length;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public string this[int nIndex]
{
	get
	{
		if (nIndex < 0 || nIndex >= m_vsValues.Length)
			throw new ArgumentOutOfRangeException();

		return m_vsValues[nIndex];
	}
	set
	{
		if (nIndex < 0 || nIndex >= m_vsValues.Length)
			throw new ArgumentOutOfRangeException();

		m_vsValues[nIndex] = value;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public string this[string sColumnName]
{
	get
	{
		if (sColumnName == null)
			throw new ArgumentNullException();
		if (sColumnName == "")
			throw new ArgumentException();
		if (m_aTable == null)
			throw new InvalidOperationException();

		// Names match case-insensitively through the table; an unknown name reads as null, and
		// writing to one is ignored rather than throwing.
		int nIndex = m_aTable.IndexOfColumn(sColumnName);
		if (nIndex < 0 || nIndex >= m_vsValues.Length)
			return null;

		return m_vsValues[nIndex];
	}
	set
	{
		if (sColumnName == null)
			throw new ArgumentNullException();
		if (sColumnName == "")
			throw new ArgumentException();
		if (m_aTable == null)
			throw new InvalidOperationException();

		int nIndex = m_aTable.IndexOfColumn(sColumnName);
		if (nIndex >= 0 && nIndex < m_vsValues.Length)
			m_vsValues[nIndex] = value;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void Clean()
{
	// Sets every value back to null; the length stays the same.
	Array.Clear(m_vsValues, 0, m_vsValues.Length);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
internal string[] GetInternalValuesArray()
{
	// Returns the live array, not a copy, so the reader's writes into it change this record.
	return m_vsValues;
}
//------------------------------------------------------------------------------
}
//==============================================================================


}
