/*
 * Holds an action's success flag, message and payload, and builds their JSON text by hand.
 * ToString writes a fixed three-key object and passes Message and Data to WriteJson. WriteJson
 * picks the output form from the runtime type and recurses into table rows, dictionary entries and
 * sequence items, carrying the optional converter down. Every string, key and column name goes
 * through WriteString for escaping.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Text;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Resultado de una acción: éxito, mensaje y datos. Su texto es JSON:
    /// {"Success":true,"Message":"...","Data":...}.
    /// </summary>
    public class ActionResult
    {
        public ActionResult() { }

        /// <summary>
        /// Data is optional; left as null, ToString writes it as "Data":null.
        /// </summary>
        public ActionResult(bool success, string message, object data = null)
        {
            Success = success;
            Message = message;
            Data = data;
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }

        /// <summary>
        /// Example: new ActionResult(true, "ok") gives {"Success":true,"Message":"ok","Data":null}.
        /// No converter is passed, so values outside the handled types are written as their quoted
        /// ToString text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"Success\":").Append(Success ? "true" : "false");
            sb.Append(",\"Message\":");
            WriteJson(sb, Message);
            sb.Append(",\"Data\":");
            WriteJson(sb, Data);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Escribe un valor como JSON: nulos, texto, números, lógicos, fechas (ISO 8601), tablas (arreglo
        /// de objetos por fila), diccionarios (objeto) y colecciones (arreglo). Si se da <paramref name="convert"/>,
        /// cada valor pasa antes por él (así se escriben valores que no son de esta lista).
        /// </summary>
        public static void WriteJson(StringBuilder sb, object value, Func<object, object> convert = null)
        {
            // The converter runs before any type check and at every nesting level, including table
            // cells and list items, so it can swap an unsupported value for one this method
            // handles. Dictionary keys and column names do not pass through it.
            if (convert != null) value = convert(value);
            // DBNull.Value, which table cells hold for SQL NULL, is written as JSON null, just
            // like a null reference.
            if (value == null || value == DBNull.Value) { sb.Append("null"); return; }
            // Strings are handled here because they would otherwise reach the IEnumerable branch
            // below and be written as an array of characters.
            if (value is string || value is char || value is Guid) { WriteString(sb, value.ToString()); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            // The format has no fraction and no time zone, so milliseconds and the DateTime kind
            // are not in the text.
            if (value is DateTime) { WriteString(sb, ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)); return; }
            // Enums are written as their name text, not their number.
            if (value is Enum) { WriteString(sb, value.ToString()); return; }
            // Numbers use the invariant culture, so the decimal separator is always a point,
            // whatever the thread's culture.
            if (value is IFormattable && (value is int || value is long || value is short || value is byte || value is sbyte
                || value is uint || value is ulong || value is ushort || value is decimal || value is double || value is float))
            {
                sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)); return;
            }
            // Each row becomes an object keyed by column name, and rows keep their table order.
            DataTable table = value as DataTable;
            if (table != null)
            {
                sb.Append('[');
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    if (r > 0) sb.Append(',');
                    sb.Append('{');
                    for (int c = 0; c < table.Columns.Count; c++)
                    {
                        if (c > 0) sb.Append(',');
                        WriteString(sb, table.Columns[c].ColumnName);
                        sb.Append(':');
                        WriteJson(sb, table.Rows[r][c], convert);
                    }
                    sb.Append('}');
                }
                sb.Append(']');
                return;
            }
            // Dictionaries are checked before the general IEnumerable case because IDictionary is
            // enumerable too. Keys become invariant-culture strings.
            IDictionary dic = value as IDictionary;
            if (dic != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dic)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    WriteJson(sb, e.Value, convert);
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
                    WriteJson(sb, o, convert);
                }
                sb.Append(']');
                return;
            }
            // Any remaining object is written as its ToString text in quotes.
            WriteString(sb, value.ToString());
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
