/*
 * Two helpers for System.Xml nodes: XmlToString renders a node and its subtree as indented text,
 * and NextSibling walks forward to the next element with the same local name.
 */
using System;
using System.Xml;
using System.IO;

namespace Galvira.Util
{
    static class XmlUtil
    {
        public static string XmlToString(XmlNode aXmlNode)
        {
            StringWriter aStringWriter = new StringWriter();
            XmlTextWriter aXmlTextWriter = new XmlTextWriter(aStringWriter);

            // Output is indented with 4 spaces. The writer is flushed and closed before reading,
            // so all buffered text reaches the StringWriter, whose ToString still works after
            // Close.
            aXmlTextWriter.Formatting = System.Xml.Formatting.Indented;
            aXmlTextWriter.Indentation = 4;
            aXmlTextWriter.IndentChar = ' ';

            aXmlNode.WriteTo(aXmlTextWriter);

            aXmlTextWriter.Flush();
            aXmlTextWriter.Close();
            aStringWriter.Close();

            return aStringWriter.ToString();
        }

        /// <summary>
        /// Compares the LocalName of <i>xmlElement</i> with the NextSibling recursively and
        /// returns the next Sibling with the same LocalName. If the NextSibling has a different
        /// LocalName <i>null</i> is returned.
        /// </summary>
        public static XmlElement NextSibling(XmlElement xmlElement)
        {
            if (xmlElement == null)
            {
                // A null argument throws ArgumentNullException without a parameter name.
                throw new ArgumentNullException();
            }
            XmlNode aNextSibling = xmlElement.NextSibling;
            // Skips sibling nodes that are not elements, such as whitespace, text or comments, and
            // stops at the first element. That element is returned only if its LocalName matches,
            // which ignores namespace and prefix; otherwise the result is null. Example: for
            // siblings a, a comment, a, the second a is returned; for a, b, a, the result is null
            // because b stops the walk.
            while (true)
            {
                if (aNextSibling == null)
                {
                    xmlElement = null;
                    break;
                }
                if (aNextSibling.NodeType == XmlNodeType.Element)
                {
                    if (aNextSibling.LocalName == xmlElement.LocalName)
                    {
                        xmlElement = (XmlElement)aNextSibling;
                    }
                    else
                    {
                        xmlElement = null;
                    }
                    break;
                }
                aNextSibling = aNextSibling.NextSibling;
            }

            return xmlElement;
        }
    }
}
