/*
 * Lets the user pick a reference row in the inherited selection dialog and builds a new detail
 * record from it. DefaultFields are applied first, then the incoming Record, then the foreign key
 * taken from the selected row, and the result replaces Record.
 */
using talnoza.API.DB;
using talnoza.Services;

namespace talnoza.winShellAPI
{
    public class DetailAdd<DetailRowType, ReferenceRowType> : SelectRowDialog<ReferenceRowType>, IDataDialog where DetailRowType : Record, new() where ReferenceRowType : Record, new()
    {
        public IRecord Record { get; set; }
        public ICRUDHandler DataHandler { get; set; }
        public IRecord DefaultFields { get; set; }
        public string ReferenceKeyField { get; set; }
        public string ForeignKeyField { get; set; }

        /// <summary>
        /// Hides the base ShowDialog and matches IDataDialog's parameterless signature; the base
        /// dialog opens with an empty search. Example: DefaultFields {qty:1}, Record {qty:null,
        /// price:5}, a selected row {id:7}, ReferenceKeyField "id" and ForeignKeyField "product_id"
        /// give {qty:1, price:5, product_id:7}.
        /// </summary>
        public new System.Windows.Forms.DialogResult ShowDialog()
        {
            if (base.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DetailRowType o = new DetailRowType();
                if (DefaultFields != null)
                {
                    foreach (var kv in DefaultFields)
                    {
                        // Null values are skipped so they never overwrite an earlier layer.
                        if (kv.Value != null)
                        {
                            o[kv.Key] = kv.Value;
                        }
                    }
                }
                if (Record != null)
                {
                    foreach (var kv in Record)
                    {
                        if (kv.Value != null)
                        {
                            o[kv.Key] = kv.Value;
                        }
                    }
                }
                o[ForeignKeyField] = SelectedRow[ReferenceKeyField];
                this.Record = o;
                return System.Windows.Forms.DialogResult.OK;
            }
            else
            {
                // Any result other than OK is reported as Cancel, and Record is left unchanged.
                return System.Windows.Forms.DialogResult.Cancel;
            }
        }
    }
}
