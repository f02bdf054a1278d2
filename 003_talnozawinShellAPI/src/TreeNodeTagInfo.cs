/*
 * Tag object that Treeview attaches to its nodes, holding the node's key, its source record and
 * the type name used to build lookup keys.
 */
using System.Collections.Generic;

namespace talnoza.winShellAPI
{
    public class TreeNodeTagInfo
    {
        public TreeNodeTagInfo()
        {

        }

        public TreeNodeTagInfo(object keyValue, object obj)
        {
            // With a null obj the instance stays empty: TypeName, Data and KeyValue all remain
            // null, even when keyValue was given.
            if (obj == null)
            {
                return;
            }

            TypeName = obj.GetType().Name;
            // Data is set only when obj is a string-keyed dictionary; other objects still record
            // their CLR type name.
            if(obj is IDictionary<string, object>)
            {
                this.Data = (IDictionary<string, object>)obj;
            }
            
            this.KeyValue = keyValue;
        }

        public object KeyValue { get; set; }
        public IDictionary<string,object> Data { get; set; }

        public string TypeName { get; set; }
    }
}
