using System;
using System.Collections.Generic;
using System.Xml;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Diccionario de consultas con nombre. Un archivo de diccionario es un XML:
    /// <code>
    /// &lt;SQLDictionary engine="MY_SQL"&gt;
    ///   &lt;query id="sys_..."&gt;SELECT ... WHERE x=@Param&lt;/query&gt;
    /// &lt;/SQLDictionary&gt;
    /// </code>
    /// Los valores se pasan como parámetros (@Nombre) con <see cref="Parameters"/>.
    /// </summary>
    public class SqlDictionary
    {
        private readonly Dictionary<string, string> queries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Número de consultas del diccionario.
        /// </summary>
        public int count
        {
            get { return queries.Count; }
        }

        /// <summary>
        /// Agrega (o reemplaza) una consulta.
        /// </summary>
        public void add(string id, string sql)
        {
            queries[id] = sql;
        }

        public bool contains(string id)
        {
            return id != null && queries.ContainsKey(id);
        }

        /// <summary>
        /// Texto SQL de la consulta, null si no existe.
        /// </summary>
        public string this[string id]
        {
            get
            {
                string sql;
                return (id != null && queries.TryGetValue(id, out sql)) ? sql : null;
            }
        }

        /// <summary>
        /// Agrega las consultas de un archivo de diccionario, o del texto XML de uno (el que guarda DicDB);
        /// las de igual id se reemplazan.
        /// </summary>
        /// <returns>false si el archivo no se pudo leer.</returns>
        public bool sqlAddDictionary(string file)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                if (file.TrimStart().StartsWith("<")) doc.LoadXml(file); else doc.Load(file);
                foreach (XmlNode node in doc.DocumentElement.SelectNodes("query"))
                {
                    XmlAttribute id = node.Attributes["id"];
                    if (id != null && !string.IsNullOrWhiteSpace(id.Value))
                        queries[id.Value.Trim()] = node.InnerText.Trim();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
