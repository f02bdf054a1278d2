using System;
using System.Data;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Datos recién obtenidos de un servicio; quien atiende el evento puede reemplazar Table.
    /// </summary>
    public class OnGetDataEvent : EventArgs
    {
        public DataTable Table { get; set; }
    }
}
