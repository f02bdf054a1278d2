using System.Collections.Generic;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Servicio (IServices.Put) que recibe un registro: sus campos como parámetros o todo el
    /// registro como JSON en un solo parámetro, y cómo se lee la respuesta.
    /// </summary>
    public class ServiceInvokerWithRecord
    {
        public string Name { get; set; }
        public RecordInvokerMode Mode { get; set; }
        /// <summary>
        /// Campos del registro que se envían, separados por coma; vacío envía todos.
        /// </summary>
        public string FieldsAsParameters { get; set; }
        public string JSONParameterName { get; set; }
        public bool Base64Encode { get; set; }
        public Dictionary<string, object> AditionalParameters { get; set; }
        public ResultParseModes ResultParseMode { get; set; }
    }
}
