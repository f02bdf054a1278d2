/*
 * A string-to-string map that round-trips a flat XML element: Load reads each child of the root as
 * a key with its text, and getXML writes entries back the same way. frmProc uses it to edit engine
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace talnoza.Connections
{
    public class ElementsDic : Dictionary<string, string>
    {
        public string Get(string key)
        {
            // A missing key yields an empty string, so callers can compare without checking first.
            if (!ContainsKey(key)) return string.Empty;
            return this[key];
        }

        public static ElementsDic Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            ElementsDic dic = new ElementsDic();
            try
            {
                doc.LoadXml(xml);
                // Only direct children are read. A repeated element name keeps the last value, and
                // a parse error returns whatever was read so far.
                foreach (XmlNode item in doc.DocumentElement.ChildNodes)
                {
                    dic[item.Name] = item.InnerText;
                }
            }
            catch (Exception)
            {

            }
            return dic;
        }

        /// <summary>
        /// Values are written with "&amp;", "&lt;" and "&gt;" escaped so Load can parse them back;
        /// null values are skipped.
        /// </summary>
        public string getXML(string documentElementName, bool withXmlTag = true)
        {
            StringBuilder sb = new StringBuilder();
            if (withXmlTag) sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // Keys are written unescaped as element names.
            sb.AppendLine("\t<" + documentElementName + ">");
            foreach (var item in this)
            {
                if (item.Value != null) sb.AppendLine("\t\t<" + item.Key + ">" + item.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</" + item.Key + ">");
            }
            sb.AppendLine("\t</" + documentElementName + ">");
            return sb.ToString();
        }
    }
}
