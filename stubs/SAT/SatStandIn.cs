// Stand-in for the SAT's "descarga masiva" SOAP web services (Autenticacion, SolicitaDescarga,
// VerificaSolicitudDescarga and Descargar), which can't be reached from here. It serves them on
// 127.0.0.1 from a folder of CFDI and retenciones XML files:
//   SatStandIn.exe --datos=FOLDER [--puerto=N] [--listo=SECONDS] [--tope=N] [--folios-dia=N]
// It prints "http://127.0.0.1:PORT" on its first line and runs until it is killed. Paths keep the
// SAT host as their first segment (http://127.0.0.1:PORT/<sat host>/<service path>); a host that
// starts with "reten" is the retenciones service, any other the CFDI service.
// Requests are checked for their shape (token, signature present, the attributes each operation
// needs); signatures themselves are not verified.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;

namespace SatStandIn
{
    class Documento
    {
        public string Uuid, RfcEmisor, NombreEmisor, RfcReceptor, NombreReceptor, RfcPac, Efecto, Monto;
        public DateTime Fecha, Certificacion;
        public bool Retencion;
        public byte[] Xml;
    }

    class Solicitud
    {
        public string Id, Rfc, Firma;
        public bool Metadata, Retenciones;
        public DateTime Creada;
        public List<Documento> Documentos;
        public List<string> Paquetes;
    }

    static class Program
    {
        const string NsSat = "http://DescargaMasivaTerceros.sat.gob.mx";
        static readonly Dictionary<string, string> Opciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly List<Documento> Documentos = new List<Documento>();
        static readonly Dictionary<string, DateTime> Tokens = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, Solicitud> Solicitudes = new Dictionary<string, Solicitud>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, int> Firmas = new Dictionary<string, int>();
        static readonly Dictionary<string, byte[]> Paquetes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, int> Descargas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, int> FoliosDia = new Dictionary<string, int>();

        static int Opcion(string nombre, int omision)
        {
            string v;
            return Opciones.TryGetValue(nombre, out v) ? int.Parse(v) : omision;
        }

        static int Main(string[] args)
        {
            foreach (string a in args)
            {
                int i = a.IndexOf('=');
                if (a.StartsWith("--") && i > 0) Opciones[a.Substring(2, i - 2)] = a.Substring(i + 1);
            }
            if (!Opciones.ContainsKey("datos")) { Console.Error.WriteLine("Uso: SatStandIn.exe --datos=CARPETA [--puerto=N] [--listo=SEG] [--tope=N] [--folios-dia=N]"); return 2; }
            foreach (string f in Directory.EnumerateFiles(Opciones["datos"], "*.xml", SearchOption.AllDirectories))
                Documentos.Add(Leer(File.ReadAllBytes(f)));
            int puerto = Opcion("puerto", 0);
            if (puerto == 0)
            {
                TcpListener t = new TcpListener(IPAddress.Loopback, 0);
                t.Start(); puerto = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            }
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            http.Start();
            Console.WriteLine("http://127.0.0.1:" + puerto);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                try { Atender(c); }
                catch (Exception ex)
                {
                    try { Responder(c, 500, Falla("s:Client", ex.Message)); } catch (Exception) { }
                }
            }
        }

        // ------------------------------------------------------------ documentos

