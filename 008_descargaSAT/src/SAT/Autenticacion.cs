// Cliente del servicio de autenticación de la descarga masiva del SAT (el token que pide Servicio.ObtenerToken).
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace descargaSAT.SAT.Autenticacion
{
    [ServiceContract(Namespace = "http://DescargaMasivaTerceros.gob.mx", ConfigurationName = "IAutenticacion")]
    public interface IAutenticacion
    {
        [OperationContract(Action = "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica", ReplyAction = "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/AutenticaResponse")]
        string Autentica();
    }

    public class AutenticacionClient : ClientBase<IAutenticacion>, IAutenticacion
    {
        public AutenticacionClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public string Autentica()
        {
            return Channel.Autentica();
        }
    }
}
