/*
 * Converts single values, parameter lists and DataTables into plain dictionary, list and string
 * shapes, and back again, so they can cross to the server and be rebuilt with their .NET types. A
 * value travels as a type name plus invariant text. Parameters travel as an ordered list of
 * name/value pairs that wrap those values. A table travels as XML carrying its own schema. Each
 * Encode method is paired with a Decode method that reads exactly the shape its partner writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using talnoza.Data.DataAccess;

namespace talnoza.Services
{
    /// <summary>
    /// Forma en que viajan parámetros, valores y tablas entre RemoteServices y el servidor:
    /// un valor es {"t": tipo .NET, "v": texto invariante}; una tabla, su XML con esquema.
    /// </summary>
    internal static class RemoteWire
    {
        /// <summary>
        /// Null and DBNull both become null. Otherwise, for example, the double 3.5 becomes {"t":
        /// "System.Double", "v": "3.5"}. A DateTime uses the round-trip "o" format so its Kind and
        /// fractional seconds survive.
        /// </summary>
        internal static object EncodeValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["t"] = value.GetType().FullName;
            d["v"] = value is DateTime
                ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            return d;
        }

        internal static object DecodeValue(object encoded)
        {
            // Anything that is not a dictionary, including null, comes back unchanged. A
            // dictionary lacking "t" or "v" throws.
            IDictionary<string, object> d = encoded as IDictionary<string, object>;
            if (d == null)
                return encoded;
            // A type name that Type.GetType cannot resolve falls back to string, so the value
            // arrives as its plain text.
            Type t = Type.GetType(Convert.ToString(d["t"])) ?? typeof(string);
            string v = Convert.ToString(d["v"], CultureInfo.InvariantCulture);
            if (t == typeof(DateTime))
                return DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // Guid needs its own branch because Convert.ChangeType only handles IConvertible
            // types.
            if (t == typeof(Guid))
                return new Guid(v);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        internal static List<object> EncodeParameters(Parameters p)
        {
            List<object> l = new List<object>();
            if (p == null)
                return l;
            foreach (KeyValuePair<string, object> kv in p)
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["n"] = kv.Key;
                d["v"] = EncodeValue(kv.Value);
                l.Add(d);
            }
            return l;
        }

        internal static Parameters DecodeParameters(object encoded)
        {
            Parameters p = new Parameters();
            System.Collections.IEnumerable l = encoded as System.Collections.IEnumerable;
            if (l == null)
                return p;
            foreach (object o in l)
            {
                IDictionary<string, object> d = o as IDictionary<string, object>;
                if (d != null)
                    p.add(Convert.ToString(d["n"]), DecodeValue(d["v"]));
            }
            return p;
        }

        internal static string EncodeTable(DataTable table)
        {
            // WriteXml refuses a table with no name, so one is set here. This renames the caller's
            // table itself.
            if (string.IsNullOrEmpty(table.TableName))
                table.TableName = "tabla";
            using (StringWriter sw = new StringWriter())
            {
                table.WriteXml(sw, XmlWriteMode.WriteSchema);
                return sw.ToString();
            }
        }

        internal static DataTable DecodeTable(string xml)
        {
            DataTable table = new DataTable();
            using (StringReader sr = new StringReader(xml))
                table.ReadXml(sr);
            return table;
        }
    }
}
