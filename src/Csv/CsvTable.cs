/*
 * Keeps a table's ordered column names and uses them to read and write a header row, then data
 * rows, through CsvReader and CsvWriter. Names are looked up case-insensitively by position, which
 * CsvRecord's name indexer relies on. ReadHeader takes the names from the first record and needs
 * an empty table. ReadTable, WriteHeader and WriteTable need at least one column, so a typical
 * read is ReadHeader followed by ReadTable.
 */
using System;
using System.Collections;
using System.IO;

namespace Galvira.Csv
{
//==============================================================================
public class CsvTable
{
//==============================================================================
private ArrayList m_vsColumns;
//==============================================================================

//------------------------------------------------------------------------------
public CsvTable()
{
	m_vsColumns = new ArrayList();
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void AddColumn(string sColumnName)
{
	if (sColumnName == null)
		throw new ArgumentNullException();

	// Empty and repeated names are accepted here, while SetColumn refuses an empty name; with
	// repeats, IndexOfColumn returns the first match.
	m_vsColumns.Add(sColumnName);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int IndexOfColumn(string sColumnName)
{
	int nNumColumns = m_vsColumns.Count;
	for (int i = 0; i < nNumColumns; i++)
	{
		// string.Compare with ignoreCase true, so Name and NAME both return the same index; the
		// scan is linear and stops at the first match.
		if (string.Compare(sColumnName, (string)(m_vsColumns[i]), true) == 0)
			return i;
	}

	return -1;
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public string GetColumn(int nColumnIndex)
{
	if (nColumnIndex < 0 || nColumnIndex >= m_vsColumns.Count)
		throw new ArgumentOutOfRangeException();

	return (string)(m_vsColumns[nColumnIndex]);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void SetColumn(int nColumnIndex, string sColumnName)
{
	if (nColumnIndex < 0 || nColumnIndex >= m_vsColumns.Count)
		throw new ArgumentOutOfRangeException();

	if (sColumnName == null)
		throw new ArgumentNullException();
	if (sColumnName.Length == 0)
		throw new ArgumentException();

	m_vsColumns[nColumnIndex] = sColumnName;
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int ColumnCount
{
	get
	{
		return m_vsColumns.Count;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public string[] Columns
{
	get
	{
		// Returns a new array on each call, so editing it doesn't change the table.
		return (string[])m_vsColumns.ToArray(typeof(string));
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void ReadHeader(CsvReader aCsvReader, int nMaxValues)
{
	if (aCsvReader == null)
		throw new ArgumentNullException();
	if (nMaxValues <= 0)
		throw new ArgumentOutOfRangeException();
	if (m_vsColumns.Count != 0)
		throw new InvalidOperationException();

	// The header is read into a temporary record of nMaxValues slots that isn't bound to this
	// table.
	CsvRecord aCsvRecord = new CsvRecord(nMaxValues);

	int nNumValues = aCsvReader.ReadRecord(aCsvRecord);
	// Input with no record at all is reported as EndOfStreamException.
	if (nNumValues <= 0)
		throw new EndOfStreamException();

	// The count the reader reports sets the number of columns; trailing slots the reader padded
	// with empty strings aren't added.
	m_vsColumns.Capacity = nNumValues;
	string[] vsValues = aCsvRecord.GetInternalValuesArray();
	for (int i = 0; i < nNumValues; i++)
		m_vsColumns.Add(vsValues[i]);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void WriteHeader(CsvWriter aCsvWriter)
{
	if (aCsvWriter == null)
		throw new ArgumentNullException();
	if (m_vsColumns.Count == 0)
		throw new InvalidOperationException();

	int nNumValues = m_vsColumns.Count;
	CsvRecord aCsvRecord = new CsvRecord(nNumValues);
	string[] vsValues = aCsvRecord.GetInternalValuesArray();

	for (int i = 0; i < nNumValues; i++)
		vsValues[i] = (string)m_vsColumns[i];

	aCsvWriter.WriteRecord(aCsvRecord);
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public CsvRecords ReadTable(CsvReader aCsvReader)
{
	if (aCsvReader == null)
		throw new ArgumentNullException();
	if (m_vsColumns.Count == 0)
		throw new InvalidOperationException();

	CsvRecords aCsvRecords = new CsvRecords(42);

	while (true)
	{
		// Each row gets a new record sized to the current column count and bound to this table, so
		// values can be read by name; the reader drops extra fields and pads short rows with empty
		// strings.
		CsvRecord aCsvRecord = new CsvRecord(this);
		// Reading stops at the first 0 count, which the reader returns at end of input.
		if (aCsvReader.ReadRecord(aCsvRecord) == 0)
			break;

		aCsvRecords.AddRecord(aCsvRecord);
	}

	return aCsvRecords;
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void WriteTable(CsvRecords vRecords, CsvWriter aCsvWriter)
{
	if (vRecords == null || aCsvWriter == null)
		throw new ArgumentNullException();
	if (m_vsColumns.Count == 0)
		throw new InvalidOperationException();

	int nCount = vRecords.Count;
	for (int i = 0; i < nCount; i++)
	{
		CsvRecord aRecord = vRecords[i];
		aCsvWriter.WriteRecord(aRecord);
	}
	// Flush empties only the writer's own buffer into its TextWriter; no header is written here,
	// so WriteHeader must come first if one is wanted.
	aCsvWriter.Flush();
}
//------------------------------------------------------------------------------
}
//==============================================================================

}
