using System.Text;
using System.IO;

namespace Galvira.Csv
{
    #region CsvFile

    /// <summary>
    /// Enables reading and writing CSV format files.
    /// </summary>
    public class CsvFile
    {
        #region Fields

        public const char CSV_DEFAULTCOMMA = ';';
        public const char CSV_DEFAULTQUOTE = '"';

        public const char CSV_ASCIIUNITSEPARATOR = (char)0x1f;
        public const char CSV_ASCIIRECORDSEPARATOR = (char)0x1e;

        private char    m_chComma;
        private char    m_chQuote;
        private char[]  m_vchSpecialChars;
        private bool    m_fHeader;
        private bool    m_fAsv;

        #endregion
        #region Construction

        public CsvFile()
        {
            m_chComma = CSV_DEFAULTCOMMA;
            m_chQuote = CSV_DEFAULTQUOTE;
            m_vchSpecialChars = new char[] { CSV_DEFAULTCOMMA, CSV_DEFAULTQUOTE, '\r', '\n' };
        }

        #endregion
        #region Properties

        /// <summary>
        /// The character used to separate values on the same record line.
        /// Default is ';'.
        /// </summary>
        public char Comma
        {
            set
            {
                m_chComma = value;
                m_vchSpecialChars[0] = value;
            }
            get
            {
                return (m_chComma);
            }
        }

        /// <summary>
        /// The character used when a value must be quoted, normally when a value contains
        /// the instance's Comma character or a double quote ("") character.
        /// </summary>
        public char Quote
        {
            set
            {
                m_chQuote = value;
                m_vchSpecialChars[1] = value;
            }
            get
            {
                return (m_chQuote);
            }
        }

        /// <summary>
        /// Read/write the first line as a column header, which only contains
        /// column names.
        /// </summary>
        public bool Header
        {
            get
            {
                return (m_fHeader);
            }
            set
            {
                m_fHeader = value;
            }
        }

        /// <summary>
        /// Use ASCII Unit Separator (ASCII 0x1f) instead of comma (';'),
        /// and use ASCII Record Separator (ASCII 0x1e) instead of a new line.
        /// </summary>
        public bool Asv
        {
            get
            {
                return (m_fAsv);
            }
            set
            {
                m_fAsv = value;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Opens a stream reader for an already existing CSV file.
        /// </summary>
        /// <param name="sFilename"></param>
        /// <param name="aEncoding">Encoding used for the file - must always use same</param>
        public CsvReader OpenRead(string sFilename, Encoding aEncoding)
        {
            StreamReader aReader = new StreamReader(sFilename, aEncoding);
            return (new CsvReader(this, aReader));
        }

        /// <summary>
        /// Creates a stream writer for a CSV file, replacing an existing file.
        /// </summary>
        public CsvWriter Create(string sFilename, Encoding aEncoding)
        {
            StreamWriter aWriter = new StreamWriter(sFilename, false, aEncoding);
            return (new CsvWriter(this, aWriter));
        }

        #endregion
        #region Internal Methods

        internal char[] GetInternalSpecialCharsArray()
        {
            return(m_vchSpecialChars);
        }

        #endregion
    }

    #endregion
}
