using System;
using System.Net;
using System.Text;

namespace Galvira.SubWallet.Model
{
    public class WalletPreviewItem
    {
        // Fields

        private string g_sLabel;
        private string g_sValue;
        private WalletFieldType g_nType;

        // Interface

        public WalletPreviewItem()
        {
        }
        public WalletPreviewItem(string sLabel, string sValue)
        {
            g_sLabel = sLabel;
            g_sValue = sValue;
        }
        public WalletPreviewItem(string sLabel, string sValue, WalletFieldType nType)
        {
            g_sLabel = sLabel;
            g_sValue = sValue;
            g_nType = nType;
        }

        public string Label
        {
            get
            {
                if (g_sLabel == null)
                {
                    return string.Empty;
                }
                else
                {
                    return g_sLabel;
                }
            }
            set
            {
                g_sLabel = value;
            }
        }

        public string Value
        {
            get
            {
                if (g_sValue == null)
                {
                    return string.Empty;
                }
                else
                {
                    return g_sValue;
                }
            }
            set
            {
                g_sValue = value;
            }
        }

        public WalletFieldType Type
        {
            get
            {
                return g_nType;
            }
            set
            {
                g_nType = value;
            }
        }

        public string ToHtmlTableRow()
        {
            StringBuilder sbRow = new StringBuilder();
            sbRow.Append("<tr><th>");
            sbRow.Append(WebUtility.HtmlEncode(Label));
            sbRow.Append("</th>");
            if (g_nType == WalletFieldType.Password)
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
            return "[" + this.Label + "=" + this.Value + "]";
        }
    }
}
