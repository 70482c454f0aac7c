/*
 * Writes CsvRecord values to a TextWriter in the format chosen by the CsvFile's Asv flag, matching
 * what CsvReader parses. The CSV path builds each line in a StringBuilder, quoting values that
 * need it, and writes the line straight to the TextWriter with WriteLine. The ASV path copies
 * chars and unit and record separators into a 16384-char buffer and passes it on only when it
 * fills, so Flush or Close must be called to emit the rest.
 */
using System;
using System.IO;
using System.Text;

namespace Galvira.Csv
{

//==============================================================================
public class CsvWriter : IDisposable
{
//==============================================================================
private const int CSVWRITER_BUFSIZE	= 16384;

private CsvFile m_aCsvFile;
private TextWriter m_aTextWriter;
private int m_nRecordNumber;
/// <summary>
/// Number of chars waiting in m_vchWriteBuffer; only the ASV path adds to it.
/// </summary>
private int m_nWriteOffset;
private char[] m_vchWriteBuffer;
//==============================================================================

//------------------------------------------------------------------------------
public CsvWriter(CsvFile aCsvFile, TextWriter aTextWriter)
{
	m_aCsvFile		= aCsvFile;
	m_aTextWriter	= aTextWriter;
	m_vchWriteBuffer = new char[CSVWRITER_BUFSIZE];
}
//------------------------------------------------------------------------------

//==============================================================================
// IDisposable
//==============================================================================
//------------------------------------------------------------------------------
void IDisposable.Dispose()
{
	this.Close();
}
//==============================================================================

//------------------------------------------------------------------------------
public void Flush()
{
	if (m_nWriteOffset > 0)
	{
		m_aTextWriter.Write(m_vchWriteBuffer, 0, m_nWriteOffset);
		m_nWriteOffset = 0;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public void Close()
{
	// Pending ASV chars are written before the writer is closed.
	Flush();
	if (m_aTextWriter != null)
	{
		m_aTextWriter.Close();
		m_aTextWriter = null;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int RecordNumber
{
	get
	{
		return m_nRecordNumber;
	}
}
//------------------------------------------------------------------------------

//==============================================================================
// Public Methods
//==============================================================================
//------------------------------------------------------------------------------
public void WriteRecord(CsvRecord aRecord)
{
	if (aRecord == null)
		throw new ArgumentNullException();

	// Every record passed in is counted, whatever its content or format.
	m_nRecordNumber++;

	if (m_aCsvFile.Asv)
		_WriteRecordAsv(aRecord);
	else
		_WriteRecordCsv(aRecord);
}
//==============================================================================

//------------------------------------------------------------------------------
private void _WriteRecordCsv(CsvRecord aRecord)
{
	char chComma		= m_aCsvFile.Comma;
	char chQuote		= m_aCsvFile.Quote;
	char[] vchEncodes	= m_aCsvFile.GetInternalSpecialCharsArray();
	int nNumValues		= aRecord.NumValues;
	StringBuilder aLine	= new StringBuilder(1024);

	for (int i = 0; i < nNumValues; i++)
	{
		if (i > 0)
			aLine.Append(chComma);

		string sValue = aRecord[i];
		// A null value is written as nothing, which reads back as an empty string.
		if (sValue != null)
		{
			// A value is quoted if it starts or ends with a space or contains any char from
			// CsvFile's special-chars array; for example x y with a trailing space is written as
			// "x y ".
			if (sValue.StartsWith(" ") || sValue.EndsWith(" ") ||
				sValue.IndexOfAny(vchEncodes) >= 0)
			{
				// Quote open
				aLine.Append(chQuote);

				// Parse quotes and line breaks
				int nLen = sValue.Length;
				for (int j = 0; j < nLen; j++)
				{
					char ch = sValue[j];
					if (ch == chQuote)
					{
						// A quote is doubled, which the reader's QuoteInQuotedValue state turns
						// back into one; x"y with a trailing space becomes "x""y ".
						aLine.Append(chQuote);
						aLine.Append(chQuote);
					}
					else if (ch == '\r')
					{
						// CR and CRLF are both written as one '\n', so only LF breaks appear
						// inside quotes; the reader restores each one as Environment.NewLine.
						aLine.Append('\n');
						if (j != nLen-1 && sValue[j+1] == '\n')
							j++;
					}
					else
					{
						aLine.Append(ch);
					}
				}

				// Quote close
				aLine.Append(chQuote);
			}
			else
				aLine.Append(sValue);
		}
	}

	// WriteLine ends the record with the TextWriter's NewLine and bypasses m_vchWriteBuffer.
	m_aTextWriter.WriteLine(aLine.ToString());
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
private void _WriteRecordAsv(CsvRecord aRecord)
{
	string [] vsValues	= aRecord.GetInternalValuesArray();
	int nNumValues		= vsValues.Length;
	int nIndex			= 0;

	while (true)
	{
		// Indexes past the array give null, written as no chars, so the loop emits the record
		// separator exactly once even for an empty array.
		string sValue = nIndex < nNumValues ? vsValues [nIndex] : null;
		if (sValue != null)
		{
			int nLen = sValue.Length;
			for (int i = 0; i < nLen; ++i)
			{
				m_vchWriteBuffer [m_nWriteOffset++] = sValue [i];
				// The buffer is written whole as soon as it fills, so m_nWriteOffset is always
				// below CSVWRITER_BUFSIZE between stores.
				if (m_nWriteOffset == CSVWRITER_BUFSIZE)
				{
					m_aTextWriter.Write (m_vchWriteBuffer);
					m_nWriteOffset = 0;
				}
			}
		}
		// Example: values a, null, bc produce a, unit separator, unit separator, b, c, record
		// separator, six chars in all, with the null value leaving two separators side by side.
		++nIndex;
		if (nIndex >= nNumValues)
		{
			m_vchWriteBuffer [m_nWriteOffset++] = CsvFile.CSV_ASCIIRECORDSEPARATOR;
			if (m_nWriteOffset == CSVWRITER_BUFSIZE)
			{
				m_aTextWriter.Write (m_vchWriteBuffer);
				m_nWriteOffset = 0;
			}
			break;
		}
		m_vchWriteBuffer [m_nWriteOffset++] = CsvFile.CSV_ASCIIUNITSEPARATOR;
		if (m_nWriteOffset == CSVWRITER_BUFSIZE)
		{
			m_aTextWriter.Write (m_vchWriteBuffer);
			m_nWriteOffset = 0;
		}
	}
}
//------------------------------------------------------------------------------
}
//==============================================================================

}
