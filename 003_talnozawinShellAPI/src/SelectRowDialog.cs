/*
 * Configures and runs a modal row picker. ShowDialog checks that ServiceProvider and ServiceName
 * are set, then opens a dlgSelRow built from this object and the search text, and maps its result
 * to OK or Cancel. The chosen row is stored through setSelectedRow and read back through
 * SelectedRow. The generic subclass returns that row as a typed Record.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace talnoza.winShellAPI
{
    public class SelectRowDialog : ISelectRowDialog
    {
        public string Caption { get; set; }
        public IServices ServiceProvider { get; set; }
        public string ServiceName { get; set; }
        public string SearchParameterName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string HelpText { get; set; }

        List<object> _cols = new List<object>();
        public List<object> ColumnsLayout
        {
            get
            {
                return _cols;
            }
        }

        Parameters _fixedPars = new Parameters();
        public Parameters FixedParameters
        {
            get
            {
                return _fixedPars;
            }
        }

        public DialogResult ShowDialog(string searchText = "")
        {
            // Both checks throw before any window opens; a blank or whitespace-only ServiceName
            // counts as missing.
            if (ServiceProvider == null)
            {
                throw new Exception("Debe establecer la propiedad ServiceProvider antes de invocar a este método.");
            }
            if (string.IsNullOrWhiteSpace(this.ServiceName))
            {
                throw new Exception("Debe establecer la propiedad ServiceName antes de invocar a este método.");
            }
            DialogResult dlgResult = DialogResult.Cancel;
            dlgSelRow d = new dlgSelRow(this, searchText);
            if (d.ShowDialog() == DialogResult.OK)
            {
                dlgResult = DialogResult.OK;
            }
            return dlgResult;
        }

        /// <summary>
        /// Holds the last value passed to setSelectedRow and is null until one is set. ShowDialog
        /// itself never clears it.
        /// </summary>
        Dictionary<string, object> _SelectedRow;

        internal void setSelectedRow(Dictionary<string, object> d)
        {
            _SelectedRow = d;
        }

        public IDictionary<string, object> SelectedRow
        {
            get
            {
                return _SelectedRow;
            }
        }
    }

    public class SelectRowDialog<DataType> : SelectRowDialog, ISelectRowDialog<DataType> where DataType : Record, new()
    {
        /// <summary>
        /// Each read builds a new DataType instance from the stored dictionary and returns null
        /// while no row is stored.
        /// </summary>
        public new DataType SelectedRow
        {
            get
            {
                var d = base.SelectedRow;
                if (d == null)
                {
                    return null;
                }
                DataType reg = new DataType();
                reg.AddFrom(d);
                return reg;
            }
        }
    }
}
