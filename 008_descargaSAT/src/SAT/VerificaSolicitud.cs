// Tipos del servicio VerificaSolicitudDescarga de la descarga masiva del SAT: la respuesta de la verificación y la firma XML-DSig de la petición.
using System.Xml.Serialization;

namespace descargaSAT.SAT.VerificaSolicitud
{
    [XmlType(Namespace = "http://DescargaMasivaTerceros.sat.gob.mx")]
    public class RespuestaVerificaSolicitudDescMasTercero
    {
        [XmlElement("IdsPaquetes")] public string[] IdsPaquetes { get; set; }
        [XmlAttribute] public string CodEstatus { get; set; }
        [XmlAttribute] public int EstadoSolicitud { get; set; }
        [XmlAttribute] public string CodigoEstadoSolicitud { get; set; }
        [XmlAttribute] public int NumeroCFDIs { get; set; }
        [XmlAttribute] public string Mensaje { get; set; }
    }

    // Firma XML-DSig (http://www.w3.org/2000/09/xmldsig#).
    public class SignatureType
    {
        public SignedInfoType SignedInfo { get; set; }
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