        static Documento Leer(byte[] xml)
        {
            XmlDocument d = new XmlDocument();
            using (MemoryStream ms = new MemoryStream(xml)) d.Load(ms);
            XmlElement r = d.DocumentElement;
            Documento doc = new Documento { Xml = xml, Retencion = r.LocalName == "Retenciones" };
            XmlElement tfd = Primero(r, "TimbreFiscalDigital");
            doc.Uuid = tfd.GetAttribute("UUID").ToUpperInvariant();
            doc.RfcPac = tfd.GetAttribute("RfcProvCertif");
            doc.Certificacion = DateTime.Parse(tfd.GetAttribute("FechaTimbrado"), CultureInfo.InvariantCulture);
            XmlElement em = Primero(r, "Emisor");
            if (doc.Retencion)
            {
                XmlElement rec = Primero(r, "Nacional") ?? Primero(r, "Extranjero");
                doc.Fecha = DateTime.Parse(r.GetAttribute("FechaExp"), CultureInfo.InvariantCulture);
                doc.RfcEmisor = em.GetAttribute("RfcE"); doc.NombreEmisor = em.GetAttribute("NomDenRazSocE");
                doc.RfcReceptor = rec.GetAttribute("RfcR"); doc.NombreReceptor = rec.GetAttribute("NomDenRazSocR");
                doc.Monto = Primero(r, "Totales").GetAttribute("MontoTotOperacion"); doc.Efecto = "";
            }
            else
            {
                XmlElement rec = Primero(r, "Receptor");
                doc.Fecha = DateTime.Parse(r.GetAttribute("Fecha"), CultureInfo.InvariantCulture);
                doc.RfcEmisor = em.GetAttribute("Rfc"); doc.NombreEmisor = em.GetAttribute("Nombre");
                doc.RfcReceptor = rec.GetAttribute("Rfc"); doc.NombreReceptor = rec.GetAttribute("Nombre");
                doc.Monto = r.GetAttribute("Total"); doc.Efecto = r.GetAttribute("TipoDeComprobante");
            }
            return doc;
        }

        static XmlElement Primero(XmlNode n, string nombre)
        {
            foreach (XmlNode h in n.SelectNodes("descendant-or-self::*"))
                if (h.LocalName == nombre) return (XmlElement)h;
            return null;
        }

        // -------------------------------------------------------------- servicio

        static void Atender(HttpListenerContext c)
        {
            string[] ruta = c.Request.Url.AbsolutePath.Trim('/').Split('/');
            bool reten = ruta[0].StartsWith("reten", StringComparison.OrdinalIgnoreCase);
            string servicio = ruta[ruta.Length - 1];
            XmlDocument sobre = new XmlDocument();
            using (StreamReader sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) sobre.LoadXml(sr.ReadToEnd());
            switch (servicio)
            {
                case "Autenticacion.svc": Responder(c, 200, Autentica(sobre)); return;
                case "SolicitaDescargaService.svc": Responder(c, 200, Solicita(c, sobre, reten)); return;
                case "VerificaSolicitudDescargaService.svc": Responder(c, 200, Verifica(c, sobre)); return;
                case "DescargaMasivaService.svc": Responder(c, 200, Descarga(c, sobre)); return;
            }
            Responder(c, 404, Falla("s:Client", "No existe el servicio " + c.Request.Url.AbsolutePath));
        }

        static void Responder(HttpListenerContext c, int codigo, string xml)
        {
            byte[] b = new UTF8Encoding(false).GetBytes(xml);
            c.Response.StatusCode = codigo;
            c.Response.ContentType = "text/xml; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        static string Sobre(string encabezado, string cuerpo)
        {
            return "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header>" + encabezado + "</s:Header><s:Body>" + cuerpo + "</s:Body></s:Envelope>";
        }

        static string Falla(string codigo, string mensaje)
        {
            return Sobre("", "<s:Fault><faultcode>" + codigo + "</faultcode><faultstring>" + SecurityElement.Escape(mensaje) + "</faultstring></s:Fault>");
        }

        static string Atr(string nombre, object valor)
        {
            return " " + nombre + "=\"" + SecurityElement.Escape(Convert.ToString(valor, CultureInfo.InvariantCulture)) + "\"";
        }

        static string Autentica(XmlDocument sobre)
        {
            XmlElement seguridad = Primero(sobre, "Security");
            if (seguridad == null || Primero(seguridad, "Timestamp") == null || Primero(seguridad, "BinarySecurityToken") == null
                || Primero(seguridad, "SignatureValue") == null || Primero(seguridad, "AutenticaResponse") != null)
                return Falla("a:InvalidSecurity", "An error occurred when verifying security for the message.");
            X509Token(Primero(seguridad, "BinarySecurityToken").InnerText);
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            DateTime ahora = DateTime.UtcNow;
            lock (Tokens) Tokens[token] = ahora.AddMinutes(5);
            return Sobre("<o:Security xmlns:o=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" s:mustUnderstand=\"1\"><u:Timestamp xmlns:u=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" u:Id=\"_0\"><u:Created>"
                + ahora.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "</u:Created><u:Expires>" + ahora.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "</u:Expires></u:Timestamp></o:Security>",
                "<AutenticaResponse xmlns=\"http://DescargaMasivaTerceros.gob.mx\"><AutenticaResult>" + token + "</AutenticaResult></AutenticaResponse>");
        }

        static void X509Token(string base64)
        {
            new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(base64.Trim()));
        }

