using System;
using System.Collections.Generic;
using talnoza.Data.DataModel;

namespace talnoza.API.DB
{
    public class Record : Dictionary<string, object>, IRecord
    {
        public Record() { }

        /// <summary>
        /// Pares nombre, valor: new Record("sys_pk", 5, "nombre", "Juan").
        /// </summary>
        public Record(params object[] keyValues)
        {
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                this[Convert.ToString(keyValues[i])] = keyValues[i + 1];
            }
        }

        public void AddFrom(IDictionary<string, object> d)
        {
            foreach (var kv in d)
            {
                this[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Los campos de sistema que la entidad ya tiene reciben el valor; los demás se agregan con
        /// el tipo de su valor (texto si es nulo).
        /// </summary>
        public Entity ToEntity(string entityName)
        {
            Entity e = new Entity(entityName);
            foreach (var kv in this)
            {
                IField f = e[kv.Key];
                if (f == null)
                {
                    f = e.addField(TipoDe(kv.Value), kv.Key, false, false, false);
                }
                f.setValue(kv.Value);
            }
            return e;
        }

        static fieldTypes TipoDe(object v)
        {
            if (v is bool) return fieldTypes.LOGIC;
            if (v is DateTime) return fieldTypes.DATE;
            if (v is decimal || v is double || v is float) return fieldTypes.DECIMAL;
            if (v is int || v is long || v is short || v is byte || v is uint || v is ushort || v is sbyte || v is ulong) return fieldTypes.INTEGER;
            return fieldTypes.TEXT;
        }
    }
}
