using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Motor de datos: nombre, ajustes de conexión (&lt;Engine&gt;&lt;Host/&gt;&lt;Port/&gt;&lt;UserName/&gt;&lt;Password/&gt;&lt;DefaultSchema/&gt;&lt;/Engine&gt;)
    /// y diccionario SQL de consultas con nombre. Los ensamblados adaptadores descienden de esta clase.
    /// </summary>
    public abstract class Engine
    {
        /// <summary>
        /// Ajustes en el orden en que se leyeron, clave = nombre del elemento.
        /// </summary>
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// Crea el motor; si sqlDictionaryFile es un archivo existente se cargan sus consultas.
        /// </summary>
        /// <param name="sqlDictionaryFile">Ruta del diccionario SQL (vacío = sin diccionario).</param>
        protected Engine(string sqlDictionaryFile)
        {
            SQLdictionary = new SqlDictionary();
            if (!string.IsNullOrEmpty(sqlDictionaryFile) && File.Exists(sqlDictionaryFile))
            {
                SQLdictionary.sqlAddDictionary(sqlDictionaryFile);
            }
        }

        /// <summary>
        /// Tipo de motor (p.ej. "MY_SQL"), el que registra AdaptersManager.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Diccionario de consultas con nombre de este motor.
        /// </summary>
        public SqlDictionary SQLdictionary { get; private set; }

        public string Host
        {
            get { return Get("Host"); }
            set { properties["Host"] = value; }
        }

        public string Port
        {
            get { return Get("Port"); }
            set { properties["Port"] = value; }
        }

        public string UserName
        {
            get { return Get("UserName"); }
            set { properties["UserName"] = value; }
        }

        public string Password
        {
            get { return Get("Password"); }
            set { properties["Password"] = value; }
        }

        /// <summary>
        /// Esquema (base de datos) que se selecciona por defecto.
        /// </summary>
        public string DefaultSchema
        {
            get { return Get("DefaultSchema"); }
            set { properties["DefaultSchema"] = value; }
        }

        /// <summary>
        /// Valor de un ajuste, vacío si no existe.
        /// </summary>
        public string Get(string key)
        {
            string v;
            return properties.TryGetValue(key, out v) ? (v ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Lee los ajustes de un XML &lt;Engine&gt;...&lt;/Engine&gt;; cada elemento hijo es un ajuste.
        /// </summary>
        public virtual void SetProperties(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            properties.Clear();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                    properties[node.Name] = node.InnerText;
            }
        }

        /// <summary>
        /// Devuelve los ajustes como XML &lt;Engine&gt;...&lt;/Engine&gt;.
        /// </summary>
        public virtual string GetProperties()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings ws = new XmlWriterSettings();
            ws.OmitXmlDeclaration = true;
            ws.Indent = true;
            using (XmlWriter w = XmlWriter.Create(sb, ws))
            {
                w.WriteStartElement("Engine");
                foreach (KeyValuePair<string, string> p in properties)
                {
                    w.WriteElementString(p.Key, p.Value ?? string.Empty);
                }
                w.WriteEndElement();
            }
            return sb.ToString();
        }
    }
}
