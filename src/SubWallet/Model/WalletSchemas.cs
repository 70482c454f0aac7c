using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Galvira.AppBase;
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
    #region WalletSchema

    /// <summary>
    /// Represents the fields for a record based table in a wallet.
    /// </summary>
    /*PORTABLE*/
    public class WalletSchema : ICloneable
    {
        #region Fields

        private string              m_sSchemaGUID;              // globally unique ID for schema
        private string              m_sFileName;                // null for presets
        private string              m_sName;                    // human name based on SchemaGUID
        private string              m_sPresetName;              // preset SchemaGUID name
        private string              m_sDescription;             // human name based on SchemaGUID
        private string              m_sExternalNameColumn;      // for online import
        private string              m_sExternalNotesColumn;     // for online import
        private string              m_sTableIconName;
        private string              m_sRecordIconName;
        private ArrayList           m_vaFields;                 // list of all fields by ordinal

        #endregion
        #region Construction

        /// <summary>
        /// Constructor for a schema to be created by the app. A new GUID
        /// will be created for this instance.
        /// </summary>
        /*PORTABLE*/
        public WalletSchema()
        {
            m_sSchemaGUID = WalletModel.GenerateGUID();
            m_vaFields = new ArrayList();
        }

        /// <summary>
        /// Constructor for a schema preset initialized in code, based on a specific
        /// GUID as the preset identifier.
        /// </summary>
        internal WalletSchema(string sSchemaGUID)
        {
            m_sSchemaGUID = sSchemaGUID;
            m_vaFields = new ArrayList();
        }

        /// <summary>
        /// Duplicates the properties of the entire schema and all field properties
        /// into a new instance of the schema class. Used to facilitate editing.
        /// </summary>
        /*PORTABLE*/
        public object Clone()
        {
            WalletSchema vClone = (WalletSchema)MemberwiseClone();

            vClone.m_vaFields = new ArrayList();
            foreach (WalletSchemaField vField in m_vaFields)
            {
                vClone.m_vaFields.Add(vField.Clone());
            }

            return (vClone);
        }

        /// <summary>
        /// Creates a copy of the Schema that has a new GUID and which is not
        /// a preset schema.
        /// </summary>
        /*PORTABLE*/
        public WalletSchema Copy()
        {
            WalletSchema vCopy = (WalletSchema)Clone();
            vCopy.m_sSchemaGUID = WalletModel.GenerateGUID();
            vCopy.m_sPresetName = null;
            return (vCopy);
        }

        #endregion
        #region Methods

        /// <summary>
        /// Clears the object, removing all values and fields.
        /// </summary>
        /*PORTABLE*/
        public void Clear()
        {
            m_sFileName = null;
            m_sName = null;
            m_sPresetName = null;
            m_sDescription = null;
            m_sTableIconName = null;
            m_sRecordIconName = null;
            m_vaFields.Clear();
        }

        /// <summary>
        /// The Globally Unique ID (GUID) that identifies the schema.
        /// </summary>
        /*PORTABLE*/
        public string SchemaGUID
        {
            get
            {
                return (m_sSchemaGUID);
            }
            set
            {
                m_sSchemaGUID = value;
            }
        }

        /// <summary>
        /// Name of the schema file that this schema was loaded from or null if the
        /// schema is not associated with a file.
        /// </summary>
        public string FileName
        {
            get
            {
                return (m_sFileName);
            }
        }

        /// <summary>
        /// True if the schema can be modified by the user. Presets are not user editable.
        /// </summary>
        /*PORTABLE*/
        public bool UserSchema
        {
            get
            {
                return (m_sFileName != null);
            }
        }

        /// <summary>
        /// The already localized name of the schema. If this schema was issued as a preset
        /// then this value will contain the localized name of the schema based on the token
        /// for this schema's preset name. If this is a custom schema chosen by the user, the name
        /// can contain any name that is deemed meaningful by the user.
        /// </summary>
        public string Name
        {
            get
            {
                return (m_sName);
            }
            set
            {
                m_sName = value;
            }
        }

        /// <summary>
        /// Name of the schema preset that this instance was derived from; or
        /// null if this schema is not a preset schema; i.e UserSchema is true.
        ///
        /// This is a token string, which must be tokenized before display.
        /// </summary>
        public string PresetName
        {
            get
            {
                return (m_sPresetName);
            }
        }

        /// <summary>
        /// The already localized description of the preset if this is a user
        /// equivalent of a preset, or an assigned or empty description otherwise.
        /// </summary>
        /*PORTABLE*/
        public string Description
        {
            get
            {
                return (m_sDescription);
            }
            set
            {
                m_sDescription = value;
            }
        }

        /// <summary>
        /// Column name of the mandatory field which should be used as the unique name
        /// for objects of this schema, if this schema is to be used for external import.
        /// Null if the schema does not need to be used for external import. This column
        /// does not literally have to be non-mandatory, but it does need to be a real
        /// column in the schema.
        /// </summary>
        /*PORTABLE*/
        public string ExternalNameColumn
        {
            get
            {
                return (m_sExternalNameColumn);
            }
        }

        /// <summary>
        /// Column name of the field which should be used for the notes
        /// of objects of this schema, if this schema is to be used for external
        /// import. Null if the schema does not need to be used for external import.
        /// </summary>
        /*PORTABLE*/
        public string ExternalNotesColumn
        {
            get
            {
                return (m_sExternalNotesColumn);
            }
        }

        /// <summary>
        /// File name, without directory path, of an icon to use for tables using this schema.
        /// Can be null, which implies using a default table icon.
        /// </summary>
        /*PORTABLE*/
        public string TableIconName
        {
            get
            {
                return (m_sTableIconName);
            }
            set
            {
                m_sTableIconName = value;
            }
        }

        /// <summary>
        /// File name, without directory path, of an icon to use for records
        /// using this schema. Can be null, which implies using a default record icon.
        /// </summary>
        /*PORTABLE*/
        public string RecordIconName
        {
            get
            {
                return (m_sRecordIconName);
            }
            set
            {
                m_sRecordIconName = value;
            }
        }

        /// <summary>
        /// List of all of the fields which make up this schema, including labels,
        /// but not including the inherit implicit record fields - i.e. Name.
        /// </summary>
        /*PORTABLE*/
        public IList Fields
        {
            get
            {
                return (m_vaFields);
            }
        }

        public WalletSchemaField FindField(string sColName)
        {
            foreach (WalletSchemaField vSchemaField in m_vaFields) {
                if (vSchemaField.ColName == sColName) {
                    return vSchemaField;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Returns a copy of this schema as a folder info object.
        /// </summary>
        public WalletFolderInfo GetFolderInfo()
        {
            WalletFolderInfo vFolderInfo = new WalletFolderInfo();
            vFolderInfo.Name = m_sName;
            vFolderInfo.IconName = m_sTableIconName;
            vFolderInfo.ObjectType = WalletObjectType.Table;
            vFolderInfo.SchemaGUID = m_sSchemaGUID;
            vFolderInfo.UserSchema = UserSchema;
            return (vFolderInfo);
        }

        /// <summary>
        /// Loads the schema from a schema file.
        /// </summary>
        public static WalletSchema Load(string sFileName)
        {
            WalletSchema vSchema = new WalletSchema();
            vSchema.m_sFileName = sFileName;

            using (Stream vStream = File.OpenRead(sFileName))
            {
                XmlTextReader vXmlReader = new XmlTextReader(vStream);
                vXmlReader.XmlResolver = null;
                vXmlReader.WhitespaceHandling = WhitespaceHandling.None;

                vXmlReader.MoveToContent();
                vSchema.ReadXml(vXmlReader);
                vXmlReader.Close();
            }
            return (vSchema);
        }

        /// <summary>
        /// Saves the schema back to the same file that it was loaded from.
        /// </summary>
        public void Save()
        {
            if (m_sFileName == null)
            {
                return;
            }
            SaveCopyAs(m_sFileName);
        }

        /// <summary>
        /// Saves a copy of the schema to a new file and subsequent saves will
        /// save to this same new file.
        /// </summary>
        public void SaveAs(string sFileName)
        {
            m_sFileName = sFileName;
            SaveCopyAs(m_sFileName);
        }

        /// <summary>
        /// Saves a copy of the schema to the file indicated by name. No other
        /// properties of the schema are modified.
        /// </summary>
        public void SaveCopyAs(string sFileName)
        {
            using (Stream vStream = File.Create(sFileName))
            {
                XmlTextWriter vXmlWriter = new XmlTextWriter(vStream, null);
                WriteXml(vXmlWriter);
                vXmlWriter.Flush();
                vXmlWriter.Close();
            }
        }

        public void Delete()
        {
            if (m_sFileName == null)
            {
                return;
            }
            File.Delete(m_sFileName);
            m_sFileName = null;
        }

        internal void ReadXml(XmlReader aXmlReader)
        {
            aXmlReader.ReadStartElement("WalletSchema");

            m_sSchemaGUID = aXmlReader.ReadElementString("GUID");
            if (aXmlReader.IsStartElement("Preset"))
            {
                aXmlReader.Skip();          // obsolete: v1.0.0-alpha.16
            }

            m_sName = aXmlReader.ReadElementString("Name");
            if (aXmlReader.IsStartElement("PresetName"))
            {
                m_sPresetName = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("PluralName"))
            {
                aXmlReader.Skip();          // obsolete: v1.0.0-alpha.16
            }
            if (aXmlReader.IsStartElement("Description"))
            {
                m_sDescription = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("ExternalNameColumn"))
            {
                m_sExternalNameColumn = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("ExternalNotesColumn"))
            {
                m_sExternalNotesColumn = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("TableIconName"))
            {
                m_sTableIconName = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("RecordIconName"))
            {
                m_sRecordIconName = aXmlReader.ReadElementString();
            }

            if (aXmlReader.IsEmptyElement)
            {
                aXmlReader.Skip();
            }
            else
            {
                aXmlReader.ReadStartElement("Fields");
                while (true)
                {
                    if (aXmlReader.IsStartElement("SubHeader"))
                    {
                        aXmlReader.ReadStartElement();
                        string sTitle = aXmlReader.ReadElementString("Caption");
                        aXmlReader.ReadEndElement();

                        WalletSchemaField vField = new WalletSchemaField();
                        vField.Type = WalletFieldType.SubHeader;
                        vField.Caption = sTitle;
                        m_vaFields.Add(vField);
                        continue;
                    }
                    else if (aXmlReader.IsStartElement("Field"))
                    {
                        WalletSchemaField vField = new WalletSchemaField();
                        vField.ReadXml(aXmlReader);
                        m_vaFields.Add(vField);
                        continue;
                    }
                    break;
                }
                aXmlReader.ReadEndElement();
            }

            aXmlReader.ReadEndElement();
        }

        internal void WriteXml(XmlWriter aXmlWriter)
        {
            aXmlWriter.WriteStartElement("WalletSchema");

            aXmlWriter.WriteElementString("GUID", m_sSchemaGUID);
            aXmlWriter.WriteElementString("Name", m_sName);
            if (m_sDescription != null)
            {
                aXmlWriter.WriteElementString("Description", m_sDescription);
            }
            if (m_sTableIconName != null)
            {
                aXmlWriter.WriteElementString("TableIconName", m_sTableIconName);
            }
            if (m_sRecordIconName != null)
            {
                aXmlWriter.WriteElementString("RecordIconName", m_sRecordIconName);
            }

            aXmlWriter.WriteStartElement("Fields");
            foreach (WalletSchemaField vField in m_vaFields)
            {
                if (vField.Type == WalletFieldType.SubHeader)
                {
                    aXmlWriter.WriteStartElement("SubHeader");
                    aXmlWriter.WriteElementString("Caption", vField.Caption);
                    aXmlWriter.WriteEndElement();
                }
                else
                {
                    vField.WriteXml(aXmlWriter);
                }
            }
            aXmlWriter.WriteEndElement();

            aXmlWriter.WriteEndElement();
        }

        public override string ToString()
        {
            return (Name);
        }

        #endregion
    }
    #endregion
    #region WalletSchemaField

    public class WalletSchemaField : ICloneable
    {
        #region Fields

        public const int                    DEFAULTMAXLENGTH = 256;

        private string                      m_sColName;
        private string                      m_sCaption;
        private string                      m_sDescription;
        private WalletFieldType             m_nType;
        private bool                        m_fMandatory;

        private int                         m_nMinLength;
        private int                         m_nMaxLength;
        private int                         m_nMaxDecimalPlaces;
        private WalletFieldCase             m_nCase;
        private string                      m_sCharset;
        private ArrayList                   m_vsChoices;

        #endregion
        #region Construction

        /// <summary>
        /// Constructor that should be used by the user to create custom fields.
        /// </summary>
        public WalletSchemaField()
        {
            m_nMaxLength = DEFAULTMAXLENGTH;
        }

        /// <summary>
        /// Returns a copy of the entire field and a new copy of the field's list of choices.
        /// </summary>

        /*PORTABLE*/
        public object Clone()
        {
            WalletSchemaField vClone = (WalletSchemaField)MemberwiseClone();
            if (m_vsChoices != null)
            {
                vClone.m_vsChoices = (ArrayList)m_vsChoices.Clone();
            }
            return (vClone);
        }

        #endregion
        #region Properties

        /// <summary>
        /// The name of the column on which the field is based.
        /// </summary>
        /*PORTABLE*/
        public string ColName
        {
            get
            {
                return m_sColName;
            }
            set
            {
                m_sColName = value;
            }
        }

        /// <summary>
        /// The caption used to display the field.
        /// </summary>
        /*PORTABLE*/
        public string Caption
        {
            get
            {
                return m_sCaption;
            }
            set
            {
                m_sCaption = value;
            }
        }

        /// <summary>
        /// The description I.E. the help text associated with the field.
        /// </summary>
        public string Description
        {
            get
            {
                return m_sDescription;
            }
            set
            {
                m_sDescription = value;
            }
        }

        /// <summary>
        /// The type of data in the field.
        /// </summary>
        public WalletFieldType Type
        {
            get
            {
                return m_nType;
            }
            set
            {
                m_nType = value;
            }
        }

        /// <summary>
        /// Whether the field is mandatory, i.e. value must not be null or empty.
        /// </summary>
        public bool Mandatory
        {
            get
            {
                return m_fMandatory;
            }
            set
            {
                m_fMandatory = value;
            }
        }


        /// <summary>
        /// UI hint for the smallest number of characters that this field is likely to
        /// need to hold in its value, or zero (0) to indicate no specific hint. Text
        /// only.
        /// </summary>
        /*PORTABLE*/
        public int MinLength
        {
            get
            {
                return m_nMinLength;
            }
            set
            {
                m_nMinLength = value;
            }
        }

        /// <summary>
        /// The largest number of characters that can be contained
        /// in a field of this type. Ignored if it less than or
        /// equal to zero. Text only.
        /// </summary>
        /*PORTABLE*/
        public int MaxLength
        {
            get
            {
                return m_nMaxLength;
            }
            set
            {
                m_nMaxLength = value;
            }
        }

        /// <summary>
        /// The maximum number of digits that can appear after the decimal
        /// point in a decimal field type. I.E. Currency values have two
        /// max decimal places. Ignored if it less than or equal to zero. Currently
        /// ignored in any case.
        /// </summary>
        public int MaxDecimalPlaces
        {
            get
            {
                return m_nMaxDecimalPlaces;
            }
            set
            {
                m_nMaxDecimalPlaces = value;
            }
        }

        /// <summary>
        /// Whether or not user entered text in this field is modified
        /// to ignore or respect upper and lower case. Text only.
        /// </summary>
        /*PORTABLE*/
        public WalletFieldCase Case
        {
            get
            {
                return m_nCase;
            }
            set
            {
                m_nCase = value;
            }
        }

        /// <summary>
        /// A constraint on what types of characters may be
        /// entered by the user. Null or empty string for unconstrained
        /// character set. Not used with choice or date type fields.
        /// Text only.
        /// </summary>
        public string Charset
        {
            get
            {
                return m_sCharset;
            }
            set
            {
                m_sCharset = value;
            }
        }

        #endregion
        #region Lists

        /// <summary>
        /// The list of allowed values for the field if the type is 'Choice'. Otherwise 'Choices'
        /// is always returned as an empty list.
        /// </summary>
        /*PORTABLE*/
        public string[] Choices
        {
            get
            {
                if (m_vsChoices != null)
                {
                    return ((string[])m_vsChoices.ToArray(typeof(string)));
                }
                return (new string[0]);
            }
        }

        public void ClearChoices()
        {
            if (m_vsChoices != null)
            {
                m_vsChoices.Clear();
            }
        }

        public void AddChoice(string sChoice)
        {
            if (m_vsChoices == null)
            {
                m_vsChoices = new ArrayList();
            }
            m_vsChoices.Add(sChoice);
        }

        #endregion
        #region XmlReader

        internal void ReadXml(XmlReader aXmlReader)
        {
            aXmlReader.ReadStartElement("Field");
            m_sColName = aXmlReader.ReadElementString("ColName");
            m_sCaption = aXmlReader.ReadElementString("Caption");
            m_nType = _ParseType(aXmlReader.ReadElementString("Type"));
            if (aXmlReader.IsStartElement("Description"))
            {
                m_sDescription = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("Mandatory"))
            {
                m_fMandatory = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
            }

            if (_HasLength(m_nType))
            {
                m_nMinLength = 0;
                m_nMaxLength = DEFAULTMAXLENGTH;
                if (aXmlReader.IsStartElement("MinLength"))
                {
                    m_nMinLength = XmlConvert.ToInt32(aXmlReader.ReadElementString());
                }
                if (aXmlReader.IsStartElement("MaxLength"))
                {
                    m_nMaxLength = XmlConvert.ToInt32(aXmlReader.ReadElementString());
                }
            }
            if (m_nType == WalletFieldType.Decimal)
            {
                m_nMaxDecimalPlaces = 2;
                if (aXmlReader.IsStartElement("MaxDecimalPlaces"))
                {
                    m_nMaxDecimalPlaces = XmlConvert.ToInt32(aXmlReader.ReadElementString());
                }
            }
            if ((m_nType == WalletFieldType.Text) ||
                (m_nType == WalletFieldType.Password) ||
                (m_nType == WalletFieldType.Token) ||
                (m_nType == WalletFieldType.Multiline) ||
                (m_nType == WalletFieldType.URL) ||
                (m_nType == WalletFieldType.EMail) ||
                (m_nType == WalletFieldType.Phone))
            {
                if (aXmlReader.IsStartElement("Charset"))
                {
                    m_sCharset = aXmlReader.ReadElementString();
                }
            }
            if ((m_nType == WalletFieldType.Text) ||
                (m_nType == WalletFieldType.Token) ||
                (m_nType == WalletFieldType.Multiline))
            {
                if (aXmlReader.IsStartElement("Case"))
                {
                    m_nCase = _ParseCase(aXmlReader.ReadElementString());
                }
            }
            if (m_nType == WalletFieldType.Choice)
            {
                m_vsChoices = new ArrayList();
                bool fNoChoices = aXmlReader.IsStartElement("Choices") && aXmlReader.IsEmptyElement;
                aXmlReader.ReadStartElement("Choices");
                while (aXmlReader.IsStartElement("Choice"))
                {
                    m_vsChoices.Add(aXmlReader.ReadElementString());
                }
                if (!fNoChoices)
                {
                    aXmlReader.ReadEndElement();
                }
            }

            aXmlReader.ReadEndElement();
        }

        #endregion
        #region XmlWriter

        internal void WriteXml(XmlWriter aXmlWriter)
        {
            aXmlWriter.WriteStartElement("Field");
            aXmlWriter.WriteElementString("ColName", m_sColName);
            aXmlWriter.WriteElementString("Caption", m_sCaption);
            aXmlWriter.WriteElementString("Type", _GetTypeString(m_nType));
            if (m_sDescription != null)
            {
                aXmlWriter.WriteElementString("Description", m_sDescription);
            }
            aXmlWriter.WriteElementString("Mandatory", XmlConvert.ToString(m_fMandatory));

            if (_HasLength(m_nType))
            {
                if (m_nMinLength != 0)
                {
                    aXmlWriter.WriteElementString("MinLength", XmlConvert.ToString(m_nMinLength));
                }
                if (m_nMaxLength != DEFAULTMAXLENGTH)
                {
                    aXmlWriter.WriteElementString("MaxLength", XmlConvert.ToString(m_nMaxLength));
                }
            }
            if (m_nType == WalletFieldType.Decimal)
            {
                if (m_nMaxDecimalPlaces != 2)
                {
                    aXmlWriter.WriteElementString("MaxDecimalPlaces", XmlConvert.ToString(m_nMaxDecimalPlaces));
                }
            }
            if ((m_nType == WalletFieldType.Text) ||
                (m_nType == WalletFieldType.Password) ||
                (m_nType == WalletFieldType.Token) ||
                (m_nType == WalletFieldType.Multiline) ||
                (m_nType == WalletFieldType.URL) ||
                (m_nType == WalletFieldType.EMail) ||
                (m_nType == WalletFieldType.Phone))
            {
                if (m_sCharset != null)
                {
                    aXmlWriter.WriteElementString("Charset", m_sCharset);
                }
            }
            if ((m_nType == WalletFieldType.Text) ||
                (m_nType == WalletFieldType.Token) ||
                (m_nType == WalletFieldType.Multiline))
            {
                if (m_nCase != WalletFieldCase.Normal)
                {
                    aXmlWriter.WriteElementString("Case", _GetCaseString(m_nCase));
                }
            }
            if (m_nType == WalletFieldType.Choice)
            {
                aXmlWriter.WriteStartElement("Choices");
                foreach (string sChoice in Choices)
                {
                    aXmlWriter.WriteElementString("Choice", sChoice);
                }
                aXmlWriter.WriteEndElement();
            }
            
            aXmlWriter.WriteEndElement();
        }

        #endregion
        #region Helpers

        private static WalletFieldType _ParseType(string sType)
        {
            WalletFieldType nType;

            switch (sType)
            {
                case "Text":        nType = WalletFieldType.Text;           break;
                case "Password":    nType = WalletFieldType.Password;       break;
                case "Number":      nType = WalletFieldType.Number;         break;
                case "Decimal":     nType = WalletFieldType.Decimal;        break;
                case "Choice":      nType = WalletFieldType.Choice;         break;
                case "Date":        nType = WalletFieldType.Date;           break;
                case "SubHeader":   nType = WalletFieldType.SubHeader;      break;
                case "Token":       nType = WalletFieldType.Token;          break;
                case "Multiline":   nType = WalletFieldType.Multiline;      break;
                case "URL":         nType = WalletFieldType.URL;            break;
                case "Phone":       nType = WalletFieldType.Phone;          break;
                case "EMail":       nType = WalletFieldType.EMail;          break;
                default:            nType = WalletFieldType.Text;           break;
            }
            return (nType);
        }

        private static string _GetTypeString(WalletFieldType nType)
        {
            string sType;

            switch (nType)
            {
                case WalletFieldType.Text:        sType = "Text";           break;
                case WalletFieldType.Password:    sType = "Password";       break;
                case WalletFieldType.Number:      sType = "Number";         break;
                case WalletFieldType.Decimal:     sType = "Decimal";        break;
                case WalletFieldType.Choice:      sType = "Choice";         break;
                case WalletFieldType.Date:        sType = "Date";           break;
                case WalletFieldType.SubHeader:   sType = "SubHeader";      break;
                case WalletFieldType.Token:       sType = "Token";          break;
                case WalletFieldType.Multiline:   sType = "Multiline";      break;
                case WalletFieldType.URL:         sType = "URL";            break;
                case WalletFieldType.Phone:       sType = "Phone";          break;
                case WalletFieldType.EMail:       sType = "EMail";          break;
                default:                          sType = "Text";           break;
            }
            return (sType);
        }

        // The types whose fields have a min and max length, which Load reads and Save writes.
        private static bool _HasLength(WalletFieldType nType)
        {
            return ((nType == WalletFieldType.Text) ||
                    (nType == WalletFieldType.Password) ||
                    (nType == WalletFieldType.Number) ||
                    (nType == WalletFieldType.Decimal) ||
                    (nType == WalletFieldType.Token) ||
                    (nType == WalletFieldType.Multiline) ||
                    (nType == WalletFieldType.URL) ||
                    (nType == WalletFieldType.EMail) ||
                    (nType == WalletFieldType.Phone));
        }

        private static WalletFieldCase _ParseCase(string sCase)
        {
            WalletFieldCase nCase;

            switch (sCase)
            {
                case "Normal":      nCase = WalletFieldCase.Normal;         break;
                case "UpperCase":   nCase = WalletFieldCase.UpperCase;      break;
                case "LowerCase":   nCase = WalletFieldCase.LowerCase;      break;
                case "TitleCase":   nCase = WalletFieldCase.TitleCase;      break;
                case "SentenceCase":nCase = WalletFieldCase.SentenceCase;   break;
                default:            nCase = WalletFieldCase.Normal;         break;
            }
            return (nCase);
        }

        private static string _GetCaseString(WalletFieldCase nCase)
        {
            string sCase;

            switch (nCase)
            {
                case WalletFieldCase.Normal:        sCase = "Normal";           break;
                case WalletFieldCase.UpperCase:     sCase = "UpperCase";        break;
                case WalletFieldCase.LowerCase:     sCase = "LowerCase";        break;
                case WalletFieldCase.TitleCase:     sCase = "TitleCase";        break;
                case WalletFieldCase.SentenceCase:  sCase = "SentenceCase";     break;
                default:                            sCase = "Normal";           break;
            }
            return (sCase);
        }

        #endregion
    }

    #endregion
    #region WalletSchemas

    /*PORTABLE*/
    public class WalletSchemas : ICollection
    {
        #region Fields

        private string                      m_sUserSchemasPath;
        private Hashtable                   m_vaSchemas = new Hashtable();

        #endregion
        #region Construction

        internal WalletSchemas(string sUserSchemasPath, string sLanguage = "")
        {
            // we save a user's custom schemas in a sub directory of the user's roaming data path
            m_sUserSchemasPath = sUserSchemasPath;

            // Setup the built in custom schemas. Altering these should not break anything because
            // they are only preset heuristics used when setting up a new table; history data in
            // wallets is saved in the table structure that was current at that time.

            // start by installing a simple built in username+password schema for backwards
            // compatibility with v1.0 and because it is something that is easily useful anyway
            WalletSchema vSchema = new WalletSchema("00000000-0000-0000-0000-000000000001");
            vSchema.Name = Txt.Get("WalletSchemas_Password");
            vSchema.TableIconName = "Passwords.ico";
            vSchema.RecordIconName = "Password.ico";

            // add a username field
            WalletSchemaField vField = new WalletSchemaField();
            vField.ColName = "UserID";
            vField.Caption = Txt.Get("WalletSchemas_User");
            vSchema.Fields.Add(vField);

            // add a password field
            vField = new WalletSchemaField();
            vField.ColName = "Password";
            vField.Caption = Txt.Get("WalletSchemas_Password");
            vField.Type = WalletFieldType.Password;
            vSchema.Fields.Add(vField);

            _AddSchema(vSchema);

            // load all of the read-only preset schemas from this installation
            string sLanguageCode = 
                (sLanguage == "" || sLanguage == null) ? 
                       System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : 
                       sLanguage;
            string sSchemaFileName = "Schemas." + sLanguageCode + ".xml";
            Stream vInputStream = App.Singleton.OpenAsset(sSchemaFileName);
            if (vInputStream != null)
            {
                _LoadSchemas(vInputStream);
            }
            else
            {
                vInputStream = App.Singleton.OpenAsset("Schemas.xml");
                if (vInputStream != null)
                {
                    _LoadSchemas(vInputStream);
                }
            }

            // load all of the user's custom schemas which will override any on-board presets
            string[] vsFiles = null;
            try
            {
                if ((m_sUserSchemasPath != null) && (m_sUserSchemasPath != "") &&
                    Directory.Exists(m_sUserSchemasPath))
                {
                    vsFiles = Directory.GetFiles(m_sUserSchemasPath, "*.xml");
                }
            }
            catch
            {
                // fail silently
            }
            if (vsFiles != null)
            {
                for (int i = 0; i < vsFiles.Length; i++)
                {
                    try
                    {
                        WalletSchema vUserSchema = WalletSchema.Load(vsFiles[i]);
                        _AddSchema(vUserSchema);
                    }
                    catch (Exception)
                    {
                        // just ignore any errors and go on to the next schema file
                    }
                }
            }
        }

        #endregion
        #region Methods

        public WalletSchema GetSchema(string sSchemaGUID)
        {
            return ((WalletSchema)m_vaSchemas[sSchemaGUID]);
        }

        /*PORTABLE*/
        public WalletSchema FindSchema(string sSchemaName)
        {
            foreach (WalletSchema vSchema in m_vaSchemas.Values)
            {
                if (String.Compare(vSchema.Name, sSchemaName, true) == 0)
                {
                    return (vSchema);
                }
            }
            return (null);
        }

        public WalletSchema[] GetSchemas()
        {
            WalletSchema[] vsSchemas = new WalletSchema[m_vaSchemas.Count];
            m_vaSchemas.Values.CopyTo(vsSchemas, 0);

            return (vsSchemas);
        }

        /*PORTABLE*/
        public bool AddUserSchema(WalletSchema aSchema)
        {
            // abort if we do not have a user storage directory
            if ((m_sUserSchemasPath == null) || (m_sUserSchemasPath == ""))
            {
                return (false);
            }

            // create the user storage directory if it does not exist yet
            if (!Directory.Exists(m_sUserSchemasPath))
            {
                Directory.CreateDirectory(m_sUserSchemasPath);
            }

            // save the user schema into a new file based on its guid
            string sFileName = Path.Combine(m_sUserSchemasPath, aSchema.SchemaGUID + ".xml");
            aSchema.SaveAs(sFileName);

            // store the user schema in the cache
            _AddSchema(aSchema);

            return (true);
        }

        /*PORTABLE*/
        public void DeleteUserSchema(WalletSchema aSchema)
        {
            if ((aSchema.FileName != null) && (aSchema.FileName != ""))
            {
                m_vaSchemas.Remove(aSchema.SchemaGUID);
                aSchema.Delete();
            }
        }

        private int _LoadSchemas(Stream aStream)
        {
            int nCount = 0;

            try
            {
                XmlTextReader vXmlReader = new XmlTextReader(aStream);
                vXmlReader.XmlResolver = null;
                vXmlReader.WhitespaceHandling = WhitespaceHandling.None;

                vXmlReader.MoveToContent();
                vXmlReader.ReadStartElement("WalletSchemas");
                while (vXmlReader.IsStartElement("WalletSchema"))
                {
                    WalletSchema vSchema = new WalletSchema(null);
                    vSchema.ReadXml(vXmlReader);
                    _AddSchema(vSchema);
                    nCount += 1;
                }
                vXmlReader.ReadEndElement();
                vXmlReader.Close();
            }
            catch (Exception)
            {
                // intentionally fail silently
            }
            finally
            {
                aStream.Close();
                aStream = null;
            }
            return (nCount);
        }

        private void _AddSchema(WalletSchema aSchema)
        {
            m_vaSchemas[aSchema.SchemaGUID] = aSchema;
        }

        #endregion
        #region ICollection

        bool ICollection.IsSynchronized
        {
            get
            {
                return (m_vaSchemas.IsSynchronized);
            }
        }

        int ICollection.Count
        {
            get
            {
                return (m_vaSchemas.Count);
            }
        }

        void ICollection.CopyTo(Array vArray, int nIndex)
        {
            m_vaSchemas.Values.CopyTo(vArray, nIndex);
        }

        object ICollection.SyncRoot
        {
            get
            {
                return (m_vaSchemas.SyncRoot);
            }
        }
        #endregion
        #region IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (m_vaSchemas.Values.GetEnumerator());
        }

        #endregion
    }

    #endregion
}
