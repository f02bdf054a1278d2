using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Caltafen.Serialize
{
    /// <summary>
    /// Texto JSON de registros (diccionarios), listas y valores. Cualquier otro objeto (por ejemplo
    /// un certificado) se escribe como la cadena de su ToString().
    /// </summary>
    public static class JSON
    {
        public static string To(object obj)
        {
            StringBuilder sb = new StringBuilder();
            escribir(sb, obj);
            return sb.ToString();
        }

        private static void escribir(StringBuilder sb, object obj)
        {
            // Branch order matters: DBNull is written like null, and DateTime drops milliseconds
            // and kind. String and IDictionary are tested before IEnumerable because both are
            // enumerable and would otherwise be written as arrays.
            if (obj == null || obj is DBNull)
                sb.Append("null");
            else if (obj is bool)
                sb.Append((bool)obj ? "true" : "false");
            else if (obj is DateTime)
                cadena(sb, ((DateTime)obj).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            else if (BuildInFunctions.TypeOfObject(obj) == 2)
                sb.Append(Convert.ToString(obj, CultureInfo.InvariantCulture));
            else if (obj is string)
                cadena(sb, (string)obj);
            else if (obj is IDictionary)
            {
                sb.Append('{');
                bool primero = true;
                foreach (DictionaryEntry par in (IDictionary)obj)
                {
                    if (!primero) sb.Append(',');
                    primero = false;
                    // Keys are written with the invariant culture, so a key 1.5 becomes "1.5"
                    // whatever the thread culture.
                    cadena(sb, Convert.ToString(par.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    escribir(sb, par.Value);
                }
                sb.Append('}');
            }
            else if (obj is IEnumerable)
            {
                sb.Append('[');
                bool primero = true;
                foreach (object item in (IEnumerable)obj)
                {
                    if (!primero) sb.Append(',');
                    primero = false;
                    escribir(sb, item);
                }
                sb.Append(']');
            }
            else
                cadena(sb, obj.ToString());
        }

        private static void cadena(StringBuilder sb, string s)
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
                        if (c < ' ')
                            sb.Append("\\u" + ((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
