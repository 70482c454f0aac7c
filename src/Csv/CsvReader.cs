/*
 * Parses records from a TextReader into the fixed-size value array of a CsvRecord. The format is
 * chosen on each call by the CsvFile's Asv flag: comma and quote delimited text, or values split
 * by CsvFile's unit-separator and record-separator constants. Both parsers draw characters from
 * one shared 16384-char buffer that _FillReadBuffer refills from the reader. The CSV path goes
 * through _ReadChar and _PeekChar one char at a time, while the ASV path scans the buffer
 * directly. A StringBuilder, kept empty between values, gathers text that can't be sliced straight
 * from the buffer. ReadRecord returns how many values a record held, 0 at end of input.
 */
using System;
using System.IO;
using System.Text;

namespace Galvira.Csv
{
//==============================================================================
public class CsvReader : IDisposable
{
//==============================================================================
private enum ParseState
{
	/// <summary>
	/// States of the CSV parser: StartValue before a value's first char, QuotedValue inside quotes,
	/// QuoteInQuotedValue just after a quote inside quotes (an escaped quote or the closing one),
	/// VanillaValue inside an unquoted value, and Done once the record ends.
	/// </summary>
	StartValue,
	QuotedValue,
	QuoteInQuotedValue,
	VanillaValue,
	Done	
}

private const int CSVREADER_BUFSIZE	= 16384;
private const int CSVREADER_STRINGBUILDERINITIALCAPACITY = 1024;

private CsvFile m_aCsvFile;
private TextReader m_aTextReader;
private int m_nRecordNumber;
/// <summary>
/// Index of the next unread char in m_vchReadBuffer; m_nEndOffset is how many chars the last fill
/// stored, so the buffer is used up when the two are equal.
/// </summary>
private int m_nReadOffset;
private int m_nEndOffset;
private char[] m_vchReadBuffer;
/// <summary>
/// Set once a read returns no chars and never cleared, so later fills return false without calling
/// the reader again.
/// </summary>
private bool m_fEndOfFile;
/// <summary>
/// Shared by both parsers and every value; each path resets Length to 0 after storing a value so
/// the next value starts empty.
/// </summary>
private StringBuilder m_aStringBuilder;
//==============================================================================

//------------------------------------------------------------------------------
public CsvReader(CsvFile aCsvFile, TextReader aTextReader)
{
	m_aCsvFile		= aCsvFile;
	m_aTextReader	= aTextReader;
	m_vchReadBuffer	= new char[CSVREADER_BUFSIZE];
	m_aStringBuilder = new StringBuilder(CSVREADER_STRINGBUILDERINITIALCAPACITY);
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
public void Close()
{
	// Closing twice does nothing, as the reader is dropped after the first close.
	if (m_aTextReader != null)
	{
		m_aTextReader.Close();
		m_aTextReader = null;
	}
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
public int RecordNumber
{
	get
	{
		// Counts only records that yielded at least one value, so it stays 0 before the first
		// successful read.
		return m_nRecordNumber;
	}
}
//------------------------------------------------------------------------------

//==============================================================================
// Public Methods
//==============================================================================
//------------------------------------------------------------------------------
public int ReadRecord(CsvRecord aRecord)
{
	if (aRecord == null)
		throw new ArgumentNullException();

	int nParsed;
	if (m_aCsvFile.Asv)
		nParsed = _ReadRecordAsv(aRecord);
	else
		nParsed = _ReadRecordCsv(aRecord);

	// A 0 result means end of input, so it doesn't advance the record count.
	if (nParsed > 0)
		m_nRecordNumber++;

	// The count can exceed the record's array length; values past it were parsed and then dropped.
	return nParsed;
}
//==============================================================================

//------------------------------------------------------------------------------
private int _ReadRecordCsv(CsvRecord aCsvRecord)
{
	int nRead;

	// Read off any EndOfLine chars beginning the record.
	while (true)
	{
		// Blank lines and stray line breaks between records are skipped here, and end of input
		// before any other char returns 0 without touching the record.
		nRead = _PeekChar();
		if (nRead < 0)
			return 0;
		else if (nRead == '\r' || nRead == '\n')
			m_nReadOffset++;
		else
			break;
	}

	ParseState aParseState	= ParseState.StartValue;
	// Values go straight into the record's own array; slots past its length are never written, but
	// nNumParsed keeps counting.
	string[] vsValues	= aCsvRecord.GetInternalValuesArray();
	int nNumValues		= vsValues.Length;
	int nNumParsed		= 0;
	char chComma		= m_aCsvFile.Comma;
	char chQuote		= m_aCsvFile.Quote;

	while (aParseState != ParseState.Done)
	{
		nRead = _ReadChar();
		// CR, CRLF and lone LF all become a single '\n', so the states below test only '\n'; the
		// peek consumes the LF of a CRLF pair.
		if (nRead == '\r')
		{
			if (_PeekChar() == '\n')
				m_nReadOffset++;

			nRead = '\n';
		}

		// Example: for a,"b""c", followed by LF the parser stores a, then b"c (the doubled quote
		// goes through QuoteInQuotedValue back to QuotedValue), then an empty third value when
		// StartValue meets the LF, and returns 3.
		switch (aParseState)
		{
			case ParseState.StartValue:
				if (nRead == chQuote)
				{
					aParseState = ParseState.QuotedValue;
				}
				else if (nRead == chComma)
				{
					// A comma at the start of a value means an empty value, so the state stays
					// StartValue.
					if (nNumParsed < nNumValues)
						vsValues[nNumParsed] = string.Empty;
					nNumParsed++;
				}
				else if (nRead == '\n' || nRead < 0)
				{
					if (nNumParsed < nNumValues)
						vsValues[nNumParsed] = string.Empty;
					nNumParsed++;
					aParseState = ParseState.Done;
				}
				else
				{
					// Leading spaces are kept: any char other than quote, comma or line end starts
					// an unquoted value, in which a later quote is plain text.
					m_aStringBuilder.Append((char)nRead);
					aParseState = ParseState.VanillaValue;
				}

				break;

			case ParseState.VanillaValue:
				if (nRead == chComma)
				{
					if (nNumParsed < nNumValues)
						vsValues[nNumParsed] = m_aStringBuilder.ToString();
					nNumParsed++;
					m_aStringBuilder.Length = 0;
					aParseState = ParseState.StartValue;
				}
				else if (nRead == '\n' || nRead < 0)
				{
					if (nNumParsed < nNumValues)
						vsValues[nNumParsed] = m_aStringBuilder.ToString();
					nNumParsed++;
					m_aStringBuilder.Length = 0;
					aParseState = ParseState.Done;
				}
				else
					m_aStringBuilder.Append((char)nRead);

				break;

			case ParseState.QuotedValue:
				// Inside quotes, end of input throws FormatException, and a line break, already
				// folded to '\n', is stored as Environment.NewLine.
				if (nRead == chQuote)
					aParseState = ParseState.QuoteInQuotedValue;
				else if (nRead < 0)
					throw new FormatException();
				else if (nRead == '\n')
					m_aStringBuilder.Append(Environment.NewLine);
				else
					m_aStringBuilder.Append((char)nRead);

				break;

			case ParseState.QuoteInQuotedValue:
				// After a quote inside quotes, a second quote is an escaped literal quote, and a
				// comma or line end closes the value; any other char, as in "ab"c, throws
				// FormatException.
				if (nRead == chQuote)
				{
					m_aStringBuilder.Append((char)nRead);
					aParseState = ParseState.QuotedValue;
				}
				else if (nRead == chComma)
				{
					if (nNumParsed < nNumValues)
						vsValues[nNumParsed] = m_aStringBuilder.ToString();
					nNumParsed++;
					m_aStringBuilder.Length = 0;
					aParseState = ParseState.StartValue;
				}
				else if (nRead == '\n' || nRead < 0)
				{
					if (nNumParsed < nNumValues)
						vsValues[nNumParsed] = m_aStringBuilder.ToString();
					nNumParsed++;
					m_aStringBuilder.Length = 0;
					aParseState = ParseState.Done;
				}
				else
					throw new FormatException();

				break;
		}
	}

	// Fill in blanks for missing columns
	int nParsed = nNumParsed;
	// nParsed keeps the true count, which may be below or above the array length.
	while (nNumParsed < nNumValues)
		vsValues[nNumParsed++] = string.Empty;

	return nParsed;
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
private int _ReadRecordAsv(CsvRecord aRecord)
{
	// Need a read buffer
	if (m_nReadOffset == m_nEndOffset)
		_FillReadBuffer();

	// A fill at entry covers both the first call and a previous record that ended exactly at the
	// buffer's end; if it finds no data there is no record.
	if (m_fEndOfFile)
		return 0;

	// Get the record values array
	string[] vsValues	= aRecord.GetInternalValuesArray();
	int nNumValues		= vsValues.Length;
	int nNumParsed		= 0;
	// Start of the current value in the buffer, so a value wholly inside one buffer is copied with
	// a single new string.
	int nBeginOffset	= m_nReadOffset;
	bool fHadPartial	= false;

	while (true)
	{
		// No bounds check is needed here: the loop refills whenever m_nReadOffset reaches
		// m_nEndOffset, and entry ensures at least one unread char.
		int nRead = m_vchReadBuffer[m_nReadOffset++];

		// Check for ASV value terminators...
		if (nRead == CsvFile.CSV_ASCIIUNITSEPARATOR || nRead == CsvFile.CSV_ASCIIRECORDSEPARATOR)
		{
			if (nNumParsed < nNumValues)
			{
				// Check for partial read
				if (fHadPartial)
				{
					// The length subtracts 1 to leave out the separator just read. Example: a
					// buffer ending in hel saves those three chars, and the refill begins lo plus
					// a unit separator; m_nReadOffset is then 3 and nBeginOffset 0, so 2 chars are
					// appended, giving hello.
					m_aStringBuilder.Append(m_vchReadBuffer, nBeginOffset, m_nReadOffset - nBeginOffset - 1);
					vsValues[nNumParsed] = m_aStringBuilder.ToString();
					m_aStringBuilder.Length = 0;
					fHadPartial = false;
				}
				else
					vsValues[nNumParsed] = new string(m_vchReadBuffer, nBeginOffset, m_nReadOffset - nBeginOffset - 1);
			}
			else
			{
				// A value beyond the record: drop what a buffer refill kept of it
				m_aStringBuilder.Length = 0;
				fHadPartial = false;
			}
			nNumParsed++;

			// Only the record separator ends the record; after a unit separator the next value
			// starts at the following char.
			if (nRead == CsvFile.CSV_ASCIIRECORDSEPARATOR)
				break;

			nBeginOffset = m_nReadOffset;
		}

		// Might need to block read for more...
		if (m_nReadOffset == m_nEndOffset)
		{
			// If this value wraps read buffer, back up to copy what we have so far
			m_aStringBuilder.Append(m_vchReadBuffer, nBeginOffset, m_nReadOffset - nBeginOffset);
			// When a separator was the buffer's last char this appends nothing but still marks a
			// partial, so the next value is built in the StringBuilder.
			fHadPartial = true;

			// Try reading again...
			if (_FillReadBuffer() == false)
			{
				// Ran out, so finish up
				if (nNumParsed < nNumValues)
					vsValues[nNumParsed] = m_aStringBuilder.ToString();
				// At end of input the text so far becomes a final value, even when empty, so input
				// that ends without a record separator, or right after a unit separator, still
				// yields a last value.
				nNumParsed++;
				m_aStringBuilder.Length = 0;
				fHadPartial = false;
				break;
			}
			else
				nBeginOffset = 0;
		}
	}

	// Fill remaining values
	int nParsed = nNumParsed;
	while (nNumParsed < nNumValues)
		vsValues[nNumParsed++] = string.Empty;

	return nParsed;
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
private int _ReadChar()
{
	// Returns an int so that -1 can mark end of input apart from every char value.
	if (m_nReadOffset < m_nEndOffset)
		return m_vchReadBuffer[m_nReadOffset++];

	if (_FillReadBuffer() == false)
		return -1;

	return m_vchReadBuffer[m_nReadOffset++];
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
private int _PeekChar()
{
	// Like _ReadChar but leaves the offset in place, so the next _ReadChar returns the same char;
	// it refills only once every buffered char has been consumed, so nothing is lost.
	if (m_nReadOffset < m_nEndOffset)
		return m_vchReadBuffer[m_nReadOffset];

	if (_FillReadBuffer() == false)
		return -1;

	return m_vchReadBuffer[m_nReadOffset];
}
//------------------------------------------------------------------------------

//------------------------------------------------------------------------------
private bool _FillReadBuffer()
{
	if (m_fEndOfFile)
		return false;

	// The offset resets before reading, so after a fill the chunk sits at 0 to m_nEndOffset-1;
	// TextReader.Read may return fewer chars than the buffer holds before the end.
	m_nReadOffset = 0;
	m_nEndOffset = m_aTextReader.Read(m_vchReadBuffer, 0, CSVREADER_BUFSIZE);
	// Only a 0-char read ends input.
	if (m_nEndOffset == 0)
	{
		m_fEndOfFile = true;
		return false;
	}

	return true;
}
//------------------------------------------------------------------------------
}
//==============================================================================

}
