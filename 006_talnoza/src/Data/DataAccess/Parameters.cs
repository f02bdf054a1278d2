using System;
using System.Collections;
using System.Collections.Generic;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Valores que se pasan a una consulta con nombre; cada nombre corresponde a un @nombre del SQL.
    /// Se recorre como pares nombre/valor en el orden en que se agregaron.
    /// </summary>
    public class Parameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>();

        public void add(string name, object value)
        {
            items.Add(new KeyValuePair<string, object>(name, value));
        }

        public void clear()
        {
            items.Clear();
        }

        public int count
        {
            get { return items.Count; }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
