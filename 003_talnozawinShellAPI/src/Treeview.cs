/*
 * A WinForms TreeView that builds a hierarchy from flat records, either fetched from a named
 * service or handed to Fill. Each rebuild restores the default top-level nodes, loads the rows,
 * and places each one: FindNodeType picks the first matching TreeNodeType, and the row is attached
 * under an earlier node whose type-name-plus-key string equals the row's parent name plus
 * reference value, or at the root otherwise. KeyDictionary maps that string to every placed node
 * and is rebuilt before each fill, so a parent row must come before its children. Loading fires
 * true and false around the work, and errors end in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Event data for Loading: Performing is true when a rebuild starts and false when it ends,
    /// including after an error.
    /// </summary>
    public class LoadingEvent : EventArgs
    {
        public bool Performing { get; set; }

        public LoadingEvent()
        {

        }

        public LoadingEvent(bool status)
        {
            this.Performing = status;
        }
    }
    public class Treeview : TreeView, IRowsViewControl
    {
        /// <summary>
        /// Re-added at the root on each rebuild with their children cleared first, so data rows
        /// never pile up under them across refreshes.
        /// </summary>
        private List<TreeNode> _DefaultNodes = new List<TreeNode>();
        private List<TreeNodeType> _NodeTypes = new List<TreeNodeType>();

        public event EventHandler<EventArgs> Refreshed;
        public event EventHandler<OnGetDataEvent> Preparing;

        public void OnRefreshed()
        {
            if (Refreshed != null)
            {
                Refreshed(this, new EventArgs());
            }
        }

        //IRowsViewControl
        public List<Object> ColumnsLayout
        {
            // A tree has no column layout, so this is always null.
            get { return null; }
        }
        public string FieldList { get; set; }

        public List<TreeNode> DefaultNodes
        {
            get { return _DefaultNodes; }
        }
        public List<TreeNodeType> NodeTypes
        {
            get { return _NodeTypes; }
        }

        private Parameters _FixedParameters = new Parameters();
        public Parameters FixedParameters { get { return _FixedParameters; } }
        /// <summary>
        /// Image indexes used for rows that no TreeNodeType matches.
        /// </summary>
        public int UnknowNodeImage { get; set; }
        public int UnknowNodeSelectedImage { get; set; }

        public event EventHandler<LoadingEvent> Loading;

        /// <summary>
        /// Refreshes with an empty search text.
        /// </summary>
        public void RefreshData()
        {
            RefreshData("");
        }

        private void Wait(bool status)
        {
            if (Loading != null)
            {
                Loading(this, new LoadingEvent(status));
            }
        }

        public void RefreshData(string searchText)
        {
            try
            {                
                Wait(true);


                // Clearing first detaches the default nodes from the tree so they can be added
                // again below.
                this.Nodes.Clear();

                foreach (TreeNode node in _DefaultNodes)
                {
                    node.Nodes.Clear();
                    this.Nodes.Add(node);
                }

                Parameters p = new Parameters();
                // Fixed parameters are copied into a fresh set each time, so the search parameter
                // never accumulates in FixedParameters across refreshes.
                if (FixedParameters != null)
                {
                    foreach (KeyValuePair<string, object> kvp in FixedParameters)
                    {
                        p.add(kvp.Key, kvp.Value);
                    }
                }

                // The search value is sent only when a parameter name is configured, and then even
                // when searchText is empty.
                if (!string.IsNullOrWhiteSpace(SearchParameterName))
                {
                    p.add(SearchParameterName, searchText);
                }


                // A null ServiceProvider or a non-table result throws here and ends in the message
                // box below, with Loading reset to false.
                System.Data.DataTable table = (System.Data.DataTable)ServiceProvider.Get(ServiceName,p,talnoza.Services.ResultType.table);
                OnGetDataEvent evt = new OnGetDataEvent();
                evt.Table = table;

                // Handlers may replace or filter evt.Table before nodes are built; setting it to
                // null leaves only the default nodes.
                if (Preparing != null)
                {
                    Preparing(this, evt);
                }


                // With no rows the tree holds only the default nodes, yet Refreshed still fires.
                if (evt.Table != null && evt.Table.Rows.Count > 0)
                {
                    fill(evt.Table);
                }

                Wait(false);

                OnRefreshed();
            }catch(Exception ex)
            {
                Wait(false);
                MessageBox.Show(ex.Message);
            }
        }

        

        /// <summary>
        /// Indexes a node and its descendants under TypeName plus KeyValue; for example type
        /// "Folder" and key 7 give "Folder7". A node without a TreeNodeTagInfo tag is skipped
        /// together with its whole subtree.
        /// </summary>
        private void fillDic(Dictionary<string, TreeNode> dic, TreeNode n)
        {
            if(n.Tag != null && n.Tag is TreeNodeTagInfo)
            {
                TreeNodeTagInfo t = (TreeNodeTagInfo)n.Tag;
                dic[t.TypeName + Convert.ToString(t.KeyValue)] = n;
                foreach (TreeNode c in n.Nodes)
                {
                    fillDic(dic, c);
                }
            }
        }

        /// <summary>
        /// Falls back to the record's ToString() when TextField is blank, missing from the record,
        /// or holds null.
        /// </summary>
        private string nodeText(TreeNodeType t,IDictionary<string, object> rec)
        {
            if (string.IsNullOrWhiteSpace(t.TextField))
            {
                return rec.ToString();
            }

            if(rec.ContainsKey(t.TextField) && rec[t.TextField] != null)
            {
                return rec[t.TextField].ToString();

            }
            return rec.ToString();
        }

        /// <summary>
        /// A null key makes the lookup string just the type name (Convert.ToString(null) is ""), so
        /// keyless nodes of one type overwrite each other in KeyDictionary and the last one wins.
        /// </summary>
        private object nodeKey(TreeNodeType t, IDictionary<string, object> rec)
        {
            if (string.IsNullOrWhiteSpace(t.KeyField))
            {
                return null;
            }

            if (rec.ContainsKey(t.KeyField))
            {
                return rec[t.KeyField];
            }

            return null;
        }

        /// <summary>
        /// Rows no TreeNodeType matches go to the root with the unknown-node images and are not
        /// entered in the dictionary, so they can never become parents.
        /// </summary>
        private void fillNode(Dictionary<string, TreeNode> dic, IDictionary<string, object> rec)
        {
            TreeNodeType tipo = FindNodeType(rec);
            if (tipo == null)
            {
                TreeNode t = new TreeNode(rec.ToString(), UnknowNodeImage, UnknowNodeSelectedImage);
                t.Tag = new TreeNodeTagInfo("",rec);
                this.Nodes.Add(t);
                return;
            }


            // ParentName is the default parent; when ParentNameField is set and present in the
            // record, that field's value replaces it and must be a string or null, otherwise the
            // cast throws.
            string parent = "";
            if (string.IsNullOrWhiteSpace(tipo.ParentNameField))
            {
                parent = tipo.ParentName;
            }
            else
            {
                parent = tipo.ParentName;
                if (rec.ContainsKey(tipo.ParentNameField))
                {
                    parent = (string)rec[tipo.ParentNameField];
                }
            }

            // Example: parent "Folder" and a ReferenceField value of 7 give "Folder7"; if a node
            // was stored under that key the row becomes its child, otherwise it goes to the root.
            // A blank parent or a blank, missing or null reference also sends the row to the root.
            if (!string.IsNullOrWhiteSpace(parent))
            {
                if (!string.IsNullOrWhiteSpace(tipo.ReferenceField))
                {
                    if (rec.ContainsKey(tipo.ReferenceField))
                    {
                        if (rec[tipo.ReferenceField] != null)
                        {
                            string refer = parent + rec[tipo.ReferenceField].ToString();
                            if (dic.ContainsKey(refer))
                            {
                                AddNode(dic, tipo, rec, dic[refer].Nodes);
                            }
                            else
                            {
                                AddNode(dic, tipo, rec, this.Nodes);
                            }
                        }
                        else
                        {
                            AddNode(dic, tipo, rec, this.Nodes);
                        }
                    }
                    else
                    {
                        AddNode(dic, tipo, rec, this.Nodes);
                    }
                }
                else
                {
                    AddNode(dic, tipo, rec, this.Nodes);
                }
            }
            else
            {
                AddNode(dic, tipo, rec, this.Nodes);
            }
            
        }

        /// <summary>
        /// Lookup from type name plus key to node, left filled after each rebuild so callers can
        /// find nodes by key.
        /// </summary>
        private Dictionary<string,TreeNode> _dic = new Dictionary<string,TreeNode>();
        public Dictionary<string,TreeNode> KeyDictionary { get { return _dic; } }

        /// <summary>
        /// Seeds the dictionary with the restored default nodes, so rows can attach under a default
        /// node whose tag matches.
        /// </summary>
        private void initDic()
        {
            KeyDictionary.Clear();
            foreach (TreeNode n in this.Nodes)
            {
                fillDic(KeyDictionary, n);
            }
        }

        /// <summary>
        /// Rows are placed in table order; a child row that comes before its parent lands at the
        /// root and is not moved later.
        /// </summary>
        private void fill(System.Data.DataTable t)
        {
            initDic();
            foreach (System.Data.DataRow r in t.Rows)
            {
                Record rec = new Record();
                // FieldList is passed on to control how each row becomes a Record.
                DataServices.RowToDictionary(r, rec, FieldList);

                fillNode(KeyDictionary, rec);
            }
        }

        /// <summary>
        /// Same rebuild as RefreshData but from caller-supplied rows; Preparing and Refreshed are
        /// not raised here.
        /// </summary>
        public void Fill(System.Collections.IEnumerable rows)
        {
            try
            {                
                Wait(true);
                this.Nodes.Clear();
                foreach (TreeNode node in _DefaultNodes)
                {
                    node.Nodes.Clear();
                    this.Nodes.Add(node);
                }

                initDic();
                foreach (object obj in rows)
                {
                    // Elements that are not string-keyed dictionaries are skipped without notice.
                    if (obj is IDictionary<string, object>)
                    {
                        IDictionary<string, object> rec = (IDictionary<string, object>)obj;
                        fillNode(KeyDictionary, rec);
                    }
                }
                Wait(false);
            }
            catch (Exception ex)
            {
                Wait(false);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The new node is stored in the dictionary before it joins the collection, so any later
        /// row can use it as its parent.
        /// </summary>
        private void AddNode(Dictionary<string,TreeNode> dic,TreeNodeType tipo, IDictionary<string, object> rec, TreeNodeCollection col)
        {
            TreeNode t = new TreeNode(nodeText(tipo, rec), tipo.ImageIndex, tipo.SelectedImageIndex);
            // The tag's constructor records the record's CLR type name, which the next line
            // replaces with the node type's Name so lookup keys use the configured type name.
            t.Tag = new TreeNodeTagInfo( nodeKey(tipo, rec),rec);             
            ((TreeNodeTagInfo)t.Tag).TypeName = tipo.Name;
            dic[((TreeNodeTagInfo)t.Tag).TypeName + Convert.ToString(((TreeNodeTagInfo)t.Tag).KeyValue) ] = t;
            col.Add(t);
        }

        /// <summary>
        /// First match in NodeTypes order wins; null means no type matched.
        /// </summary>
        private TreeNodeType FindNodeType(object obj)
        {
            foreach (TreeNodeType tipo in this.NodeTypes)
            {
                bool equals = true;
                // The runtime type must equal IfThisType exactly; a derived type does not match,
                // while a null IfThisType accepts any type.
                if (tipo.IfThisType != null && tipo.IfThisType != obj.GetType())
                {
                    equals = false;
                }
                if (equals && obj is IDictionary<string, object>)
                {
                    IDictionary<string, object> rec = (IDictionary<string, object>)obj;
                    // The field value is compared with Equals, so boxed values must share a type:
                    // an int 1 does not equal a long 1.
                    if (rec.ContainsKey(tipo.FieldType))
                    {
                        equals = rec[tipo.FieldType].Equals(tipo.ValueType);
                    }
                    else
                    {
                        equals = false;
                    }                    
                }
                else
                {
                    equals = false;
                }
                if (equals)
                {
                    return tipo;
                }
            }
            return null;
        }

        public string SearchParameterName { get; set; }
        /// <summary>
        /// Record of the selected node, or null when nothing is selected or the node has no
        /// TreeNodeTagInfo tag, as with default nodes.
        /// </summary>
        public IDictionary<string, object> SelectedRow
        {
            get
            {
                if (SelectedNode == null) { return null; }
                if (SelectedNode.Tag is TreeNodeTagInfo)
                {
                    return ((TreeNodeTagInfo)SelectedNode.Tag).Data;
                }                
                return null;
            }
        }

        public string ServiceName { get; set; }
        public IServices ServiceProvider { get; set; }
    }
}
