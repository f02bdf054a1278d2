// Tipos y cliente del servicio Descargar de la descarga masiva del SAT: la petición de un paquete, la respuesta (en el encabezado SOAP) y el paquete en Base64.
using System.IO;
using System.ServiceModel;
using System.Xml.Serialization;

namespace descargaSAT.SAT.Descarga
{
    [XmlType(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx")]
    public class PeticionDescargaMasivaTerceros
    {
        [XmlElement(Namespace = "http://www.w3.org/2000/09/xmldsig#")] public SignatureType Signature { get; set; }
        [XmlAttribute] public string IdPaquete { get; set; }
        [XmlAttribute] public string RfcSolicitante { get; set; }
    }

    [XmlType(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx")]
    public class RespuestaDescargaMasivaTerceros
    {
        [XmlAttribute] public string CodEstatus { get; set; }
        [XmlAttribute] public string Mensaje { get; set; }
    }

    [MessageContract(WrapperName = "PeticionDescargaMasivaTercerosEntrada", WrapperNamespace = "http://DescargaMasivaTerceros.sat.gob.mx", IsWrapped = true)]
    public class PeticionDescargaMasivaTercerosEntrada
    {
        [MessageBodyMember(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx", Order = 0)] public PeticionDescargaMasivaTerceros peticionDescarga;
    }

    [MessageContract(WrapperName = "RespuestaDescargaMasivaTercerosSalida", WrapperNamespace = "http://DescargaMasivaTerceros.sat.gob.mx", IsWrapped = true)]
    public class RespuestaDescargaMasivaTercerosSalida
    {
        [MessageHeader(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx")] public RespuestaDescargaMasivaTerceros respuesta;
        [MessageBodyMember(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx", Order = 0)] public byte[] Paquete;
    }

    [ServiceContract(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx", ConfigurationName = "IDescargaMasivaTercerosService")]
    public interface IDescargaMasivaTercerosService
    {
        [OperationContract(Action = "http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar")]
        [XmlSerializerFormat]
        RespuestaDescargaMasivaTercerosSalida Descargar(PeticionDescargaMasivaTercerosEntrada peticion);
    }

    public class DescargaMasivaTercerosServiceClient : ClientBase<IDescargaMasivaTercerosService>, IDescargaMasivaTercerosService
    {
        // Sin archivo de configuración: HTTPS básico hacia la dirección del servicio de CFDI; quien llama cambia la dirección.
        public DescargaMasivaTercerosServiceClient() : base(new BasicHttpBinding(BasicHttpSecurityMode.Transport), new EndpointAddress(Servicio.URL_CFDI.Descarga)) { }

        RespuestaDescargaMasivaTercerosSalida IDescargaMasivaTercerosService.Descargar(PeticionDescargaMasivaTercerosEntrada peticion)
        {
            return Channel.Descargar(peticion);
        }

        // El paquete llega en el cuerpo y la respuesta en el encabezado.
        public RespuestaDescargaMasivaTerceros Descargar(PeticionDescargaMasivaTerceros peticionDescarga, out Stream Paquete)
        {
            RespuestaDescargaMasivaTercerosSalida r = ((IDescargaMasivaTercerosService)this).Descargar(new PeticionDescargaMasivaTercerosEntrada { peticionDescarga = peticionDescarga });
            Paquete = new MemoryStream(r.Paquete ?? new byte[0]);
            return r.respuesta;
        }
    }

    // Firma XML-DSig (http://www.w3.org/2000/09/xmldsig#).
    public class SignatureType
    {
        public SignedInfoType SignedInfo { get; set; }
        public byte[] SignatureValue { get; set; }
        public KeyInfoType KeyInfo { get; set; }
    }

    public class SignedInfoType
    {
        public CanonicalizationMethodType CanonicalizationMethod { get; set; }
        public SignatureMethodType SignatureMethod { get; set; }
        public ReferenceType Reference { get; set; }
    }

    public class CanonicalizationMethodType
    {
        [XmlAttribute] public string Algorithm { get; set; }
    }

    public class SignatureMethodType
    {
        [XmlAttribute] public string Algorithm { get; set; }
    }

    public class ReferenceType
    {
        [XmlArrayItem("Transform")] public TransformType[] Transforms { get; set; }
        public DigestMethodType DigestMethod { get; set; }
        public byte[] DigestValue { get; set; }
        [XmlAttribute] public string URI { get; set; }
    }

    public class TransformType
    {
        [XmlAttribute] public string Algorithm { get; set; }
    }

    public class DigestMethodType
    {
        [XmlAttribute] public string Algorithm { get; set; }
    }

    public class KeyInfoType
    {
        public X509DataType X509Data { get; set; }
    }

    public class X509DataType
    {
        public X509IssuerSerialType X509IssuerSerial { get; set; }
        public byte[] X509Certificate { get; set; }
    }

    public class X509IssuerSerialType
    {
        public string X509IssuerName { get; set; }
        public string X509SerialNumber { get; set; }
    }
}
