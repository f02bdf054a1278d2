/*
 * Contract for a grid or tree control that shows service rows. It adds to IRowsViewControl the
 * current position, the row count, input and row-change events, and access to the inner rows view
 * through Control.
 */
using System;
using System.Windows.Forms;

namespace talnoza.winShellAPI
{
    public interface IBrowserControl : IRowsViewControl
    {
        BrowserControlTypes BrowserType { get; }
        object CurrentRow { get; }
        int CurrentRowIndex { get; }
        int Rows { get; }
        event System.EventHandler<EventArgs> DoubleClick;
        event System.EventHandler<KeyEventArgs> KeyDown;
        event System.EventHandler<KeyEventArgs> KeyUp;
        event System.EventHandler<KeyPressEventArgs> KeyPress;
        event System.EventHandler<EventRowChangeInfo> RowChanged;
        bool Enabled { get; set; }
        void Focus();

        IRowsViewControl Control
        {
            get;
        }
    }
}