        /// <summary>"" si el token y la firma están; si no, el código del SAT para la respuesta.</summary>
        static string Revisar(HttpListenerContext c, XmlElement nodo, out string mensaje)
        {
            mensaje = "";
            string auth = c.Request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("WRAP access_token=\"") ? auth.Substring(19).TrimEnd('"') : "";
            DateTime vence;
            bool vigente;
            lock (Tokens) vigente = Tokens.TryGetValue(token, out vence) && vence > DateTime.UtcNow;
            if (!vigente) { mensaje = "Usuario No Válido"; return "300"; }
            if (nodo == null) { mensaje = "XML Mal Formado"; return "301"; }
            XmlElement firma = Primero(nodo, "Signature");
            if (firma == null || Primero(firma, "SignatureValue") == null || Primero(firma, "X509Certificate") == null
                || Primero(firma, "SignatureValue").InnerText.Trim() == "") { mensaje = "Sello Mal Formado"; return "302"; }
            X509Token(Primero(firma, "X509Certificate").InnerText);
            return "";
        }

        static string Solicita(HttpListenerContext c, XmlDocument sobre, bool reten)
        {
            XmlElement op = (XmlElement)sobre.SelectSingleNode("//*[local-name()='Body']/*");
            string operacion = op == null ? "" : op.LocalName;
            XmlElement sol = Primero(sobre, "solicitud");
            string mensaje, cod = Revisar(c, sol, out mensaje);
            string rfc = sol == null ? "" : sol.GetAttribute("RfcSolicitante").ToUpperInvariant();
            Func<string, string, string> respuesta = (codigo, texto) => Sobre("", "<" + operacion + "Response xmlns=\"" + NsSat + "\"><" + operacion + "Result"
                + Atr("RfcSolicitante", rfc) + Atr("CodEstatus", codigo) + Atr("Mensaje", texto) + "/></" + operacion + "Response>");
            if (cod != "") return respuesta(cod, mensaje);
            List<Documento> docs;
            string firma;
            bool metadata = false;
            if (operacion == "SolicitaDescargaFolio")
            {
                string folio = sol.GetAttribute("Folio").ToUpperInvariant();
                if (folio.Length != 36 || reten) return respuesta("301", "XML Mal Formado");
                string dia = rfc + "|" + DateTime.Today.ToString("yyyy-MM-dd");
                lock (FoliosDia)
                {
                    int n; FoliosDia.TryGetValue(dia, out n);
                    if (n >= Opcion("folios-dia", 1000)) return respuesta("5011", "Límite de descargas por folio por día");
                    FoliosDia[dia] = n + 1;
                }
                docs = Documentos.Where(d => !d.Retencion && d.Uuid == folio && (d.RfcEmisor == rfc || d.RfcReceptor == rfc)).ToList();
                firma = "folio|" + rfc + "|" + folio;
            }
            else if (operacion == "SolicitaDescargaEmitidos" || operacion == "SolicitaDescargaRecibidos")
            {
                bool emitidos = operacion == "SolicitaDescargaEmitidos";
                string del = sol.GetAttribute(emitidos ? "RfcEmisor" : "RfcReceptor").ToUpperInvariant();
                string tipo = sol.GetAttribute("TipoSolicitud"), estado = sol.GetAttribute("EstadoComprobante");
                DateTime ini, fin;
                if (del != rfc || (tipo != "CFDI" && tipo != "Metadata") || estado == ""
                    || !DateTime.TryParseExact(sol.GetAttribute("FechaInicial"), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ini)
                    || !DateTime.TryParseExact(sol.GetAttribute("FechaFinal"), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out fin))
                    return respuesta("301", "XML Mal Formado");
                if (fin < ini) return respuesta("301", "La fecha final es anterior a la inicial");
                metadata = tipo == "Metadata";
                // EstadoComprobante is only required to be non-empty and does not filter the
                // documents. In the SAT service it chooses between current and cancelled
                // documents.
                docs = Documentos.Where(d => d.Retencion == reten && (emitidos ? d.RfcEmisor : d.RfcReceptor) == rfc && d.Fecha >= ini && d.Fecha <= fin).ToList();
                if (docs.Count > Opcion("tope", 200000)) return respuesta("5003", "Tope máximo de elementos de la consulta");
                firma = operacion + "|" + reten + "|" + rfc + "|" + tipo + "|" + estado + "|" + sol.GetAttribute("FechaInicial") + "|" + sol.GetAttribute("FechaFinal");
            }
            else return respuesta("301", "XML Mal Formado");
            lock (Solicitudes)
            {
                // Solicitudes idénticas: una en proceso da 5005; después de dos, 5002.
                if (Solicitudes.Values.Any(s => s.Firma == firma && s.Paquetes == null)) return respuesta("5005", "Solicitud duplicada");
                int veces; Firmas.TryGetValue(firma, out veces);
                if (veces >= 2) return respuesta("5002", "Se agotó las solicitudes de por vida");
                Firmas[firma] = veces + 1;
                Solicitud s = new Solicitud { Id = Guid.NewGuid().ToString().ToUpperInvariant(), Rfc = rfc, Firma = firma, Metadata = metadata, Retenciones = reten, Creada = DateTime.UtcNow, Documentos = docs };
                Solicitudes[s.Id] = s;
                return Sobre("", "<" + operacion + "Response xmlns=\"" + NsSat + "\"><" + operacion + "Result" + Atr("IdSolicitud", s.Id)
                    + Atr("RfcSolicitante", rfc) + Atr("CodEstatus", "5000") + Atr("Mensaje", "Solicitud Aceptada") + "/></" + operacion + "Response>");
            }
        }

