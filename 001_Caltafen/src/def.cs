/*
 * Stores a macro definition: its name, an ordered list of argument names that is created empty and
 * cannot be replaced, and a body text in Element.
 */
using System.Collections.Generic;

namespace Caltafen
{
    /// <summary>
    /// Statement definne para macros del script - capacidad en desarrollo
    /// </summary>
    public class def
    {
        public string Name { get; set; }
        private List<defArg> _Args;
        public List<defArg> Arguments
        {
            get
            {
                return _Args;
            }
        }
        public def(string name)
        {
            this.Name = name;
            this._Args = new List<defArg>();
        }
        public string Element { get; set; }
    }

    public class defArg
    {
        public string Name { get; set; }
    }
}
