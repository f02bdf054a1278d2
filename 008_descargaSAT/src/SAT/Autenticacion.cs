// Cliente del servicio de autenticación de la descarga masiva del SAT (el token que pide Servicio.ObtenerToken).
using System;
using System.Collections.Generic;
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

        /// <summary>
        /// El Timestamp firmado con la e.firma lo arma y lo envía descargasat.dkl (autenticar), a la
        /// dirección del cliente y con su certificado: el WCF de Mono no tiene seguridad de mensaje.
        /// </summary>
        public string Autentica()
        {
            Dictionary<string, object> context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            context["efirma"] = ClientCredentials.ClientCertificate.Certificate;
            context["cmd"] = "aut";
            context["arg"] = Endpoint.Address.Uri.ToString();
            Servicio.ExecDKL(context);
            return context["data"].ToString();
        }
    }
}
