/*
 * Contract for a modal dialog that works on an IRecord, read back through Record after ShowDialog.
 */
using talnoza.API.DB;
using talnoza.Services;
using System.Windows.Forms;

namespace talnoza.winShellAPI
{
    public interface IDataDialog
    {
        IRecord Record { get; set; }
        DialogResult ShowDialog();
        IServices ServiceProvider { get;  set; }
        ICRUDHandler DataHandler { get; set; }
    }
}
