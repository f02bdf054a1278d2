using System;
using System.Collections;
using System.Collections.Generic;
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
            ActionResult.WriteJson(sb, value, v => v is Entity ? ToDictionary((Entity)v) : v);
            return sb.ToString();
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
