using System.Collections.Generic;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Dice a CRUDHandler, por operación, si usa el servicio predeterminado de la entidad, un
    /// servicio propio o ninguno, y qué acciones propias ofrece el catálogo.
    /// </summary>
    public class CRUDInvokerInfo
    {
        public CRUDDefaultActionMode InsertMode { get; set; }
        public CRUDDefaultActionMode UpdateMode { get; set; }
        public CRUDDefaultActionMode DeleteMode { get; set; }

        public ServiceInvokerWithRecord InsertService { get; set; }
        public ServiceInvokerWithRecord UpdateService { get; set; }
        public ServiceInvokerWithRecord DeleteService { get; set; }

        /// <summary>
        /// Acciones propias por id; formCatBrw las lista en su botón de acciones.
        /// </summary>
        public Dictionary<string, CRUDCustomAction> Actions { get; private set; }

        public CRUDInvokerInfo()
        {
            Actions = new Dictionary<string, CRUDCustomAction>();
        }
    }

    /// <summary>
    /// Acción propia de un catálogo: su texto y el servicio que ejecuta con la fila.
    /// </summary>
    public class CRUDCustomAction
    {
        public string Caption { get; set; }
        public ServiceInvokerWithRecord Service { get; set; }
    }
}
