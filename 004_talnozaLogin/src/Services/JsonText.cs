using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;

namespace talnoza.Services
{
    /// <summary>
    /// Texto JSON de los servicios: tablas como arreglo de objetos por fila, fechas ISO 8601,
    /// entidades como objeto con "sys_type" (nombre de la entidad) y sus campos.
    /// </summary>
    internal static class JsonText
    {
        internal const string TypeKey = "sys_type";

        internal static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        internal static void Write(StringBuilder sb, object value)
        {
            if (value == null || value == DBNull.Value) { sb.Append("null"); return; }
            if (value is string || value is char || value is Guid) { WriteString(sb, value.ToString()); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            if (value is DateTime) { WriteString(sb, ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)); return; }
            if (value is Enum) { WriteString(sb, value.ToString()); return; }
            if (value is int || value is long || value is short || value is byte || value is sbyte || value is uint
                || value is ulong || value is ushort || value is decimal || value is double || value is float)
            {
                sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)); return;
            }
            Entity entity = value as Entity;
            if (entity != null) { Write(sb, ToDictionary(entity)); return; }
            DataTable table = value as DataTable;
            if (table != null)
            {
                sb.Append('[');
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    if (r > 0) sb.Append(',');
                    Write(sb, Row(table.Rows[r]));
                }
                sb.Append(']');
                return;
            }
            IDictionary dic = value as IDictionary;
            if (dic != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in dic)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o);
                }
                sb.Append(']');
                return;
            }
            WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static Dictionary<string, object> Row(DataRow row)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (DataColumn c in row.Table.Columns)
                d[c.ColumnName] = row[c];
            return d;
        }

        /// <summary>
        /// Objeto JSON leído del texto: Dictionary&lt;string, object&gt;, object[] y valores simples.
        /// </summary>
        internal static object Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            return js.DeserializeObject(json);
        }

        /// <summary>
        /// Parámetros de una consulta a partir de un objeto JSON plano {"nombre": valor, ...}.
        /// </summary>
        internal static Parameters ToParameters(string json)
        {
            Parameters p = new Parameters();
            IDictionary<string, object> d = Parse(json) as IDictionary<string, object>;
            if (d != null)
                foreach (KeyValuePair<string, object> kv in d)
                    p.add(kv.Key, kv.Value);
            return p;
        }

        /// <summary>
        /// Campos de la entidad por nombre (los hijos como lista de objetos; las entidades ligadas
        /// por su llave).
        /// </summary>
        internal static Dictionary<string, object> ToDictionary(Entity e)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d[TypeKey] = e.name;
            foreach (IField f in e)
            {
                Childs ch = f as Childs;
                if (ch != null)
                {
                    List<object> items = new List<object>();
                    foreach (Entity c in ch)
                        items.Add(ToDictionary(c));
                    d[f.name] = items;
                }
                else
                    d[f.name] = f.getValue();
            }
            return d;
        }

        /// <summary>
        /// Asigna a la entidad los valores del objeto para los campos que ella tiene.
        /// </summary>
        internal static void Fill(Entity e, IDictionary<string, object> d)
        {
            foreach (KeyValuePair<string, object> kv in d)
            {
                if (kv.Key == TypeKey) continue;
                IField f = e[kv.Key];
                if (f == null) continue;
                Childs ch = f as Childs;
                if (ch != null)
                {
                    ch.clear();
                    IEnumerable items = kv.Value as IEnumerable;
                    if (items == null) continue;
                    foreach (object o in items)
                    {
                        IDictionary<string, object> cd = o as IDictionary<string, object>;
                        if (cd == null) continue;
                        Entity c = ch.newChild();
                        if (c == null) continue;
                        Fill(c, cd);
                        ch.add(c);
                    }
                }
                else
                    f.setValue(kv.Value);
            }
        }
    }
}
