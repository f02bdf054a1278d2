/*
 * Describes one kind of tree node: how Treeview recognises a record (runtime type plus a
 * field/value pair), which fields supply text, key and parent reference, and which images to show.
 */
using System;
using talnoza.API.DB;

namespace talnoza.winShellAPI
{
    public class TreeNodeType
    {
        private Type _iftype;
        /// <summary>
        /// Setting IfThisType also overwrites Name with the type's short name, so assign Name
        /// afterwards to keep a custom one.
        /// </summary>
        public Type IfThisType { get { return _iftype; } set { _iftype = value; this.Name = _iftype.Name; } }
        public string FieldType { get; set; }
        public object ValueType { get; set; }
        public int ImageIndex { get; set; }
        public int SelectedImageIndex { get; set; }
        public string TextField { get; set; }
        public string Name { get; set; }
        public string ParentNameField { get; set; }
        public string ParentName { get; set; }
        public string ReferenceField { get; set; }
        public string KeyField { get; set; }
    }
}