        static string Verifica(HttpListenerContext c, XmlDocument sobre)
        {
            XmlElement sol = Primero(sobre, "solicitud");
            string mensaje, cod = Revisar(c, sol, out mensaje);
            Func<string, int, string, int, string, string, string> respuesta = (codigo, estado, codEstado, n, texto, ids) => Sobre("",
                "<VerificaSolicitudDescargaResponse xmlns=\"" + NsSat + "\"><VerificaSolicitudDescargaResult" + Atr("CodEstatus", codigo) + Atr("EstadoSolicitud", estado)
                + Atr("CodigoEstadoSolicitud", codEstado) + Atr("NumeroCFDIs", n) + Atr("Mensaje", texto) + ">" + ids + "</VerificaSolicitudDescargaResult></VerificaSolicitudDescargaResponse>");
            if (cod != "") return respuesta(cod, 0, "", 0, mensaje, "");
            Solicitud s;
            lock (Solicitudes) Solicitudes.TryGetValue(sol.GetAttribute("IdSolicitud"), out s);
            if (s == null || s.Rfc != sol.GetAttribute("RfcSolicitante").ToUpperInvariant())
                return respuesta("5004", 0, "", 0, "No se encontró la solicitud", "");
            // With the default listo of 0, a request is finished on its first verification. The
            // SAT service processes requests in the background and reports them as in progress for
            // a while first.
            if ((DateTime.UtcNow - s.Creada).TotalSeconds < Opcion("listo", 0)) return respuesta("5000", 2, "5000", 0, "Solicitud Aceptada", "");
            lock (Solicitudes)
                if (s.Paquetes == null) ArmarPaquetes(s);
            if (s.Documentos.Count == 0) return respuesta("5000", 5, "5004", 0, "No se encontró la información", "");
            return respuesta("5000", 3, "5000", s.Documentos.Count, "Solicitud Aceptada", string.Concat(s.Paquetes.Select(p => "<IdsPaquetes>" + p + "</IdsPaquetes>")));
        }

