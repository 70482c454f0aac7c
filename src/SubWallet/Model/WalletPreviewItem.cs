/*
 * Holds one label and value shown when previewing a wallet object, with a field type that marks
 * password values. It renders the pair as an HTML table row or as a bracketed text string.
 */
using System;
using System.Net;
using System.Text;

namespace Galvira.SubWallet.Model
{
    public class WalletPreviewItem
    {
        // Fields

        private string m_sLabel;
        private string m_sValue;
        /// <summary>
        /// The first two constructors leave this at the enum's default value.
        /// </summary>
        private WalletFieldType m_nType;

        // Interface

        public WalletPreviewItem()
        {
        }
        public WalletPreviewItem(string sLabel, string sValue)
        {
            m_sLabel = sLabel;
            m_sValue = sValue;
        }
        public WalletPreviewItem(string sLabel, string sValue, WalletFieldType nType)
        {
            m_sLabel = sLabel;
            m_sValue = sValue;
            m_nType = nType;
        }

        public string Label
        {
            get
            {
                // Null is returned as empty, so callers and the HTML writer never get null.
                if (m_sLabel == null)
                {
                    return string.Empty;
                }
                else
                {
                    return m_sLabel;
                }
            }
            set
            {
                m_sLabel = value;
            }
        }

        public string Value
        {
            get
            {
                if (m_sValue == null)
                {
                    return string.Empty;
                }
                else
                {
                    return m_sValue;
                }
            }
            set
            {
                m_sValue = value;
            }
        }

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
        /// Label and value are HTML-encoded, and a Password type adds class "password" to the cell.
        /// For example, label "a&lt;b" and value "x" give
        /// &lt;tr&gt;&lt;th&gt;a&amp;lt;b&lt;/th&gt;&lt;td&gt;x&lt;/td&gt;&lt;/tr&gt;.
        /// </summary>
        public string ToHtmlTableRow()
        {
            StringBuilder sbRow = new StringBuilder();
            sbRow.Append("<tr><th>");
            sbRow.Append(WebUtility.HtmlEncode(Label));
            sbRow.Append("</th>");
            if (m_nType == WalletFieldType.Password)
            {
                sbRow.Append("<td class=\"password\">");
            }
            else
            {
                sbRow.Append("<td>");
            }
            sbRow.Append(WebUtility.HtmlEncode(Value));
            sbRow.Append("</td></tr>");
            return sbRow.ToString();
        }

        public override string ToString()
        {
            // Unlike ToHtmlTableRow, no encoding is applied. For example, label "User" and value
            // "bob" give [User=bob].
            return "[" + this.Label + "=" + this.Value + "]";
        }
    }
}
