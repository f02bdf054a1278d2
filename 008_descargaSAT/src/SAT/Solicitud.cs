// Tipos del servicio SolicitaDescarga de la descarga masiva del SAT: la solicitud por periodo de emitidos o recibidos, su respuesta y la firma XML-DSig que la acompaña.
using System;
using System.ServiceModel;
using System.Xml.Serialization;

namespace descargaSAT.SAT.Solicitud
{
    public enum TipoDescargaMasivaTerceros
    {
        CFDI,
        Metadata
    }

    [XmlType(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx")]
    public class SolicitudDescargaMasivaTerceroEmitidos
    {
        [XmlElement(Namespace = "http://www.w3.org/2000/09/xmldsig#")] public SignatureType Signature { get; set; }
        [XmlAttribute] public string RfcEmisor { get; set; }
        [XmlAttribute] public string EstadoComprobante { get; set; }
        [XmlAttribute] public DateTime FechaInicial { get; set; }
        [XmlAttribute] public DateTime FechaFinal { get; set; }
        [XmlAttribute] public TipoDescargaMasivaTerceros TipoSolicitud { get; set; }
    }

    [XmlType(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx")]
    public class SolicitudDescargaMasivaTerceroRecibidos
    {
        [XmlElement(Namespace = "http://www.w3.org/2000/09/xmldsig#")] public SignatureType Signature { get; set; }
        [XmlAttribute] public string RfcReceptor { get; set; }
        [XmlAttribute] public string EstadoComprobante { get; set; }
        [XmlAttribute] public string TipoComprobante { get; set; }
        [XmlAttribute] public DateTime FechaInicial { get; set; }
        [XmlAttribute] public DateTime FechaFinal { get; set; }
        [XmlAttribute] public TipoDescargaMasivaTerceros TipoSolicitud { get; set; }
    }

    [XmlType(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx")]
    public class RespuestaSolicitudDescMasTercero
    {
        [XmlAttribute] public string IdSolicitud { get; set; }
        [XmlAttribute] public string RfcSolicitante { get; set; }
        [XmlAttribute] public string CodEstatus { get; set; }
        [XmlAttribute] public string Mensaje { get; set; }
    }

    [ServiceContract(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx", ConfigurationName = "ISolicitaDescargaService")]
    public interface ISolicitaDescargaService
    {
        [OperationContract(Action = "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaEmitidos")]
        [XmlSerializerFormat]
        [return: MessageParameter(Name = "SolicitaDescargaEmitidosResult")]
        RespuestaSolicitudDescMasTercero SolicitaDescargaEmitidos(SolicitudDescargaMasivaTerceroEmitidos solicitud);

        [OperationContract(Action = "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaRecibidos")]
        [XmlSerializerFormat]
        [return: MessageParameter(Name = "SolicitaDescargaRecibidosResult")]
        RespuestaSolicitudDescMasTercero SolicitaDescargaRecibidos(SolicitudDescargaMasivaTerceroRecibidos solicitud);
    }

    public class SolicitaDescargaServiceClient : ClientBase<ISolicitaDescargaService>, ISolicitaDescargaService
    {
        // Sin archivo de configuración: HTTPS básico hacia la dirección del servicio de CFDI; quien llama cambia la dirección.
        public SolicitaDescargaServiceClient() : base(new BasicHttpBinding(BasicHttpSecurityMode.Transport), new EndpointAddress(Servicio.URL_CFDI.Solicitud)) { }

        public RespuestaSolicitudDescMasTercero SolicitaDescargaEmitidos(SolicitudDescargaMasivaTerceroEmitidos solicitud)
        {
            return Channel.SolicitaDescargaEmitidos(solicitud);
        }

        public RespuestaSolicitudDescMasTercero SolicitaDescargaRecibidos(SolicitudDescargaMasivaTerceroRecibidos solicitud)
        {
            return Channel.SolicitaDescargaRecibidos(solicitud);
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