        static void ArmarPaquetes(Solicitud s)
        {
            s.Paquetes = new List<string>();
            const int tam = 1000;
            for (int i = 0; i * tam < s.Documentos.Count; i++)
            {
                string id = s.Id + "_" + (i + 1).ToString("00");
                List<Documento> parte = s.Documentos.Skip(i * tam).Take(tam).ToList();
                using (MemoryStream ms = new MemoryStream())
                {
                    using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        if (s.Metadata)
                        {
                            StringBuilder b = new StringBuilder("Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~"
                                + (s.Retenciones ? "MontoTotOperacion" : "Monto") + "~EfectoComprobante~Estatus~FechaCancelacion\r\n");
                            foreach (Documento d in parte)
                                b.Append(string.Join("~", d.Uuid, d.RfcEmisor, d.NombreEmisor, d.RfcReceptor, d.NombreReceptor, d.RfcPac,
                                    d.Fecha.ToString("yyyy-MM-dd HH:mm:ss"), d.Certificacion.ToString("yyyy-MM-dd HH:mm:ss"), d.Monto, d.Efecto, "1", "")).Append("\r\n");
                            using (Stream e = z.CreateEntry(id + ".txt").Open()) { byte[] t = Encoding.UTF8.GetBytes(b.ToString()); e.Write(t, 0, t.Length); }
                        }
                        else
                            foreach (Documento d in parte)
                                using (Stream e = z.CreateEntry(d.Uuid + ".xml").Open()) e.Write(d.Xml, 0, d.Xml.Length);
                    }
                    lock (Paquetes) Paquetes[id] = ms.ToArray();
                }
                s.Paquetes.Add(id);
            }
        }

        static string Descarga(HttpListenerContext c, XmlDocument sobre)
        {
            XmlElement pet = Primero(sobre, "peticionDescarga");
            string mensaje, cod = Revisar(c, pet, out mensaje);
            Func<string, string, string, string> respuesta = (codigo, texto, paquete) => Sobre(
                "<h:respuesta xmlns:h=\"" + NsSat + "\" xmlns=\"" + NsSat + "\"" + Atr("CodEstatus", codigo) + Atr("Mensaje", texto) + "/>",
                "<RespuestaDescargaMasivaTercerosSalida xmlns=\"" + NsSat + "\"><Paquete>" + paquete + "</Paquete></RespuestaDescargaMasivaTercerosSalida>");
            if (cod != "") return respuesta(cod, mensaje, "");
            string id = pet.GetAttribute("IdPaquete");
            byte[] zip;
            lock (Paquetes)
            {
                Solicitud s = null;
                if (Paquetes.TryGetValue(id, out zip)) lock (Solicitudes) s = Solicitudes[id.Substring(0, id.LastIndexOf('_'))];
                if (s == null || s.Rfc != pet.GetAttribute("RfcSolicitante").ToUpperInvariant())
                    return respuesta("5007", "No existe el paquete solicitado", "");
                int n; Descargas.TryGetValue(id, out n);
                if (n >= 2) return respuesta("5008", "Máximo de descargas permitidas", "");
                Descargas[id] = n + 1;
            }
            return respuesta("5000", "Solicitud Aceptada", Convert.ToBase64String(zip));
        }
    }
}
