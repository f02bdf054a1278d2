/*
 * Holds a name, a description, a set of usings and an alias map. ToString returns the name, or ""
 * when it is null.
 */
using System.Collections.Generic;

namespace Caltafen
{
    class NameSpace
    {
        HashSet<string> _usings;
        Dictionary<string, string> _alias;

        public string name { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Created on first read, so callers never get null, and the HashSet drops duplicate
        /// entries.
        /// </summary>
        public HashSet<string> usings 
        {
            get 
            {
                if (_usings == null) _usings = new HashSet<string>();
                return _usings;
            }
        }
        public IDictionary<string, string> alias
        {
            get
            {
                if (_alias == null) _alias = new Dictionary<string, string>();
                return _alias;
            }
        }

        public override string ToString()
        {
            return name ?? "";
        }
    }
}
