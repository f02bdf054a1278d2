using System;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Datos del evento RowChanged de un IBrowserControl: la fila que quedó actual.
    /// </summary>
    public class EventRowChangeInfo : EventArgs
    {
        public object CurrentRow { get; set; }
        public int CurrentRowIndex { get; set; }
    }
}
