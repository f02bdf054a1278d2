/*
 * Builds and sends bulk-download requests for tax documents to the SAT web services and saves the
 * downloaded packages to disk. Two paths exist. The WCF path gets a token with ObtenerToken and
 * then sends it in a WRAP Authorization header from SolicitarDescargaEmitidos,
 * SolicitarDescargaRecibidos or DescargarPaquete_old. The engine path (SolicitarDescarga,
 * SolicitarDescargaFolio, ConsultarSolicitud, DescargarPaquete) fills a context dictionary, runs
 * it through ExecDKL and reads the answer tree with FirstNodeByTagName, GetAtt and GetAttNum. The
 * static TipoDocumento and the mutable URL tables choose the endpoints, and _ultimaLlamada paces
 * every engine call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using descargaSAT.SAT.Autenticacion;
using descargaSAT.SAT.Descarga;
using descargaSAT.SAT.Solicitud;
using descargaSAT.SAT.VerificaSolicitud;
using Caltafen;
using Caltafen.Serialize;
using talnoza.cfdi.v33;

namespace descargaSAT
{
    /// <summary>
    /// All members are static, so the endpoint tables, TipoDocumento and the pacing timestamp are
    /// shared by every caller in the process.
    /// </summary>
    public class Servicio
    {
        /// <summary>
        /// Only the WCF-based methods read this property, and they switch to URL_CR when it equals
        /// CR. The engine-based methods take a tipodoc argument instead and ignore it.
        /// </summary>
        public static TipoDocumento TipoDocumento { get; set; }

        /// <summary>
        /// These fields are public static and not readonly, so the static constructor can rewrite
        /// them through reflection.
        /// </summary>
        public static class URL_CFDI
        {
            public static string Autenticacion = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";
            public static string Solicitud = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";
            public static string Verificacion = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";
            public static string Descarga = "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";
        }

        /// <summary>
        /// Holds the CR-side counterparts of URL_CFDI, picked whenever TipoDocumento is CR.
        /// </summary>
        public static class URL_CR
        {
            public static string Autenticacion = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";
            public static string Solicitud = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";
            public static string Verificacion = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";
            public static string Descarga = "https://retendescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";
        }
        // La variable de entorno DESCARGASAT_SAT_URL (p. ej. http://127.0.0.1:8089) lleva los servicios a otro servidor:
        // https://servidor/ruta pasa a ser http://127.0.0.1:8089/servidor/ruta.
        static Servicio()
        {
            // Servicio's static constructor runs before its methods use its statics, so any
            // rewritten addresses are in place before the first request is built.
            string sat = Environment.GetEnvironmentVariable("DESCARGASAT_SAT_URL");
            // An unset, empty or whitespace-only variable leaves every address untouched.
            if (string.IsNullOrWhiteSpace(sat)) return;
            foreach (Type t in new Type[] { typeof(URL_CFDI), typeof(URL_CR) })
                foreach (System.Reflection.FieldInfo f in t.GetFields())
                    f.SetValue(null, ((string)f.GetValue(null)).Replace("https://", sat.TrimEnd('/') + "/"));
        }

        // Pausa (en milisegundos) entre llamadas sucesivas al motor descargasat.dkl.
        // Se respeta también entre descargas de paquetes. 0 = sin pausa.
        public static int PausaEntreLlamadasMs = 0;
        /// <summary>
        /// Holds the time the last engine call finished. MinValue makes the elapsed time on the
        /// first call huge, so the first call never waits.
        /// </summary>
        private static DateTime _ultimaLlamada = DateTime.MinValue;

        /// <summary>
        /// Reads both files whole, so a missing file throws here. The password is set before Load
        /// and is reused to open the PFX bytes that getPFX returns, so the resulting certificate
        /// carries the private key that the signing methods need.
        /// </summary>
        public static X509Certificate2 CargarFIEL(string cer, string key, string pwd)
        {
            infoCer infoCertificado = new infoCer();
            infoCertificado.Password = pwd;
            infoCertificado.Load(System.IO.File.ReadAllBytes(cer), System.IO.File.ReadAllBytes(key));
            return new X509Certificate2(infoCertificado.getPFX(), infoCertificado.Password);
        }

        public static string ObtenerToken(X509Certificate2 FIEL)
        {
            // With TransportWithMessageCredential, HTTPS protects the channel and the certificate
            // assigned below signs the SOAP message that authenticates the caller.
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportWithMessageCredential);
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.Certificate;
            string url = URL_CFDI.Autenticacion;
            if (TipoDocumento == descargaSAT.TipoDocumento.CR)
                url = URL_CR.Autenticacion;
            AutenticacionClient cliente = new AutenticacionClient(binding, new EndpointAddress(url));
            cliente.ClientCredentials.ClientCertificate.Certificate = FIEL;
            // Returns the token string that the WCF request methods later place, unescaped, into
            // their Authorization header.
            return cliente.Autentica();
        }

        public static RespuestaSolicitudDescMasTercero SolicitarDescargaEmitidos(X509Certificate2 FIEL, string TOKEN, string RFC, DateTime inicio, DateTime final, bool metaData, string[] uuids = null)
        {
            SolicitudDescargaMasivaTerceroEmitidos solicitud = new SolicitudDescargaMasivaTerceroEmitidos();
            solicitud.FechaInicial = inicio;
            // Keeps only the date of final and moves it to 23:59:59, so a final of any day at
            // 10:15 covers that whole day.
            solicitud.FechaFinal = new DateTime(final.Year, final.Month, final.Day, 23, 59, 59);
            solicitud.EstadoComprobante = "Vigente";
            if (metaData)
            {
                solicitud.TipoSolicitud = SAT.Solicitud.TipoDescargaMasivaTerceros.Metadata;
                solicitud.EstadoComprobante = "Todos";
            }
            else
            {
                solicitud.TipoSolicitud = SAT.Solicitud.TipoDescargaMasivaTerceros.CFDI;
            }
            // The client starts from its configured endpoint, and only the address is replaced, so
            // binding settings still come from configuration.
            SolicitaDescargaServiceClient cliente = new SolicitaDescargaServiceClient();
            string url = URL_CFDI.Solicitud;
            if (TipoDocumento == descargaSAT.TipoDocumento.CR)
                url = URL_CR.Solicitud;
            cliente.Endpoint.Address = new EndpointAddress(url);
            // The header added inside this scope applies only to calls made on this channel while
            // the scope is open, so the service call must stay inside the using block.
            using (new OperationContextScope(cliente.InnerChannel))
            {
                HttpRequestMessageProperty propiedad = new HttpRequestMessageProperty();
                // UnescapeDataString turns %xx sequences in the token back into characters before
                // the token is wrapped in quotes.
                propiedad.Headers["Authorization"] = "WRAP access_token=\"" + Uri.UnescapeDataString(TOKEN) + "\"";
                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = propiedad;
                // Fills the resource template's placeholders with the same values set on the
                // request object, using the fixed format yyyy-MM-ddTHH:mm:ss. Replace substitutes
                // every occurrence of each placeholder.
                string nodo = Properties.Resources.xmlNodoSolicitudEmitidos;
                nodo = nodo.Replace("@EstadoComprobante", solicitud.EstadoComprobante)
                           .Replace("@FechaInicial", solicitud.FechaInicial.ToString("yyyy-MM-ddTHH:mm:ss"))
                           .Replace("@FechaFinal", solicitud.FechaFinal.ToString("yyyy-MM-ddTHH:mm:ss"))
                           .Replace("@TipoSolicitud", solicitud.TipoSolicitud == SAT.Solicitud.TipoDescargaMasivaTerceros.CFDI ? "CFDI" : "Metadata")
                           .Replace("@EstadoComprobante", solicitud.EstadoComprobante)
                           .Replace("@RfcEmisor", RFC);
                solicitud.Signature = ObtenerFirmaSolicitud(FIEL, nodo);
                solicitud.RfcEmisor = RFC;
                return cliente.SolicitaDescargaEmitidos(solicitud);
            }
        }

        public static RespuestaSolicitudDescMasTercero SolicitarDescargaRecibidos(X509Certificate2 FIEL, string TOKEN, string RFC, DateTime inicio, DateTime final, bool metaData, string[] uuids = null)
        {
            SolicitudDescargaMasivaTerceroRecibidos solicitud = new SolicitudDescargaMasivaTerceroRecibidos();
            solicitud.FechaInicial = inicio;
            // Same end-of-day rule as the emitted request: the time part of final is replaced by
            // 23:59:59.
            solicitud.FechaFinal = new DateTime(final.Year, final.Month, final.Day, 23, 59, 59);
            solicitud.EstadoComprobante = "Vigente";
            if (metaData)
            {
                solicitud.TipoSolicitud = SAT.Solicitud.TipoDescargaMasivaTerceros.Metadata;
                solicitud.EstadoComprobante = "Todos";
            }
            else
            {
                solicitud.TipoSolicitud = SAT.Solicitud.TipoDescargaMasivaTerceros.CFDI;
            }
            SolicitaDescargaServiceClient cliente = new SolicitaDescargaServiceClient();
            string url = URL_CFDI.Solicitud;
            if (TipoDocumento == descargaSAT.TipoDocumento.CR)
                url = URL_CR.Solicitud;
            cliente.Endpoint.Address = new EndpointAddress(url);
            using (new OperationContextScope(cliente.InnerChannel))
            {
                HttpRequestMessageProperty propiedad = new HttpRequestMessageProperty();
                propiedad.Headers["Authorization"] = "WRAP access_token=\"" + Uri.UnescapeDataString(TOKEN) + "\"";
                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = propiedad;
                // The receiver RFC and the cleared TipoComprobante are set after the signature
                // object and before the call, all inside the header scope.
                solicitud.Signature = ObtenerFirmaSolicitud(FIEL, string.Empty);
                solicitud.RfcReceptor = RFC;
                solicitud.TipoComprobante = null;
                return cliente.SolicitaDescargaRecibidos(solicitud);
            }
        }

        // ------------------------------------------------------------------
        // Capa de delegación al motor descargasat.dkl.
        // Cada operación construye el diccionario de contexto
        // (efirma/cmd/arg/tdc) y lo ejecuta el motor; aquí solo se
        // interpretan los resultados (nodos/atributos).
        // ------------------------------------------------------------------

        public static string RutaMotor()
        {
            // The engine file is looked for next to the entry assembly first. The dkl subfolder is
            // used only when that file is missing and the subfolder copy exists. Otherwise the
            // first path is returned anyway, and the failure shows up when the engine is run.
            string appDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string ruta = System.IO.Path.Combine(appDir, "descargasat.dkl");
            if (!System.IO.File.Exists(ruta) && System.IO.File.Exists(System.IO.Path.Combine(appDir, "dkl", "descargasat.dkl")))
                ruta = System.IO.Path.Combine(appDir, "dkl", "descargasat.dkl");
            return ruta;
        }

        /// <summary>
        /// Throttles, runs the engine on the caller's dictionary, and checks the outcome. The
        /// engine must write "success" into that same dictionary, plus "error" on failure, and the
        /// callers then read the results from "data".
        /// </summary>
        public static void ExecDKL(IDictionary<string, object> context)
        {
            // Pausa entre llamadas al motor (compartida por verificación, descarga y cualquier método).
            if (PausaEntreLlamadasMs > 0)
            {
                // With a pause of 1000 ms and a previous call that ended 300 ms ago, the thread
                // sleeps 700 ms. If the clock went backwards the elapsed time is negative,
                // Math.Max turns it into 0, and the full pause is slept.
                double transcurrido = (DateTime.Now - _ultimaLlamada).TotalMilliseconds;
                if (transcurrido < PausaEntreLlamadasMs)
                    System.Threading.Thread.Sleep(PausaEntreLlamadasMs - (int)Math.Max(0, transcurrido));
            }
            try
            {
                Caltafen.Program.Run(RutaMotor(), "context", context);
            }
            finally
            {
                // Recorded in finally, so a call that throws still counts, and the next call still
                // waits its full pause.
                _ultimaLlamada = DateTime.Now;
            }
            // If there is no "success" key the engine produced no result, and the message includes
            // the path so a missing engine file can be spotted.
            if (!context.ContainsKey("success"))
                throw new Exception("El motor descargasat.dkl no devolvió resultado (" + RutaMotor() + ")");
            // Convert.ToBoolean accepts a bool or text such as "true" or "false". The engine's
            // "error" text becomes the exception message when it is present.
            if (!Convert.ToBoolean(context["success"]))
                throw new Exception(context.ContainsKey("error") && context["error"] != null ? context["error"].ToString() : "Error sin descripción en descargasat.dkl");
        }

        /// <summary>
        /// Requests a single document by UUID. The argument is "UUID,RFC" with the UUID trimmed and
        /// upper-cased, and tdc is always CFDI. Unlike the other engine requests, a missing result
        /// node raises a clear exception.
        /// </summary>
        public static RespuestaSolicitudDescMasTercero SolicitarDescargaFolio(X509Certificate2 FIEL, string RFC, string uuid)
        {
            RespuestaSolicitudDescMasTercero respuesta = new RespuestaSolicitudDescMasTercero();
            Dictionary<string, object> context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            context["efirma"] = FIEL;
            context["cmd"] = "sdf";
            context["arg"] = uuid.Trim().ToUpper() + "," + RFC;
            context["tdc"] = "CFDI";
            ExecDKL(context);
            IDictionary<string, object> node = FirstNodeByTagName((IDictionary<string, object>)context["data"], "SolicitaDescargaFolioResult");
            if (node == null)
                throw new Exception("La respuesta del SAT no trae SolicitaDescargaFolioResult");
            respuesta.CodEstatus = GetAtt(node, "CodEstatus");
            respuesta.Mensaje = GetAtt(node, "Mensaje");
            respuesta.IdSolicitud = GetAtt(node, "IdSolicitud");
            respuesta.RfcSolicitante = RFC;
            return respuesta;
        }

        public static RespuestaSolicitudDescMasTercero SolicitarDescarga(X509Certificate2 FIEL, string RFC, TipoSolicitud tipoSolicitud, TipoDocumento tipodoc, DateTime inicio, DateTime final, bool metaData, bool finalExacto = false)
        {
            // finalExacto keeps the hour, minute and second but drops milliseconds: 14:30:15.500
            // becomes 14:30:15, or 23:59:59 when finalExacto is false.
            DateTime fechaFin = finalExacto ? new DateTime(final.Year, final.Month, final.Day, final.Hour, final.Minute, final.Second) : new DateTime(final.Year, final.Month, final.Day, 23, 59, 59);
            RespuestaSolicitudDescMasTercero respuesta = new RespuestaSolicitudDescMasTercero();
            Dictionary<string, object> context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            IDictionary<string, object> node = null;
            context["efirma"] = FIEL;
            switch (tipoSolicitud)
            {
                case TipoSolicitud.Emitidos:
                    context["cmd"] = "sde";
                    context["arg"] = (!metaData ? "Vigente" : "Todos") + "," +
                                     inicio.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "," +
                                     fechaFin.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "," +
                                     (!metaData ? "CFDI" : "Metadata") + "," +
                                     RFC;
                    context["tdc"] = tipodoc == TipoDocumento.CFDI ? "CFDI" : "CR";
                    ExecDKL(context);
                    // Only the emitted branch passes the context through JSON.To before the result
                    // tree is read.
                    JSON.To(context);
                    node = FirstNodeByTagName((IDictionary<string, object>)context["data"], "SolicitaDescargaEmitidosResult");
                    break;
                case TipoSolicitud.Recibidos:
                // Any value other than Emitidos, including undefined enum values, falls into the
                // received branch.
                default:
                    context["cmd"] = "sdr";
                    context["arg"] = (!metaData ? "Vigente" : "Todos") + "," +
                                     inicio.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "," +
                                     fechaFin.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "," +
                                     (!metaData ? "CFDI" : "Metadata") + "," +
                                     RFC;
                    context["tdc"] = tipodoc == TipoDocumento.CFDI ? "CFDI" : "CR";
                    ExecDKL(context);
                    node = FirstNodeByTagName((IDictionary<string, object>)context["data"], "SolicitaDescargaRecibidosResult");
                    break;
            }
            // No null check is made here, so when the named result node is absent the exception
            // comes from GetAtt rather than from a message of its own.
            respuesta.CodEstatus = GetAtt(node, "CodEstatus");
            respuesta.Mensaje = GetAtt(node, "Mensaje");
            respuesta.IdSolicitud = GetAtt(node, "IdSolicitud");
            respuesta.RfcSolicitante = RFC;
            return respuesta;
        }

        /// <summary>
        /// The node must carry an "attributes" dictionary. A missing attribute and a null value
        /// both give "", so callers cannot tell them apart.
        /// </summary>
        public static string GetAtt(IDictionary<string, object> n, string attribute)
        {
            IDictionary<string, object> attributes = (IDictionary<string, object>)n["attributes"];
            if (attributes.ContainsKey(attribute))
            {
                if (attributes[attribute] != null)
                    return attributes[attribute].ToString();
                return "";
            }
            return "";
        }

        /// <summary>
        /// Convert.ToInt32 accepts numbers or numeric text such as "3"; other text throws
        /// FormatException. A missing or null attribute gives 0.
        /// </summary>
        public static int GetAttNum(IDictionary<string, object> n, string attribute)
        {
            IDictionary<string, object> attributes = (IDictionary<string, object>)n["attributes"];
            if (attributes.ContainsKey(attribute))
            {
                if (attributes[attribute] != null)
                    return Convert.ToInt32(attributes[attribute]);
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first node whose "name" matches exactly,
        /// checking the node itself before its children. Each node must have "name" and "nodes"
        /// keys, and a null "nodes" marks a leaf.
        /// </summary>
        public static IDictionary<string, object> FirstNodeByTagName(IDictionary<string, object> tree, string name)
        {
            if (tree["name"].ToString() == name)
                return tree;
            if (tree["nodes"] == null)
                return null;
            var list = (IList<object>)tree["nodes"];
            foreach (var node in list)
            {
                IDictionary<string, object> res = FirstNodeByTagName((IDictionary<string, object>)node, name);
                if (res != null)
                    return res;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Firma y certificados
        // ------------------------------------------------------------------

        private static byte[] FirmarSHA1(string mensaje, X509Certificate2 certificado)
        {
            // Signs the UTF-8 bytes of the message with RSA, PKCS#1 v1.5 padding and SHA-1. The
            // key object is disposed when the signature has been returned.
            using (RSA privateKey = certificado.GetRSAPrivateKey())
            {
                byte[] encodedMessage = Encoding.UTF8.GetBytes(mensaje);
                return privateKey.SignData(encodedMessage, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
        }

        private static byte[] GenerarSHA1(string input)
        {
            // Returns the 20-byte SHA-1 hash of the UTF-8 bytes of the input.
            using (SHA1Managed sha1 = new SHA1Managed())
            {
                byte[] encodedMessage = Encoding.UTF8.GetBytes(input);
                return sha1.ComputeHash(encodedMessage);
            }
        }

        // Canonicalización simple de la plantilla (quita saltos de línea y tabuladores) antes de firmar.
        private static string simpleCanonical(string t)
        {
            // Removes only "\r\n" pairs and tabs, then trims, so "<a>\r\n\t<b/>" becomes
            // "<a><b/>". A lone "\n" is left in place.
            return t.Replace("\r\n", "").Replace("\t", "").Trim();
        }

        /// <summary>
        /// Fills the XMLDSig structure with algorithm identifiers and an enveloped-signature
        /// transform, and puts the certificate's issuer name, serial number and raw bytes in
        /// KeyInfo.
        /// </summary>
        public static SAT.Solicitud.SignatureType ObtenerFirmaSolicitud(X509Certificate2 FIEL, string docto)
        {
            SAT.Solicitud.SignatureType firma = new SAT.Solicitud.SignatureType();
            firma.SignedInfo = new SAT.Solicitud.SignedInfoType();
            firma.SignedInfo.CanonicalizationMethod = new SAT.Solicitud.CanonicalizationMethodType();
            firma.SignedInfo.CanonicalizationMethod.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            firma.SignedInfo.SignatureMethod = new SAT.Solicitud.SignatureMethodType();
            firma.SignedInfo.SignatureMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            SAT.Solicitud.ReferenceType referenceType = new SAT.Solicitud.ReferenceType();
            referenceType.Transforms = new SAT.Solicitud.TransformType[] { new SAT.Solicitud.TransformType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" } };
            referenceType.DigestMethod = new SAT.Solicitud.DigestMethodType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1" };
            firma.SignedInfo.Reference = referenceType;
            // Under XMLDSig, an empty Reference URI points at the whole document that contains the
            // signature.
            firma.SignedInfo.Reference.URI = "";
            firma.KeyInfo = new SAT.Solicitud.KeyInfoType()
            {
                X509Data = new SAT.Solicitud.X509DataType()
                {
                    X509IssuerSerial = new SAT.Solicitud.X509IssuerSerialType()
                    {
                        X509IssuerName = FIEL.IssuerName.Name,
                        X509SerialNumber = FIEL.GetSerialNumberString()
                    }, X509Certificate = FIEL.RawData
                }
            };
            return firma;
        }

        /// <summary>
        /// Builds the same structure as ObtenerFirmaSolicitud, but with the VerificaSolicitud proxy
        /// types, because each service proxy defines its own signature classes.
        /// </summary>
        public static SAT.VerificaSolicitud.SignatureType ObtenerFirmaVerificacionSolicitud(X509Certificate2 FIEL, string docto)
        {
            SAT.VerificaSolicitud.SignatureType firma = new SAT.VerificaSolicitud.SignatureType();
            firma.SignedInfo = new SAT.VerificaSolicitud.SignedInfoType();
            firma.SignedInfo.CanonicalizationMethod = new SAT.VerificaSolicitud.CanonicalizationMethodType();
            firma.SignedInfo.CanonicalizationMethod.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            firma.SignedInfo.SignatureMethod = new SAT.VerificaSolicitud.SignatureMethodType();
            firma.SignedInfo.SignatureMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            SAT.VerificaSolicitud.ReferenceType referenceType = new SAT.VerificaSolicitud.ReferenceType();
            referenceType.Transforms = new SAT.VerificaSolicitud.TransformType[] { new SAT.VerificaSolicitud.TransformType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" } };
            referenceType.DigestMethod = new SAT.VerificaSolicitud.DigestMethodType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1" };
            firma.SignedInfo.Reference = referenceType;
            firma.SignedInfo.Reference.URI = "";
            firma.KeyInfo = new SAT.VerificaSolicitud.KeyInfoType()
            {
                X509Data = new SAT.VerificaSolicitud.X509DataType()
                {
                    X509IssuerSerial = new SAT.VerificaSolicitud.X509IssuerSerialType() { X509IssuerName = FIEL.IssuerName.Name, X509SerialNumber = FIEL.GetSerialNumberString() },
                    X509Certificate = FIEL.RawData
                }
            };
            return firma;
        }

        public static SAT.Solicitud.SignatureType ObtenerFirmaDescarga(X509Certificate2 FIEL)
        {
            SAT.Solicitud.SignatureType firma = new SAT.Solicitud.SignatureType();
            firma.SignedInfo = new SAT.Solicitud.SignedInfoType();
            firma.SignedInfo.CanonicalizationMethod = new SAT.Solicitud.CanonicalizationMethodType();
            firma.SignedInfo.CanonicalizationMethod.Algorithm = "Algorithm";
            firma.SignedInfo.SignatureMethod = new SAT.Solicitud.SignatureMethodType();
            firma.SignedInfo.SignatureMethod.Algorithm = "Algorithm";
            firma.SignedInfo.Reference = new SAT.Solicitud.ReferenceType() { DigestMethod = new SAT.Solicitud.DigestMethodType() { Algorithm = "Algorithm" }, DigestValue = FIEL.GetCertHash() };
            firma.SignatureValue = FIEL.GetPublicKey();
            firma.KeyInfo = new SAT.Solicitud.KeyInfoType()
            {
                X509Data = new SAT.Solicitud.X509DataType()
                {
                    X509IssuerSerial = new SAT.Solicitud.X509IssuerSerialType() { X509IssuerName = FIEL.IssuerName.Name, X509SerialNumber = FIEL.GetSerialNumberString() },
                    X509Certificate = FIEL.RawData
                }
            };
            return firma;
        }

        public static SAT.Descarga.SignatureType ObtenerFirmaDescarga2(X509Certificate2 FIEL, string data, string envelope)
        {
            SAT.Descarga.SignatureType firma = new SAT.Descarga.SignatureType();
            firma.SignedInfo = new SAT.Descarga.SignedInfoType();
            firma.SignedInfo.CanonicalizationMethod = new SAT.Descarga.CanonicalizationMethodType();
            firma.SignedInfo.CanonicalizationMethod.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            firma.SignedInfo.SignatureMethod = new SAT.Descarga.SignatureMethodType();
            firma.SignedInfo.SignatureMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            SAT.Descarga.ReferenceType referenceType = new SAT.Descarga.ReferenceType();
            referenceType.Transforms = new SAT.Descarga.TransformType[] { new SAT.Descarga.TransformType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" } };
            referenceType.DigestMethod = new SAT.Descarga.DigestMethodType() { Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1" };
            referenceType.DigestValue = GenerarSHA1(simpleCanonical(data));
            firma.SignedInfo.Reference = referenceType;
            firma.SignedInfo.Reference.URI = "";
            // The envelope template must contain @DigestValue; without it the signed text would
            // not include the digest.
            firma.SignatureValue = FirmarSHA1(simpleCanonical(envelope.Replace("@DigestValue", System.Convert.ToBase64String(firma.SignedInfo.Reference.DigestValue))), FIEL);
            firma.KeyInfo = new SAT.Descarga.KeyInfoType()
            {
                X509Data = new SAT.Descarga.X509DataType()
                {
                    X509IssuerSerial = new SAT.Descarga.X509IssuerSerialType() { X509IssuerName = FIEL.IssuerName.Name, X509SerialNumber = FIEL.GetSerialNumberString() },
                    X509Certificate = FIEL.RawData
                }
            };
            return firma;
        }

        /// <summary>
        /// Checks a request's status with cmd vsd and the argument "idSolicitud,RFC", then copies
        /// the status attributes from VerificaSolicitudDescargaResult.
        /// </summary>
        public static RespuestaVerificaSolicitudDescMasTercero ConsultarSolicitud(X509Certificate2 FIEL, TipoDocumento tipodoc, string RFC, string idSolicitud)
        {
            RespuestaVerificaSolicitudDescMasTercero respuesta = new RespuestaVerificaSolicitudDescMasTercero();
            Dictionary<string, object> context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            IDictionary<string, object> node = null;
            context["efirma"] = FIEL;
            context["cmd"] = "vsd";
            context["arg"] = idSolicitud + "," + RFC;
            context["tdc"] = tipodoc == TipoDocumento.CFDI ? "CFDI" : "CR";
            ExecDKL(context);
            node = FirstNodeByTagName((IDictionary<string, object>)context["data"], "VerificaSolicitudDescargaResult");
            respuesta.CodEstatus = GetAtt(node, "CodEstatus");
            respuesta.Mensaje = GetAtt(node, "Mensaje");
            respuesta.CodigoEstadoSolicitud = GetAtt(node, "CodigoEstadoSolicitud");
            respuesta.EstadoSolicitud = GetAttNum(node, "EstadoSolicitud");
            respuesta.NumeroCFDIs = GetAttNum(node, "NumeroCFDIs");
            // Package ids are collected only when there are documents and EstadoSolicitud equals
            // 3; otherwise IdsPaquetes is left unset.
            if (respuesta.NumeroCFDIs > 0 && respuesta.EstadoSolicitud == 3)
            {
                List<string> paquetes = new List<string>();
                // The ids sit two levels below the result node: the data text of each grandchild.
                // Empty or whitespace-only data is skipped.
                foreach (var nodo in (IList<object>)node["nodes"])
                {
                    foreach (Dictionary<string, object> nodo2 in (IList<object>)((Dictionary<string, object>)nodo)["nodes"])
                    {
                        if (nodo2.ContainsKey("data") && nodo2["data"] != null && !string.IsNullOrWhiteSpace(nodo2["data"].ToString()))
                            paquetes.Add(nodo2["data"].ToString());
                    }
                }
                respuesta.IdsPaquetes = paquetes.ToArray();
            }
            return respuesta;
        }

        /// <summary>
        /// Downloads one package with cmd dpq and the argument "idPaquete,RFC", decodes the data of
        /// the first child of the Paquete node from base64, and writes it to archivoSalida.
        /// </summary>
        public static RespuestaDescargaMasivaTerceros DescargarPaquete(X509Certificate2 FIEL, string RFC, TipoDocumento tipodoc, string idPaquete, string archivoSalida)
        {
            RespuestaDescargaMasivaTerceros respuesta = new RespuestaDescargaMasivaTerceros();
            Dictionary<string, object> context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            IDictionary<string, object> paquete = null;
            context["efirma"] = FIEL;
            context["cmd"] = "dpq";
            context["arg"] = idPaquete + "," + RFC;
            context["tdc"] = tipodoc == TipoDocumento.CFDI ? "CFDI" : "CR";
            ExecDKL(context);
            paquete = FirstNodeByTagName((IDictionary<string, object>)context["data"], "Paquete");
            // When there is no usable package, the status and message come from the engine's
            // "resultado" dictionary if it has them, and a default message is used otherwise.
            if (paquete == null || paquete["nodes"] == null || ((IList<object>)paquete["nodes"]).Count < 1)
            {
                string codEstatus = "";
                string mensaje = "La respuesta del SAT no trae el paquete";
                if (context.ContainsKey("resultado") && context["resultado"] is IDictionary<string, object>)
                {
                    IDictionary<string, object> resultado = (IDictionary<string, object>)context["resultado"];
                    if (resultado.ContainsKey("cod_estatus") && resultado["cod_estatus"] != null)
                        codEstatus = resultado["cod_estatus"].ToString();
                    if (resultado.ContainsKey("mensaje") && resultado["mensaje"] != null && resultado["mensaje"].ToString() != "")
                        mensaje = resultado["mensaje"].ToString();
                }
                // The written path reports 5000, so an empty or 5000 code without a package
                // becomes "0" and is never mistaken for a completed download. Any other code is
                // passed through unchanged.
                respuesta.CodEstatus = string.IsNullOrEmpty(codEstatus) || codEstatus == "5000" ? "0" : codEstatus;
                respuesta.Mensaje = mensaje;
                return respuesta;
            }

            paquete = (IDictionary<string, object>)((IList<object>)paquete["nodes"])[0];
            if (paquete.ContainsKey("data"))
            {
                byte[] buffer = System.Convert.FromBase64String(paquete["data"].ToString());
                // WriteAllBytes overwrites an existing file and, unlike DescargarPaquete_old, does
                // not create a missing directory.
                System.IO.File.WriteAllBytes(archivoSalida, buffer);
            }

            respuesta.CodEstatus = "5000";
            respuesta.Mensaje = "";
            return respuesta;
        }

        /// <summary>
        /// Downloads a package through the WCF client instead of the engine. It fills the download
        /// template with the package id and RFC, signs it with ObtenerFirmaDescarga2 and the
        /// envelope resource, and sends the token header within the operation scope.
        /// </summary>
        public static RespuestaDescargaMasivaTerceros DescargarPaquete_old(X509Certificate2 FIEL, string TOKEN, string RFC, string idPaquete, string archivoSalida)
        {
            DescargaMasivaTercerosServiceClient cliente = new DescargaMasivaTercerosServiceClient();
            ((BasicHttpBinding)cliente.Endpoint.Binding).MaxReceivedMessageSize = Convert.ToInt64(int.MaxValue);
            string url = URL_CFDI.Descarga;
            if (TipoDocumento == descargaSAT.TipoDocumento.CR)
                url = URL_CR.Descarga;
            cliente.Endpoint.Address = new EndpointAddress(url);
            PeticionDescargaMasivaTerceros peticion = new PeticionDescargaMasivaTerceros();
            using (new OperationContextScope(cliente.InnerChannel))
            {
                HttpRequestMessageProperty propiedad = new HttpRequestMessageProperty();
                propiedad.Headers["Authorization"] = "WRAP access_token=\"" + Uri.UnescapeDataString(TOKEN) + "\"";
                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = propiedad;
                peticion.IdPaquete = idPaquete;
                peticion.RfcSolicitante = RFC;
                Stream contenido;
                string nodo = Properties.Resources.xmlNodoDescarga;
                nodo = nodo.Replace("@IdPaquete", peticion.IdPaquete).Replace("@RfcSolicitante", peticion.RfcSolicitante);
                peticion.Signature = ObtenerFirmaDescarga2(FIEL, nodo, Properties.Resources.xmlFirmaDescarga);
                RespuestaDescargaMasivaTerceros respuesta = cliente.Descargar(peticion, out contenido);
                // The content stream is saved only when the status is 5000; with any other status
                // the response is returned and no file is touched.
                if (respuesta.CodEstatus == "5000")
                {
                    string directorio = Path.GetDirectoryName(archivoSalida);
                    // A bare file name has no directory part, so nothing is created and the file
                    // goes to the current directory.
                    if (!string.IsNullOrEmpty(directorio) && !Directory.Exists(directorio))
                        Directory.CreateDirectory(directorio);
                    // File.Create truncates an existing file before the stream is copied into it.
                    FileStream archivo = File.Create(archivoSalida);
                    contenido.CopyTo(archivo);
                    archivo.Close();
                }
                return respuesta;
            }
        }
    }
}
