/*
 * Starts either an unattended run or a WinForms window, depending on the arguments. It also keeps
 * one folder per taxpayer holding the e.firma certificate, the key, the password as produced by
 * DesktopServices.Encrypt, and one JSON ".sol" file for each download request sent to the SAT.
 * Contribuyente.Crear validates a certificate and fills the folder, and the constructor only opens
 * a folder that already exists. The public request, verify and download methods hold Candado.Tomar
 * on the folder while a private variant calls Servicio and rewrites the ".sol" file.
 * ObtenerSolicitudes reads those files back into a table, and Directorios resolves the root
 * folders and creates them on demand.
 */
using Caltafen;
using Caltafen.Serialize;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using talnoza.cfdi.v33;
using talnoza.API.WinForms;
using Solicita = descargaSAT.SAT.Solicitud;
using Verifica = descargaSAT.SAT.VerificaSolicitud;
using Descarga = descargaSAT.SAT.Descarga;
using talnoza.winShellAPI;

namespace descargaSAT
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Vuelta.EsVuelta chooses the mode from the arguments. Only the unattended path yields
            // a meaningful exit code, and the window path always returns 0.
            if (Vuelta.EsVuelta(args)) return Desatendido(args);
            Interfaz(args);
            return 0;
        }

        // Ejecución sin interfaz: cualquier excepción termina el proceso con el código 50.
        static int Desatendido(string[] args)
        {
            // The try/catch only sees exceptions on this thread, so this handler makes a failure
            // on any other thread end the process with the same code 50.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Environment.Exit(50);
            try
            {
                return Vuelta.Ejecutar(args);
            }
            catch (Exception) { return 50; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Interfaz(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // The form receives the first argument, or an empty string when there are no
            // arguments.
            System.Windows.Forms.Application.Run(new frmMain(args.Length > 0 ? args[0] : ""));
        }
    }

    // Cada contribuyente se guarda en un subdirectorio dentro de "talnoza/machine/rfc" en la carpeta de datos comunes de aplicación de este equipo
    // El subdirectorio lleva el RFC del contribuyente y dentro tiene el certificado y la llave de la firma electrónica, los datos de la representación legal y
    // un archivo por cada solicitud que se envíe al SAT. Estos archivos tienen la extensión ".sol".
    //
    // Cada archivo ".sol" se escribe con formato JSON. Dentro del archivo se coloca el ID que el SAT le asigna a la
    // solicitud, cuando fue enviada, que resultado recibió de inicio y si existe una verificación posterior, los datos que el SAT regresa a la verificación.
    public class Contribuyente
    {
        /// <summary>
        /// Holds the taxpayer folder. It is set once in the constructor and read through
        /// Directorio.
        /// </summary>
        string path;
        // Solo se intenta crear un contribuyente con un certificado de la firma electrónica a través de este método, así con este método se garantiza que esté bien, que este vigente
        // que se pueda hacer login en el SAT con la firma, y crear el subdirectorio para este contribuyente, copiar los archivos y crear el subdirectorio.
        public static Contribuyente Crear(string cer, string key, string pwd)
        {
            // The checks run in order (load, validity, RFC, then a live token request to the SAT)
            // before anything touches the disk, so a rejected certificate leaves no folder behind.
            infoCer ic = new infoCer();
            ic.Password = pwd;
            ic.Load(cer, key);
            if (!ic.EstoyVigente) throw new Exception("El certificado e.Firma presentado está vencido");
            if (string.IsNullOrWhiteSpace(ic.RFC)) throw new Exception("No se pudo recuperar información del certificado.");
            if (string.IsNullOrWhiteSpace(Servicio.ObtenerToken(Servicio.CargarFIEL(cer, key, pwd)))) throw new Exception("No se pudo validar la e.Firma presentada con el SAT");

            // The folder is named with the trimmed RFC, and the same trimmed value is passed to
            // the constructor at the end, so the constructor finds it.
            string destino = Path.Combine(Directorios.Trabajo, ic.RFC.Trim());
            if (!Directory.Exists(destino)) Directory.CreateDirectory(destino);
            // Copies overwrite existing files, so registering the same RFC again replaces its
            // certificate, key and password.
            File.Copy(cer, Path.Combine(destino, "e.firma.cer"), true);
            File.Copy(key, Path.Combine(destino, "e.firma.key"), true);
            File.WriteAllText(Path.Combine(destino, "e.firma.pwd"), DesktopServices.Encrypt(pwd));
            Dictionary<string, object> props = new Dictionary<string, object>();
            props["razonsocial"] = ic.EmitidoPara;
            // A 12-character RFC is the case EsPersonaMoral treats as a legal entity. Only that
            // case stores the representative RFC and writes e.firma.jsn. With 13 characters the
            // dictionary is built but never saved, so the constructor leaves name, representative
            // and email empty.
            if(ic.RFC.Length==12) props["rfcreplegal"] = ic.RfcRepLegal; else props["rfcreplegal"] = "";

            if (ic.TodosLosCampos.ContainsKey("E")) props["email"] = ic.TodosLosCampos["E"]; else props["email"] = "";
            if(ic.RFC.Length==12) File.WriteAllText(Path.Combine(destino, "e.firma.jsn"), DesktopServices.JSONSerialize(props));

            return new Contribuyente(ic.RFC.Trim());
        }

        #region miembros y propiedades

        string _razonsocial = "";
        string _rfcreplegal = "";
        string _email = "";
        string _rfc;
        /// <summary>
        /// The constructor needs the folder and the .cer, .key and .pwd files and throws on the
        /// first one missing. e.firma.jsn is optional.
        /// </summary>
        public Contribuyente(string rfc)
        {
            // Solo se crean contribuyentes si existe un directorio con el RFC en el directorio de trabajo
            if (!Directory.Exists(Path.Combine(Directorios.Trabajo, rfc))) throw new Exception("No existe información de seguridad en este equipo para el contribuyente con el RFC " + rfc);
            path = Path.Combine(Directorios.Trabajo, rfc);
            _rfc = rfc;

            if (!File.Exists(Path.Combine(path, "e.firma.cer"))) throw new Exception("No se encuentra la e.Firma [cer]");
            if (!File.Exists(Path.Combine(path, "e.firma.key"))) throw new Exception("No se encuentra la e.Firma [key]");
            if (!File.Exists(Path.Combine(path, "e.firma.pwd"))) throw new Exception("No se encuentra la e.Firma [pwd]");
            if (File.Exists(Path.Combine(path, "e.firma.jsn")))
            {
                // A key that is absent keeps its "" default, and a null value becomes "".
                Dictionary<string, object> props = DesktopServices.JSONDeserialize(File.ReadAllText(Path.Combine(path, "e.firma.jsn"))) as Dictionary<string, object>;
                if (props.ContainsKey("razonsocial")) _razonsocial = (props["razonsocial"] ?? "").ToString();
                if (props.ContainsKey("rfcreplegal")) _rfcreplegal = (props["rfcreplegal"] ?? "").ToString();
                if (props.ContainsKey("email")) _email = (props["email"] ?? "").ToString();
            }
        }
        /// <summary>
        /// The password is read and decrypted on every call, never cached. Any failure in reading,
        /// decrypting or loading is rethrown with the original as the inner exception.
        /// </summary>
        public X509Certificate2 ObtenerEFirma()
        {
            try
            {
                return Servicio.CargarFIEL(Path.Combine(Directorio, "e.firma.cer"), Path.Combine(Directorio, "e.firma.key"), DesktopServices.Decrypt(File.ReadAllText(Path.Combine(Directorio, "e.firma.pwd"))));
            }
            catch (Exception e)
            {
                throw new Exception("No se puede cargar el certificado e.Firma", e);
            }
        }
        #endregion

        #region solicitudes
        public DataTable ObtenerSolicitudes()
        {
            DataTable dt = new DataTable(RFC);
            dt.Columns.Add("id", typeof(string)).Caption = "ID";
            dt.Columns.Add("fenvio", typeof(DateTime)).Caption = "Enviada";
            dt.Columns.Add("fverif", typeof(DateTime)).Caption = "Verificada";
            dt.Columns.Add("edosol", typeof(string)).Caption = "Estado";
            dt.Columns.Add("finicial", typeof(DateTime)).Caption = "F. Inicial";
            dt.Columns.Add("ffinal", typeof(DateTime)).Caption = "F. Final";
            dt.Columns.Add("tiposol", typeof(string)).Caption = "Tipo solicitud";
            dt.Columns.Add("tipodoc", typeof(string)).Caption = "Tipo documentos";
            dt.Columns.Add("codsat", typeof(string)).Caption = "Código SAT";
            dt.Columns.Add("msgsat", typeof(string)).Caption = "Mensaje SAT";
            dt.Columns.Add("metadata", typeof(bool)).Caption = "Metadatos";
            dt.Columns.Add("archivos", typeof(Int32)).Caption = "Archivos";
            dt.Columns.Add("paquetes", typeof(string)).Caption = "Paquetes";

            // Each file has its own try block, so a missing, unreadable or malformed ".sol" file
            // drops only its own row and the others still load.
            foreach (var file in Directory.EnumerateFiles(Directorio, "*.sol"))
            {
                try
                {
                    DataRow dr = dt.NewRow();
                    Dictionary<string, object> props = DesktopServices.JSONDeserialize(File.ReadAllText(file)) as Dictionary<string, object>;
                    dr["id"] = getVal(props, "id", "");
                    dr["fenvio"] = getVal<DateTime?>(props, "fenvio", null) ?? DBNull.Value;
                    dr["fverif"] = getVal<DateTime?>(props, "fverif", null) ?? DBNull.Value;
                    dr["finicial"] = getVal<DateTime?>(props, "finicial", null) ?? DBNull.Value;
                    dr["ffinal"] = getVal<DateTime?>(props, "ffinal", null) ?? DBNull.Value;
                    dr["tiposol"] = getVal(props, "tiposol", "");
                    dr["tipodoc"] = getVal(props, "tipodoc", "");
                    dr["msgsat"] = getVal(props, "msgsat", "");
                    dr["codsat"] = getVal(props, "codsat", "");
                    dr["archivos"] = getVal(props, "archivos", 0);
                    dr["metadata"] = getVal(props, "metadata", false);
                    dr["paquetes"] = getVal(props, "paquetes", "");
                    // edosol is stored as the number that verification returns. A missing value
                    // gives 0, "Desconocido", and a number outside 0–6 matches no case and leaves
                    // the column null.
                    switch ((int)getVal(props, "edosol", 0))
                    {
                        case 0: dr["edosol"] = "Desconocido"; break;
                        case 1: dr["edosol"] = "Aceptada"; break;
                        case 2: dr["edosol"] = "En proceso"; break;
                        case 3: dr["edosol"] = "Terminada"; break;
                        case 4: dr["edosol"] = "Error"; break;
                        case 5: dr["edosol"] = "Rechazada"; break;
                        case 6: dr["edosol"] = "Vencida"; break;
                    }
                    dt.Rows.Add(dr);
                }
                catch (Exception) { }
            }
            dt.DefaultView.Sort = "fenvio desc";
            // ToTable copies the rows in the view's order, so the caller gets the newest
            // submissions first without depending on the view.
            return dt.DefaultView.ToTable();
        }
        /// <summary>
        /// Returns object so callers can apply "?? DBNull.Value" to a null default. A missing key
        /// or null value gives the default. Dates of Kind Utc are shown as local time. Ints and
        /// bools go through Convert because JSON numbers may come back as another numeric type.
        /// Anything else is cast directly, so a non-string in a string field throws, and
        /// ObtenerSolicitudes then drops that row.
        /// </summary>
        object getVal<T>(Dictionary<string, object> dic, string fieldName, T defValue)
        {
            if (!dic.ContainsKey(fieldName)) return defValue;
            if (dic[fieldName] == null) return defValue;
            if (typeof(T) == typeof(DateTime?)) { DateTime d = Convert.ToDateTime(dic[fieldName]); return d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d; }
            if (typeof(T) == typeof(int)) return Convert.ToInt32(dic[fieldName]);
            if (typeof(T) == typeof(bool)) return Convert.ToBoolean(dic[fieldName]);
            return (T)dic[fieldName];
        }
        /// <summary>
        /// Takes the folder lock under the name "interfaz" and asks for the day-rounded final time
        /// (finalExacto false).
        /// </summary>
        public string EnviarSolicitud(DateTime inicio, DateTime final, TipoSolicitud tiposolicitud, bool metadata, TipoDocumento tipodoc, string[] uuids = null)
        {
            using (Candado.Tomar(Directorio, "interfaz"))
            {
                return EnviarSolicitudSinCandado(inicio, final, tiposolicitud, metadata, tipodoc, false);
            }
        }

        // Igual que EnviarSolicitud pero el SAT respeta la fecha y hora finales exactas.
        public string EnviarSolicitudExacta(DateTime inicio, DateTime final, TipoSolicitud tiposolicitud, bool metadata, TipoDocumento tipodoc)
        {
            using (Candado.Tomar(Directorio, "interfaz"))
            {
                return EnviarSolicitudSinCandado(inicio, final, tiposolicitud, metadata, tipodoc, true);
            }
        }

        /// <summary>
        /// Shared by both public senders, which must already hold the lock. This method does not
        /// take it.
        /// </summary>
        string EnviarSolicitudSinCandado(DateTime inicio, DateTime final, TipoSolicitud tiposolicitud, bool metadata, TipoDocumento tipodoc, bool finalExacto)
        {
            Solicita.RespuestaSolicitudDescMasTercero solicitud = Servicio.SolicitarDescarga(ObtenerEFirma(), RFC, tiposolicitud, tipodoc, inicio, final, metadata, finalExacto);

            // Fecha final con la que el SAT registra la solicitud.
            DateTime efectivaSat = finalExacto ? final : new DateTime(final.Year, final.Month, final.Day, 23, 59, 59);
            // Only status "5000" counts as accepted, and any other code throws with the code and
            // message. For example, a non-exact final of 10:30 is recorded as 23:59:59 that same
            // day.
            if (solicitud.CodEstatus == "5000")
            {
                string fname = Path.Combine(Directorio, solicitud.IdSolicitud + ".sol");
                // If the SAT returns an ID that already has a file, that file is not overwritten.
                // It is refreshed through verification, which keeps its existing fields.
                if (!File.Exists(fname))
                {
                    Dictionary<string, object> props = new Dictionary<string, object>();
                    props["id"] = solicitud.IdSolicitud;
                    props["fenvio"] = DateTime.Now;
                    // The requested bounds are stored as DateTime for display. The *_sat strings
                    // keep the bounds in invariant "yyyy-MM-ddTHH:mm:ss" form, with the final as
                    // the SAT effective value.
                    props["finicial"] = inicio;
                    props["ffinal"] = final;
                    props["tiposol"] = tiposolicitud == TipoSolicitud.Recibidos ? "Recibidos" : "Emitidos";
                    props["tipodoc"] = tipodoc == TipoDocumento.CFDI ? "CFDI" : "CR";
                    props["codsat"] = solicitud.CodEstatus;
                    props["msgsat"] = solicitud.Mensaje;
                    props["metadata"] = metadata;
                    props["finicial_sat"] = inicio.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    props["ffinal_sat"] = efectivaSat.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    File.WriteAllText(fname, DesktopServices.JSONSerialize(props));
                }
                else VerificarSolicitudSinCandado(solicitud.IdSolicitud, tiposolicitud);
            }
            else throw new Exception(solicitud.CodEstatus + " - " + solicitud.Mensaje);

            return solicitud.IdSolicitud;
        }

        // Solicitud por folio fiscal (UUID) de un solo CFDI.
        public string EnviarSolicitudFolio(string uuid, TipoSolicitud tiposolicitud)
        {
            using (Candado.Tomar(Directorio, "interfaz"))
            {
                Solicita.RespuestaSolicitudDescMasTercero solicitud = Servicio.SolicitarDescargaFolio(ObtenerEFirma(), RFC, uuid);
                // Unlike the date-range request, this one also rejects a "5000" answer that has an
                // empty ID, because the ID becomes the file name.
                if (solicitud.CodEstatus != "5000" || string.IsNullOrWhiteSpace(solicitud.IdSolicitud))
                    throw new Exception(solicitud.CodEstatus + " - " + solicitud.Mensaje);

                string fname = Path.Combine(Directorio, solicitud.IdSolicitud + ".sol");
                if (!File.Exists(fname))
                {
                    // No finicial/ffinal are written, so ObtenerSolicitudes shows those columns as
                    // null for folio requests. The folio is saved trimmed and upper-cased.
                    Dictionary<string, object> props = new Dictionary<string, object>();
                    props["id"] = solicitud.IdSolicitud;
                    props["fenvio"] = DateTime.Now;
                    props["tiposol"] = tiposolicitud == TipoSolicitud.Recibidos ? "Recibidos" : "Emitidos";
                    props["tipodoc"] = "CFDI";
                    props["codsat"] = solicitud.CodEstatus;
                    props["msgsat"] = solicitud.Mensaje;
                    props["metadata"] = false;
                    props["folio"] = uuid.Trim().ToUpper();
                    File.WriteAllText(fname, DesktopServices.JSONSerialize(props));
                }
                return solicitud.IdSolicitud;
            }
        }

        // Lee un archivo ".sol". Devuelve null si no existe o si no se puede leer como JSON.
        public Dictionary<string, object> LeerSolicitud(string id)
        {
            // The ID is used directly as the file name inside the taxpayer folder.
            string fname = Path.Combine(Directorio, id + ".sol");
            if (!File.Exists(fname)) return null;
            try
            {
                return DesktopServices.JSONDeserialize(File.ReadAllText(fname)) as Dictionary<string, object>;
            }
            catch (Exception) { return null; }
        }

        public void DescargarPaquete(string id, TipoDocumento tipodoc)
        {
            using (Candado.Tomar(Directorio, "interfaz"))
            {
                DescargarPaqueteSinCandado(id, tipodoc);
            }
        }

        void DescargarPaqueteSinCandado(string id, TipoDocumento tipodoc)
        {
            // Servicio.TipoDocumento is shared static state. It is set before the download, and
            // verification also changes it.
            Servicio.TipoDocumento = tipodoc;
            X509Certificate2 cert = ObtenerEFirma();
            // Any zip left from an earlier download of this package is deleted first, because the
            // new download writes to the same path.
            if (File.Exists(Path.Combine(Directorio, id + ".zip"))) File.Delete(Path.Combine(Directorio, id + ".zip"));

            Descarga.RespuestaDescargaMasivaTerceros r = Servicio.DescargarPaquete(cert, RFC, Servicio.TipoDocumento, id, Path.Combine(Directorio, id + ".zip"));
            // The download is treated as failed unless the status is "5000", even if a file was
            // written.
            if (r.CodEstatus != "5000")
                throw new Exception(r.CodEstatus + " - " + r.Mensaje);
        }

        public void VerificarSolicitud(string id, TipoSolicitud tipo)
        {
            using (Candado.Tomar(Directorio, "interfaz"))
            {
                VerificarSolicitudSinCandado(id, tipo);
            }
        }

        /// <summary>
        /// Callers must hold the folder lock. The public VerificarSolicitud and
        /// EnviarSolicitudSinCandado both do.
        /// </summary>
        void VerificarSolicitudSinCandado(string id, TipoSolicitud tipo)
        {
            string fname = Path.Combine(Directorio, id + ".sol");
            Dictionary<string, object> props = null;
            if (File.Exists(fname))
            {
                // Defaults to CFDI and switches to CR only when the stored tipodoc says so,
                // case-insensitively. Without a file, CFDI is kept from the last assignment or
                // Servicio's own state.
                Servicio.TipoDocumento = TipoDocumento.CFDI;
                props = DesktopServices.JSONDeserialize(File.ReadAllText(fname)) as Dictionary<string, object>;
                // Once a request has recorded more than zero files, it is never queried again, and
                // the file stays as it is.
                if (props.ContainsKey("archivos") && props["archivos"] != null && Convert.ToInt32(props["archivos"]) > 0) return;
                if (props.ContainsKey("tipodoc") && props["tipodoc"]!=null && props["tipodoc"].ToString().ToUpper() == "CR") Servicio.TipoDocumento = TipoDocumento.CR;
            }
            else
            {
                // When no file exists, a new one is created holding only the ID plus the
                // verification fields below.
                props = new Dictionary<string, object>();
                props["id"] = id;
            }

            Verifica.RespuestaVerificaSolicitudDescMasTercero s = Servicio.ConsultarSolicitud(ObtenerEFirma(), Servicio.TipoDocumento, RFC, id);
            // The verification fields overwrite earlier values, and edosol is stored as the number
            // that ObtenerSolicitudes maps to text.
            props["archivos"] = s.NumeroCFDIs;
            props["paquetes"] = OneString(s.IdsPaquetes);
            props["edosol"] = s.EstadoSolicitud;
            props["codedosol"] = s.CodigoEstadoSolicitud;
            props["codsat"] = s.CodEstatus;
            props["msgsat"] = s.Mensaje;
            props["fverif"] = DateTime.Now;
            File.WriteAllText(fname, DesktopServices.JSONSerialize(props));
        }

        /// <summary>
        /// Joins package IDs with commas after trimming each one. For example, {" a", "b "} gives
        /// "a,b", and null or an empty array gives "".
        /// </summary>
        string OneString(string[] l)
        {
            if (l == null) return "";
            if (l.Length < 1) return "";
            string r = "";
            foreach (string s in l) r = r + s.Trim() + ",";
            return r.Trim(',');
        }
        #endregion

        #region propiedades del contribuyente con el e.firma
        public string RFC { get { return _rfc; } }
        public string RazonSocial { get { return _razonsocial; } }
        public string RFC_RepresentanteLegal { get { return _rfcreplegal; } }
        public string CorreoElectronico { get { return _email; } }
        /// <summary>
        /// Twelve characters after trimming identify a legal entity, and thirteen a natural person,
        /// in the sense this class and Crear use.
        /// </summary>
        public bool EsPersonaMoral { get { return RFC.Trim().Length == 12; } }
        public string Directorio { get { return path; } }
        #endregion

        public override string ToString()
        {
            return RFC;
        }
    }

    public class Directorios
    {
        /// <summary>
        /// Builds one Contribuyente for each subfolder, keyed by the upper-cased folder name.
        /// Because the constructor throws when files are missing, one incomplete folder makes the
        /// whole call throw.
        /// </summary>
        public static IDictionary<string, Contribuyente> ObtenerContribuyentes()
        {
            Dictionary<string, Contribuyente> r = new Dictionary<string, Contribuyente>();
            foreach (string dir in Directory.EnumerateDirectories(Trabajo))
                r[Path.GetFileNameWithoutExtension(dir).ToUpper()] = new Contribuyente(Path.GetFileNameWithoutExtension(dir));
            return r;
        }
        public static string MisCFDIs { get {
                // Lives under the user's Personal (Documents) folder and is created on first
                // access.
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mis CFDIs [SAT México]");
                if (!Directory.Exists(p)) Directory.CreateDirectory(p);
                return p;
            } }
        public static string Trabajo
        {
            get {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talnoza", "machine", "rfc");
                // Checked and created on every access, so the property can be used before any
                // taxpayer is registered.
                if (!Directory.Exists(p)) Directory.CreateDirectory(p);
                return p;
            }
        }
        static string _destino = "";
        public static string Destino
        {
            get
            {
                // An empty or whitespace value falls back to MisCFDIs. The folder is recreated if
                // it was deleted since it was set.
                if (string.IsNullOrWhiteSpace(_destino)) _destino = MisCFDIs;
                if (!Directory.Exists(_destino)) Directory.CreateDirectory(_destino);
                return _destino;
            }
            set
            {
                // The folder is created as soon as the value is set, so a path that cannot be
                // created throws here rather than at use.
                _destino = value;
                if (!Directory.Exists(_destino)) Directory.CreateDirectory(_destino);
            }
        }
    }
}
