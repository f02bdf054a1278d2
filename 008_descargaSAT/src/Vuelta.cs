/*
 * Runs one unattended pass for a single RFC. Ejecutar parses the name=value arguments and the
 * config. Correr takes the per-RFC lock and then works in order: it verifies open SAT download
 * requests, processes their packages, folds in requests found only as .sol files, reconciles
 * stored metadata against XML on disk, and sends new requests within a daily quota. One
 * EstadoVuelta is loaded at the start and saved at the end, and every step shares it: requests,
 * used request signatures, per-UUID recovery and per-year history. RevisarXml must run before
 * planning, because it fills the monthly counts and missing-UUID maps that the history and
 * recovery steps read. Every exit of Correr goes through Terminar, which writes ultima_vuelta.json
 * and prints one JSON result line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using talnoza.cfdi;
using talnoza.winShellAPI;

namespace descargaSAT
{
    /// <summary>
    /// La vuelta de descargaSAT: un solo turno que avanza el día y se va.
    ///
    ///  1. verifica las solicitudes que siguen abiertas;
    ///  2. descarga sus paquetes y extrae el XML a Mis CFDIs;
    ///  3. lee los paquetes de metadata y reconcilia: lo que no se ve como vigente
    ///     en Emitidos o Recibidos queda como faltante;
    ///  4. pide XML por mes, metadata de los meses de la ventana,
    ///     recuperación de UUID por folio o rango, y el historial completo.
    /// </summary>
    public class Vuelta
    {
        /// <summary>
        /// Single text format for every date kept in state and in request signatures. Signatures
        /// are compared as strings, so a different format would stop earlier signatures from
        /// matching new ones.
        /// </summary>
        public const string FormatoFecha = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Number of years back from today that InicioAnio lets the history reach.
        /// RevisarRechazoInicio also treats the year this many years back as an oldest year.
        /// </summary>
        private const int AniosSat = 5;

        /// <summary>
        /// Uses the invariant culture so stored dates do not depend on the machine's regional
        /// settings.
        /// </summary>
        public static string F(DateTime d)
        {
            return d.ToString(FormatoFecha, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses dates written by F and the other shapes found in state, .sol files and metadata.
        /// It returns null for blank or unparseable text, so callers can chain fallbacks with ??,
        /// as in P(s.enviada) ?? P(s.creada) ?? _ahora.
        /// </summary>
        public static DateTime? P(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime r;
            string[] f = new string[] { FormatoFecha, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss.fffffff" };
            // Exact formats are tried first on the trimmed text. The lenient invariant-culture
            // TryParse is only a last resort for any other shape.
            if (DateTime.TryParseExact(s.Trim(), f, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out r)) return r;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out r)) return r;
            return null;
        }

        /// <summary>Recorta para la bitácora y los resúmenes. El mensaje del SAT
        /// trae un WRAP access_token="..." de varios miles de caracteres; quitarlo
        /// antes de recortar, o la bitácora se llena de tokens que caducan.</summary>
        public static string Limpio(string s)
        {
            // Null becomes an empty string, so callers can store the result without checking it.
            if (s == null) return "";
            s = Regex.Replace(s, @"WRAP access_token=""[^""]*""", "WRAP access_token=\"***\"");
            // Tag stripping only matches tags up to 2000 characters long, so a stray '<' with no
            // nearby '>' is left alone. Each tag becomes a space, and the next step collapses it.
            s = Regex.Replace(s, @"<[^>]{0,2000}>", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // Whitespace is collapsed before the length check. A message of 450 characters comes
            // back as its first 300.
            return s.Length > 300 ? s.Substring(0, 300) : s;
        }

        private readonly string _rfc;
        private readonly string _dirRfc;
        private readonly string _raiz;
        private readonly ConfigVuelta _cfg;
        private readonly List<string> _forzar;
        private readonly Bitacora _log;
        /// <summary>
        /// Fixed start time of the pass. Time windows such as Reciente, pruning and the UUID grace
        /// period measure from it, while timestamps written into state use DateTime.Now.
        /// </summary>
        private readonly DateTime _ahora = DateTime.Now;
        private EstadoVuelta _estado;
        private Contribuyente _ct;
        private Candado _candado;
        /// <summary>
        /// _satOk counts every SAT answer, including coded rejections. _satFallas counts failures
        /// that carry no SAT code. Correr derives the exit code from both, and _errores counts
        /// local and unexpected-rejection errors.
        /// </summary>
        private int _satOk, _satFallas, _errores;
        private int _xmlNuevos, _metaNuevos, _solNuevas, _verificadas;
        /// <summary>
        /// Set by Falla after three uncoded failures in a pass with no successful call. From then
        /// on the planners and downloads stop calling the SAT.
        /// </summary>
        private bool _satCaido;
        /// <summary>
        /// Counts of 5002 and 5005 rejections in this pass. When nothing else failed, they are
        /// reported in the closing message.
        /// </summary>
        private int _agotadas, _duplicadas;
        /// <summary>
        /// _sinReintento5002 stops PedirPeriodo from retrying after a second 5002 in the same pass.
        /// _frenoHoy is today's history brake, loaded from state or set by Frenar.
        /// </summary>
        private bool _sinReintento5002, _frenoHoy;
        /// <summary>
        /// Signatures of every request already sent, seeded by CargarFirmas and extended by Anotar.
        /// FinalUnico uses it to avoid sending an identical request twice.
        /// </summary>
        private HashSet<string> _usadas;
        private string _ultimoError = "";
        /// <summary>
        /// Months that received new XML or metadata in this pass. Their indice.json is rebuilt near
        /// the end of Correr.
        /// </summary>
        private readonly HashSet<string> _mesesTocados = new HashSet<string>();
        /// <summary>
        /// _priorizar holds the validated month keys from the command line. _priorizados collects
        /// those handled in this pass and is reported in ultima_vuelta.json.
        /// </summary>
        private List<string> _priorizar = new List<string>();
        private readonly List<string> _priorizados = new List<string>();

        /// <summary>
        /// Any type other than "E" is treated as received.
        /// </summary>
        private static string Dir(string tipo)
        {
            return tipo == "E" ? "Emitidos" : "Recibidos";
        }

        /// <summary>Carpeta de los XML: CFDI o retenciones, emitidos o recibidos.</summary>
        public static string Dir(string tdc, string tipo)
        {
            // Dir("CR","E") gives Retenciones\Emitidas, while Dir("CFDI","R") gives Recibidos.
            if (tdc == "CR") return Path.Combine("Retenciones", tipo == "E" ? "Emitidas" : "Recibidas");
            return Dir(tipo);
        }

        private static string NombreTipo(string tipo)
        {
            return tipo == "E" ? "emitidos" : "recibidos";
        }

        private static string NombreTipo(string tdc, string tipo)
        {
            // These names appear in metadata file names and in the tipo field of each metadata
            // file.
            if (tdc == "CR") return tipo == "E" ? "retenciones-emitidas" : "retenciones-recibidas";
            return NombreTipo(tipo);
        }

        private static TipoDocumento TD(string tdc)
        {
            return tdc == "CR" ? TipoDocumento.CR : TipoDocumento.CFDI;
        }

        /// <summary>Prefijo de las llaves del historial.</summary>
        private static string Pref(string tdc)
        {
            return tdc == "CR" ? "cr" : "hist";
        }

        private static TipoSolicitud TS(string tipo)
        {
            return tipo == "E" ? TipoSolicitud.Emitidos : TipoSolicitud.Recibidos;
        }

        /// <summary>
        /// The four states in which a request still needs verification or package processing;
        /// "lista" means verified but with packages pending. Every other state is final, and only
        /// final requests are pruned by Podar.
        /// </summary>
        private static bool Abierta(SolicitudVuelta s)
        {
            return s.estado == "pendiente" || s.estado == "en_curso" || s.estado == "por_vencer" || s.estado == "lista";
        }

        private string RutaEstado { get { return Path.Combine(_dirRfc, "estado", "solicitudes.json"); } }

        public static bool EsVuelta(string[] args)
        {
            // The flag is matched case-insensitively anywhere in the argument list.
            return args != null && args.Any(a => string.Equals(a, "--vuelta", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Validation failures return code 40 through Salida without taking the lock or touching
        /// state. Otherwise one Vuelta instance runs the pass and returns its code.
        /// </summary>
        public static int Ejecutar(string[] args)
        {
            Dictionary<string, string> arg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string a in args)
            {
                // Arguments without '=', or starting with it, are skipped. Leading dashes are
                // trimmed from the name, so --rfc=X and rfc=X are the same, and a repeated name
                // keeps its last value.
                int i = a.IndexOf('=');
                if (i <= 0) continue;
                arg[a.Substring(0, i).Trim().TrimStart('-')] = a.Substring(i + 1).Trim().Trim('"');
            }
            string rfc = arg.ContainsKey("rfc") ? arg["rfc"].Trim().ToUpperInvariant() : "";
            // The RFC is uppercased before the check. It must be three or four letters (Ñ and &
            // allowed), six digits and three letters or digits.
            if (!Regex.IsMatch(rfc, @"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$"))
                return Salida(null, 40, "RFC no indicado o inválido. Uso: descargaSAT.exe --vuelta rfc=RFC [raiz=CARPETA] [config=ARCHIVO] [seco=1] [forzar=LLAVES]");

            string dirRfc = Path.Combine(Directorios.Trabajo, rfc);
            if (!Directory.Exists(dirRfc))
                return Salida(null, 40, "No existe la carpeta del RFC en " + Directorios.Trabajo + " (dar de alta la e.firma en descargaSAT)");

            // An empty raiz= falls back to the default CFDI folder, just like a missing one.
            string raiz = arg.ContainsKey("raiz") && arg["raiz"] != "" ? arg["raiz"] : Directorios.MisCFDIs;
            ConfigVuelta cfg;
            try
            {
                // vuelta.json in the RFC folder is read first. A config= file replaces it as a
                // whole; the two are not merged.
                cfg = Json.Leer<ConfigVuelta>(Path.Combine(dirRfc, "vuelta.json"));
                if (arg.ContainsKey("config") && arg["config"] != "") cfg = Json.Leer<ConfigVuelta>(arg["config"]);
            }
            catch (Exception ex) { return Salida(dirRfc, 40, "Configuración ilegible: " + ex.Message); }
            // Only "1" or "true" turns dry mode on. Any other value of seco= turns it off, even if
            // the file enabled it.
            if (arg.ContainsKey("seco")) cfg.seco = arg["seco"] == "1" || arg["seco"].ToLower() == "true";
            // With no types configured, both are processed, received first. This order also sets
            // the order of steps in the request plan.
            if (cfg.tipos == null || cfg.tipos.Count == 0) cfg.tipos = new List<string> { "R", "E" };
            List<string> forzar = new List<string>();
            if (arg.ContainsKey("forzar"))
                forzar = arg["forzar"].Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
            // Llaves a priorizar. Validar las que trae la línea.
            List<string> priorizar = new List<string>();
            if (arg.ContainsKey("priorizar"))
                priorizar = arg["priorizar"].Split(',').Select(s => s.Trim().ToUpperInvariant())
                    .Where(s => Regex.IsMatch(s, @"^(CFDI|CR)-[RE]-[0-9]{4}-[0-9]{2}$")).ToList();

            // The priority list is set through an object initializer because the constructor does
            // not take it.
            Vuelta t = new Vuelta(rfc, dirRfc, raiz, cfg, forzar) { _priorizar = priorizar };
            return t.Correr();
        }

        /// <summary>
        /// Prints the single JSON line the caller reads. Console errors are swallowed so the code
        /// is still returned.
        /// </summary>
        private static int Salida(string dirRfc, int codigo, string mensaje)
        {
            try { Console.Out.WriteLine("{\"codigo\":" + codigo + ",\"mensaje\":" + Json.Cadena(Limpio(mensaje)) + "}"); }
            catch (Exception) { }
            return codigo;
        }

        private Vuelta(string rfc, string dirRfc, string raiz, ConfigVuelta cfg, List<string> forzar)
        {
            _rfc = rfc; _dirRfc = dirRfc; _raiz = raiz; _cfg = cfg; _forzar = forzar;
            _log = new Bitacora(dirRfc, rfc);
        }

        private int Correr()
        {
            // A null lock means another process holds this RFC. The pass then ends with code 15
            // without loading state.
            _candado = Candado.Intentar(_dirRfc, "vuelta");
            if (_candado == null)
            {
                _log.Evento("ocupado", null, "Otro proceso tiene el candado del RFC");
                return Terminar(15, "Otro proceso tiene el candado del RFC");
            }
            try
            {
                _log.Evento("inicio", null, (_cfg.seco ? "seco " : "") + "raiz=" + _raiz +
                    (_forzar.Count > 0 ? " forzar=" + string.Join(",", _forzar) : ""));
                // An inactive configuration ends with code 0 after the lock is taken and logged.
                if (!_cfg.activa) return Terminar(0, "Vuelta desactivada en vuelta.json");

                // State must be loaded before CargarFirmas, which seeds the used signatures from
                // it.
                CargarEstado();
                CargarFirmas();
                try
                {
                    _ct = new Contribuyente(_rfc);
                    // In dry mode the certificate is not read. An expired e.firma, or any error
                    // building the taxpayer, ends the pass with code 20.
                    if (!_cfg.seco)
                    {
                        X509Certificate2 cer = _ct.ObtenerEFirma();
                        if (cer.NotAfter < DateTime.Now)
                            throw new Exception("La e.firma venció el " + cer.NotAfter.ToString("yyyy-MM-dd"));
                    }
                }
                catch (Exception ex) { _log.Evento("efirma", null, MensajeCompleto(ex)); return Terminar(20, "e.firma: " + MensajeCompleto(ex)); }

                // Pausa entre llamadas al servicio del SAT.
                Servicio.PausaEntreLlamadasMs = Math.Max(0, _cfg.pausa_ms);

                // The brake is stored as a date string in state, so a brake set earlier today by
                // another pass still applies.
                _frenoHoy = _estado.freno_llenado == DateTime.Today.ToString("yyyy-MM-dd");
                if (!_cfg.seco) VerificarAbiertas();
                // Runs even in dry mode, because it only reads zips already on disk.
                ReprocesarZipsLocales();
                if (_cfg.ventana) IntegrarVentana();
                // The lock is renewed between long steps so it does not look abandoned.
                _candado.Renovar();
                // Must precede ResumirHistorial and SolicitudesNuevas, which read the monthly
                // counts and missing-UUID maps this call fills.
                RevisarXml();
                // Refreshes per-year totals before planning, so Llenado, and through it CupoDia,
                // see this pass's reconciliation.
                ResumirHistorial();
                // New requests are skipped in dry mode and once three uncoded failures marked the
                // SAT as down.
                if (!_cfg.seco && !_satCaido) SolicitudesNuevas();
                // A SAT outage also brakes the history for the rest of the day.
                if (_satCaido && !_frenoHoy) Frenar("tres fallas seguidas del servicio del SAT");
                // ToList copies the set before iterating.
                foreach (string mes in _mesesTocados.ToList()) ConstruirIndice(mes);
                ResumirHistorial();
                Podar();
                GuardarEstado();

                int codigo = 0;
                // Code 30 when SAT calls failed without a code and none succeeded, 10 for any
                // error or partial failure, and 0 otherwise. For example, two failures and five
                // successes give 10.
                if (_satFallas > 0 && _satOk == 0) codigo = 30; else if (_errores > 0 || _satFallas > 0) codigo = 10;
                string msg = _ultimoError;
                // A clean pass that met 5002 or 5005 still explains in its message why those
                // requests were not repeated.
                if (codigo == 0 && (_agotadas > 0 || _duplicadas > 0))
                    msg = "El SAT ya no acepta " + (_agotadas + _duplicadas) + " solicitud(es) idéntica(s) a otras anteriores (5002/5005); no se repiten";
                return Terminar(codigo, msg);
            }
            catch (Exception ex)
            {
                // State is saved on a best-effort basis after an unexpected error, and the pass
                // returns 50.
                _log.Evento("error", null, MensajeCompleto(ex));
                try { GuardarEstado(); } catch (Exception) { }
                return Terminar(50, MensajeCompleto(ex));
            }
            finally { _candado.Dispose(); }
        }

        /// <summary>
        /// Writes the pass summary and then prints the result line. The summary write swallows its
        /// own errors so it cannot change the exit code. Fields that depend on state or on the
        /// taxpayer are guarded because Terminar also runs before those are loaded, for example
        /// when the lock is busy.
        /// </summary>
        private int Terminar(int codigo, string mensaje)
        {
            try
            {
                Dictionary<string, object> r = new Dictionary<string, object>();
                r["rfc"] = _rfc; r["inicio"] = F(_ahora); r["fin"] = F(DateTime.Now);
                r["codigo"] = codigo; r["mensaje"] = Limpio(mensaje); r["seco"] = _cfg.seco;
                r["verificadas"] = _verificadas; r["solicitudes_nuevas"] = _solNuevas;
                r["xml_nuevos"] = _xmlNuevos; r["metadata_guardada"] = _metaNuevos; r["errores"] = _errores;
                r["llamadas_sat_ok"] = _satOk; r["llamadas_sat_fallidas"] = _satFallas;
                r["agotadas"] = _agotadas; r["duplicadas"] = _duplicadas;
                // SolicitudesHoy queries the taxpayer's request list, so it is skipped when no
                // taxpayer was built.
                r["solicitudes_hoy"] = _ct != null ? SolicitudesHoy() : 0;
                r["cupo_dia"] = CupoDia();
                r["llenado"] = Llenado();
                r["freno_llenado"] = _estado != null ? _estado.freno_llenado : "";
                r["abiertas"] = _estado != null ? _estado.solicitudes.Count(Abierta) : 0;
                r["historial"] = ResumenHistorial();
                r["priorizados"] = _priorizados;
                r["version"] = "2";
                Json.Escribir(Path.Combine(_dirRfc, "estado", "ultima_vuelta.json"), r);
            }
            catch (Exception) { }
            _log.Evento("fin", null, "codigo=" + codigo + " xml=" + _xmlNuevos + " meta=" + _metaNuevos +
                " nuevas=" + _solNuevas + (string.IsNullOrEmpty(mensaje) ? "" : " " + mensaje));
            return Salida(_dirRfc, codigo, mensaje);
        }

        private static string MensajeCompleto(Exception ex)
        {
            // Only one level of inner exception is added to the message.
            string m = ex.Message;
            if (ex.InnerException != null) m += " (" + ex.InnerException.Message + ")";
            return m;
        }

        // ------------------------------------------------------------ estado

        /// <summary>Se lee el estado. Si el archivo está corrupto, se aparta (con marca de hora) y se arranca de cero:
        /// un archivo de estado roto no puede tirar la vuelta del RFC, y un estado en blanco es recuperable
        /// (de los .sol y los CFDI en disco) mientras que un vaciado silencioso no lo era.</summary>
        private void CargarEstado()
        {
            // The fallback name carries a timestamp, so several broken files can be set aside
            // without overwriting one another.
            try { _estado = Json.Leer<EstadoVuelta>(RutaEstado); }
            catch (Exception ex)
            {
                string sal = RutaEstado + ".ilegible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try { File.Move(RutaEstado, sal); } catch (Exception) { }
                _log.Evento("estado_ilegible", null, ex.Message + " -> " + Path.GetFileName(sal));
                _estado = new EstadoVuelta();
            }
            if (_estado.solicitudes == null) _estado.solicitudes = new List<SolicitudVuelta>();
            // Dictionaries are rebuilt with an OrdinalIgnoreCase comparer, whatever comparer the
            // reader produced, so UUID, signature and key lookups ignore case.
            if (_estado.recuperacion == null) _estado.recuperacion = new Dictionary<string, RecuperacionUuid>(StringComparer.OrdinalIgnoreCase);
            else _estado.recuperacion = new Dictionary<string, RecuperacionUuid>(_estado.recuperacion, StringComparer.OrdinalIgnoreCase);
            _estado.firmas = _estado.firmas == null ? new Dictionary<string, FirmaEnviada>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, FirmaEnviada>(_estado.firmas, StringComparer.OrdinalIgnoreCase);
            _estado.historial = _estado.historial == null ? new Dictionary<string, HistorialAnio>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, HistorialAnio>(_estado.historial, StringComparer.OrdinalIgnoreCase);
            _estado.ventana = _estado.ventana == null ? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, List<string>>(_estado.ventana, StringComparer.OrdinalIgnoreCase);
            if (_estado.freno_llenado == null) _estado.freno_llenado = "";
            // Entries saved without a document type are taken as CFDI.
            foreach (RecuperacionUuid r in _estado.recuperacion.Values)
                if (string.IsNullOrEmpty(r.tdc)) r.tdc = "CFDI";
            // Null lists become empty so later code can call Count, Contains and Add without
            // checks.
            foreach (SolicitudVuelta s in _estado.solicitudes)
            {
                if (string.IsNullOrEmpty(s.tdc)) s.tdc = "CFDI";
                if (s.uuids == null) s.uuids = new List<string>();
                if (s.paquetes == null) s.paquetes = new List<string>();
                if (s.procesados == null) s.procesados = new List<string>();
            }
            // The RFC in state is overwritten with the one this pass runs for.
            _estado.rfc = _rfc;
        }

        private void GuardarEstado()
        {
            // The save time is recorded on every save, including the best-effort save after an
            // error.
            _estado.actualizado = F(DateTime.Now);
            Json.Escribir(RutaEstado, _estado);
        }

        /// <summary>Se conservan 35 días de solicitudes cerradas y dos años de firmas
        /// para que la vuelta no repita libremente.</summary>
        private void Podar()
        {
            DateTime limite = _ahora.AddDays(-35);
            // A closed request is dated by its close time, then by its creation time, and then by
            // _ahora, which keeps it. A request closed 40 days ago is removed; open requests are
            // never removed.
            _estado.solicitudes.RemoveAll(s => !Abierta(s) && (P(s.cerrada) ?? P(s.creada) ?? _ahora) < limite);
            DateTime limiteFirmas = _ahora.AddDays(-730);
            // Keys are copied with ToList before removal. A signature whose date cannot be parsed
            // counts as _ahora and is kept.
            foreach (string f in _estado.firmas.Where(kv => (P(kv.Value.fecha) ?? _ahora) < limiteFirmas).Select(kv => kv.Key).ToList())
                _estado.firmas.Remove(f);
        }

        // --------------------------------------------------------------- firmas

        public static string Firma(string tdc, string clase, string tipo, string desde, string hasta, string folio)
        {
            if (clase == "folio") return tdc + "|folio|" + (folio ?? "").Trim().ToUpperInvariant();
            bool meta = clase == "metadata";
            return tdc + "|" + (meta ? "Metadata|Todos" : "CFDI|Vigente") + "|" + tipo + "|" + desde + "|" + hasta;
        }

        private static string Firma(SolicitudVuelta s) { return Firma(s.tdc, s.clase, s.tipo, s.desde, s.hasta, s.folio); }

        /// <summary>
        /// Normalizes a date field of a .sol dictionary to F format, or returns null. Strings are
        /// tried with P and then as a JavaScriptSerializer date with escaped slashes, so the
        /// \/Date(…)\/ form is accepted. Other values go through Convert, and UTC values are
        /// shifted to local time so they match local signatures.
        /// </summary>
        private static string FechaSol(Dictionary<string, object> d, string k)
        {
            object v; if (!d.TryGetValue(k, out v) || v == null) return null;
            if (v is string)
            {
                DateTime? pa = P((string)v);
                if (pa.HasValue) return F(pa.Value);
                try { v = new JavaScriptSerializer().Deserialize<DateTime>("\"" + ((string)v).Replace("/", "\\/") + "\""); }
                catch (Exception) { return null; }
            }
            try { DateTime f = Convert.ToDateTime(v, CultureInfo.InvariantCulture); if (f.Kind == DateTimeKind.Utc) f = f.ToLocalTime(); return F(f); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Rebuilds the signature of a request stored as a .sol file, so requests found there also
        /// count as used. A non-blank folio wins. Otherwise the *_sat dates are preferred, and a
        /// plain ffinal is extended to 23:59:59 of its day. The result is null when either date is
        /// missing.
        /// </summary>
        private static string FirmaSol(Dictionary<string, object> d)
        {
            object v;
            string tdc = d.TryGetValue("tipodoc", out v) && Convert.ToString(v) == "CR" ? "CR" : "CFDI";
            string tipo = d.TryGetValue("tiposol", out v) && Convert.ToString(v) == "Emitidos" ? "E" : "R";
            string folio = d.TryGetValue("folio", out v) ? Convert.ToString(v) : "";
            if (!string.IsNullOrWhiteSpace(folio)) return Firma(tdc, "folio", tipo, "", "", folio);
            bool meta = d.TryGetValue("metadata", out v) && v != null && Convert.ToBoolean(v);
            string desde = FechaSol(d, "finicial_sat") ?? FechaSol(d, "finicial");
            string hasta = FechaSol(d, "ffinal_sat");
            if (hasta == null) { string f = FechaSol(d, "ffinal"); if (f != null) hasta = f.Substring(0, 10) + "T23:59:59"; }
            if (desde == null || hasta == null) return null;
            return Firma(tdc, meta ? "metadata" : "xml", tipo, desde, hasta, "");
        }

        /// <summary>
        /// Seeds the used signatures from three places: recorded signatures, requests in state that
        /// reached the SAT or were closed, and every readable .sol file in the RFC folder.
        /// Unreadable files are skipped.
        /// </summary>
        private void CargarFirmas()
        {
            _usadas = new HashSet<string>(_estado.firmas.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (SolicitudVuelta s in _estado.solicitudes)
                if (s.id != "" || s.cod_sat != "" || s.enviada != "" || s.cerrada != "") _usadas.Add(Firma(s));
            try
            {
                foreach (string f in Directory.EnumerateFiles(_dirRfc, "*.sol"))
                {
                    try
                    {
                        string firma = FirmaSol((Dictionary<string, object>)DesktopServices.JSONDeserialize(File.ReadAllText(f)));
                        if (firma != null) _usadas.Add(firma);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        private bool Usada(string firma) { return _usadas.Contains(firma); }

        // Anota la firma enviada y su resultado para no repetirla.
        private void Anotar(string firma, string resultado)
        {
            // The entry is created if missing, and its date and result are overwritten on every
            // call. EnviarPeriodo calls this with "falla" before sending, so a crash during the
            // send still leaves the signature marked as used.
            _usadas.Add(firma);
            FirmaEnviada f;
            if (!_estado.firmas.TryGetValue(firma, out f)) { f = new FirmaEnviada(); _estado.firmas[firma] = f; }
            f.fecha = F(DateTime.Now); f.resultado = resultado;
        }

        private DateTime? FinalUnico(string clase, string tipo, DateTime desde, DateTime ultimoDia)
        {
            // Overload for CFDI requests.
            return FinalUnico("CFDI", clase, tipo, desde, ultimoDia);
        }

        /// <summary>Fecha final con la que la solicitud no repite una firma ya usada: el fin del
        /// último día o, si ya se usó, un segundo distinto sin pasar de la hora actual con margen.</summary>
        private DateTime? FinalUnico(string tdc, string clase, string tipo, DateTime desde, DateTime ultimoDia)
        {
            string ini = F(desde);
            // First choice is 23:59:59 of the last day. If that signature is unused, it is
            // returned at once.
            DateTime fin = new DateTime(ultimoDia.Year, ultimoDia.Month, ultimoDia.Day, 23, 59, 59);
            if (!Usada(Firma(tdc, clase, tipo, ini, F(fin), ""))) return fin;
            DateTime tope = DateTime.Now.AddMinutes(-_cfg.minutos_margen_fecha_final);
            // The cap is cut to whole seconds because signatures compare F strings at second
            // precision.
            tope = new DateTime(tope.Year, tope.Month, tope.Day, tope.Hour, tope.Minute, tope.Second);
            // When the period ends yesterday or later, candidates are taken from the cap
            // backwards, up to 119 seconds earlier, and must lie after 23:59:59 of the last day.
            // For example, with the cap at 10:15:30 of today and the last day yesterday, 10:15:30,
            // 10:15:29 and so on are tried.
            if (fin.Date >= DateTime.Today.AddDays(-1))
            {
                for (int k = 0; k < 120; k++)
                {
                    DateTime f = tope.AddSeconds(-k);
                    if (f > fin && !Usada(Firma(tdc, clase, tipo, ini, F(f), ""))) return f;
                }
            }
            // Otherwise the end moves forward one second at a time, up to an hour past 23:59:59,
            // but never past the cap. If 23:59:59 was used, 00:00:00 of the next day is tried
            // first; null means every candidate was already used.
            for (int k = 1; k <= 3600; k++)
            {
                DateTime f = fin.AddSeconds(k);
                if (f > tope) break;
                if (!Usada(Firma(tdc, clase, tipo, ini, F(f), ""))) return f;
            }
            return null;
        }

        private static string EventoRechazo(string cod)
        {
            // These suffixes go after the event name, as in solicitar_agotada, so rejections stay
            // apart in the log.
            switch (cod)
            {
                case "5002": return "agotada";
                case "5004": return "sin_informacion";
                case "5005": return "duplicada";
                case "5011": return "limite_dia";
                default: return "rechazo";
            }
        }

        /// <summary>Clasifica una falla del servicio. Un rechazo del SAT con código
        /// cuenta como respuesta: se registra y no es una caída.</summary>
        private string Falla(Exception ex, SolicitudVuelta s, string evento)
        {
            // A lost lock is rethrown so it ends the pass through Correr's catch instead of
            // counting as a SAT failure.
            if (ex is CandadoOcupadoException) throw ex;
            string m = MensajeCompleto(ex);
            // Guardar el mensaje limpio como último error.
            Match rm = RechazoSat.Match(m);
            string ultimoAntes = _ultimoError;
            _ultimoError = Limpio(m);
            // A coded rejection is a SAT answer, so it counts as a success and can never make the
            // SAT look down.
            if (rm.Success)
            {
                _satOk++;
                string cod = rm.Groups[1].Value;
                string normal;
                if (RechazosNormales.TryGetValue(cod, out normal))
                {
                    // El SAT respondió con un rechazo esperado: no es un error
                    // ni ensucia el mensaje de la vuelta; queda en la bitácora con su nombre.
                    _ultimoError = ultimoAntes;
                    _log.Evento(evento + "_" + EventoRechazo(cod), s, normal + " (" + m + ")");
                    if (cod == "5011") Frenar("el SAT contestó 5011 (límite del día)");
                    return cod;
                }
                // An unexpected code counts as an error and stays as the last error. If its text
                // speaks of limits or excess, it also brakes the history for today.
                _errores++; _log.Evento(evento + "_rechazo", s, m);
                if (EsExceso(m)) Frenar("el SAT rechazó por exceso: " + Limpio(m));
                return cod;
            }
            _satFallas++;
            // The SAT is marked down only on the third uncoded failure with no success. One
            // earlier success in the pass, even a coded rejection, prevents it.
            if (_satFallas >= 3 && _satOk == 0) _satCaido = true;
            _log.Evento(evento + "_falla", s, m);
            // The empty code tells callers the failure was not a SAT answer.
            return "";
        }

        /// <summary>Un rechazo que habla de límite o exceso de solicitudes; el 5003 no cuenta.</summary>
        private static bool EsExceso(string m)
        {
            string x = (m ?? "").ToLowerInvariant();
            // A message starting with 5003 is excluded even when it mentions a limit; 5003 leads
            // to monthly history requests instead of a brake.
            if (x.StartsWith("5003")) return false;
            return x.Contains("límite") || x.Contains("limite") || x.Contains("excede")
                || x.Contains("máximo de solicitudes") || x.Contains("maximo de solicitudes");
        }

        /// <summary>Freno del día: el historial no pide más solicitudes hasta mañana.</summary>
        private void Frenar(string motivo)
        {
            string hoy = DateTime.Today.ToString("yyyy-MM-dd");
            // State is written and logged only the first time per day. The in-memory flag is set
            // on every call, even when state is not loaded.
            if (_estado != null && _estado.freno_llenado != hoy)
            {
                _estado.freno_llenado = hoy;
                _log.Evento("freno_llenado", null, "se detiene el historial hoy: " + motivo + "; sigue mañana");
            }
            _frenoHoy = true;
        }

        // ----------------------------------------------------------- al vuelo

        /// <summary>Las solicitudes que siguen abiertas se consultan antes de nada más.</summary>
        private void VerificarAbiertas()
        {
            // Picks requests that are open, have an SAT id and are due; a blank or unparseable
            // next time counts as due. Oldest first (F strings sort by time), at most
            // max_verificar and at least one. ToList lets Verificar change the requests while they
            // are walked.
            foreach (SolicitudVuelta s in _estado.solicitudes.Where(x => Abierta(x) && x.id != "" &&
                (P(x.proxima) ?? DateTime.MinValue) <= _ahora).OrderBy(x => x.creada).Take(Math.Max(1, _cfg.max_verificar)).ToList())
            {
                if (_satCaido) break;
                Verificar(s);
                _candado.Renovar();
            }
        }

        private void Verificar(SolicitudVuelta s)
        {
            // Age is counted from the send time, then from creation time; it decides the
            // por_vencer and vencida transitions.
            DateTime inicio = P(s.enviada) ?? P(s.creada) ?? _ahora;
            double horas = (_ahora - inicio).TotalHours;
            // A request already "lista" skips SAT verification and goes straight to its packages.
            if (s.estado != "lista")
            {
                try { _ct.VerificarSolicitud(s.id, TS(s.tipo)); _satOk++; _verificadas++; }
                catch (Exception ex)
                {
                    // A failed verification is retried in 60 minutes. Once the request is older
                    // than horas_vencida, it closes as vencida instead.
                    Falla(ex, s, "verificar"); s.mensaje = Limpio(ex.Message);
                    s.proxima = F(_ahora.AddMinutes(60));
                    if (horas >= _cfg.horas_vencida) Cerrar(s, "vencida", "Sin verificación correcta en " + _cfg.horas_vencida + " h. " + s.mensaje);
                    return;
                }
                // Verification results are read back from the .sol record kept by the taxpayer
                // library; without it the request is retried later.
                Dictionary<string, object> sol = _ct.LeerSolicitud(s.id);
                if (sol == null) { _errores++; s.mensaje = "No se pudo leer el .sol después de verificar"; s.proxima = F(_ahora.AddMinutes(_cfg.minutos_entre_verificaciones)); return; }
                s.verificaciones++; s.verificada = F(_ahora);
                s.edo_sat = Num(sol, "edosol"); s.cod_sat = Txt(sol, "codsat"); s.cod_estado = Txt(sol, "codedosol");
                s.mensaje = Limpio(Txt(sol, "msgsat")); s.numero_cfdi = Num(sol, "archivos");
                // Package ids come as a comma-separated list; blanks are dropped.
                s.paquetes = Txt(sol, "paquetes").Split(',').Select(p => p.Trim()).Where(p => p != "").ToList();
                // SAT state 5 or status code 5004 closes with no information, 6 closes as vencida,
                // and 4 or anything above 6 closes as an error.
                if (s.edo_sat == 5 || s.cod_estado == "5004") { Cerrar(s, "sin_informacion", s.mensaje); return; }
                if (s.edo_sat == 6) { Cerrar(s, "vencida", s.mensaje); return; }
                if (s.edo_sat == 4 || s.edo_sat > 6) { _errores++; Cerrar(s, "con_error", "Estado SAT " + s.edo_sat + ". " + s.mensaje); return; }
                // Any other state besides 3 means not finished yet. The request is checked again
                // later, closes once it is too old, and otherwise becomes por_vencer past
                // horas_por_vencer. For example, 30 hours old with horas_por_vencer 24 and
                // horas_vencida 72 gives por_vencer.
                if (s.edo_sat != 3)
                {
                    s.proxima = F(_ahora.AddMinutes(_cfg.minutos_entre_verificaciones));
                    if (horas >= _cfg.horas_vencida) { Cerrar(s, "vencida", "El SAT no terminó la solicitud en " + _cfg.horas_vencida + " h. " + s.mensaje); return; }
                    s.estado = horas >= _cfg.horas_por_vencer ? "por_vencer" : "en_curso";
                    _log.Evento("en_curso", s, "estado SAT " + s.edo_sat);
                    return;
                }
                s.estado = "lista";
                _log.Evento("lista", s, "cfdi=" + s.numero_cfdi + " paquetes=" + s.paquetes.Count);
            }
            // A finished request with no packages closes with no information when it reported zero
            // CFDI, and as an error when it reported CFDI but no package ids.
            if (s.paquetes.Count == 0) { Cerrar(s, s.numero_cfdi == 0 ? "sin_informacion" : "con_error", s.numero_cfdi == 0 ? "Terminada sin CFDI" : "Terminada sin identificadores de paquete"); return; }
            DescargarYProcesar(s);
        }

        /// <summary>Los paquetes ya descargados se procesan de su carpeta local,
        /// sin llamar al SAT.</summary>
        private void ReprocesarZipsLocales()
        {
            // Only "lista" requests whose every pending package already has a valid zip are
            // handled here. _satCaido is forced on during the call so DescargarYProcesar never
            // contacts the SAT, then restored.
            foreach (SolicitudVuelta s in _estado.solicitudes.Where(x => x.estado == "lista").ToList())
                if (s.paquetes.Count > 0 && s.paquetes.All(p =>
                    s.procesados.Contains(p) || Archivos.ZipValido(Path.Combine(_dirRfc, p + ".zip"))))
                {
                    bool caida = _satCaido; _satCaido = true;
                    DescargarYProcesar(s);
                    _satCaido = caida;
                }
        }

        /// <summary>
        /// Each package is processed once; its id enters procesados only after success, so failures
        /// are retried in later passes. Failure texts add up in fallos. The request closes as
        /// descargada once every package is processed. Otherwise it waits for the next check, and
        /// past horas_vencida it closes as an error.
        /// </summary>
        private void DescargarYProcesar(SolicitudVuelta s)
        {
            string fallos = "";
            foreach (string p in s.paquetes)
            {
                if (s.procesados.Contains(p)) continue;
                string zip = Path.Combine(_dirRfc, p + ".zip");
                if (!Archivos.ZipValido(zip))
                {
                    // Respetar la caída dentro de la misma vuelta: no se llama al SAT.
                    if (_satCaido) { fallos += p + ": SAT no disponible; "; continue; }
                    try { _ct.DescargarPaquete(p, TD(s.tdc)); _satOk++; }
                    catch (Exception ex)
                    {
                        Falla(ex, s, "descargar"); fallos += p + ": " + Limpio(ex.Message) + "; "; continue;
                    }
                    // A download that leaves no valid zip counts as an error and does not mark the
                    // package processed.
                    if (!Archivos.ZipValido(zip)) { _errores++; fallos += p + ": paquete vacío o dañado; "; continue; }
                    _log.Evento("paquete_descargado", s, p);
                }
                try
                {
                    // Metadata requests merge their rows into monthly metadata files; the others
                    // extract XML into the CFDI folders.
                    int nuevos = s.clase == "metadata" ? ProcesarMetadata(zip, s) : ExtraerXml(zip, s);
                    s.nuevos += nuevos; s.procesados.Add(p); _log.Evento("paquete_procesado", s, p + " nuevos=" + nuevos);
                }
                catch (Exception ex) { _errores++; fallos += p + ": " + Limpio(ex.Message) + "; "; _log.Evento("paquete_error", s, p + ": " + ex.Message); }
                _candado.Renovar();
            }
            // >= is used, so a package counted twice in procesados cannot keep the request open.
            if (s.procesados.Count >= s.paquetes.Count) { Cerrar(s, "descargada", "cfdi=" + s.numero_cfdi + " nuevos=" + s.nuevos); return; }
            s.mensaje = Limpio(fallos);
            s.proxima = F(_ahora.AddMinutes(_cfg.minutos_entre_verificaciones));
            DateTime inicio = P(s.enviada) ?? P(s.creada) ?? _ahora;
            if ((_ahora - inicio).TotalHours >= _cfg.horas_vencida)
                Cerrar(s, "con_error", "Paquetes sin descargar en " + _cfg.horas_vencida + " h: " + fallos);
        }

        private void Cerrar(SolicitudVuelta s, string estado, string mensaje)
        {
            // Clearing proxima keeps a closed request out of VerificarAbiertas.
            s.estado = estado; s.mensaje = Limpio(mensaje); s.cerrada = F(DateTime.Now); s.proxima = "";
            _log.Evento(estado, s, mensaje);
            CerradaHistorial(s);
            if (s.clase == "folio" || s.clase == "rango")
                foreach (string u in s.uuids)
                {
                    RecuperacionUuid r;
                    // A recovery entry belongs to this request when it holds either its SAT id or
                    // its key; Marcar stores the key before the id is known.
                    if (_estado.recuperacion.TryGetValue(u, out r) && (r.solicitud == s.id || r.solicitud == s.llave))
                    {
                        // A UUID whose XML now exists in either folder of its month is recovered.
                        // Otherwise it returns to waiting, or becomes no_disponible once it
                        // reached max_intentos_uuid attempts.
                        if (ExisteXmlMes(u, r.mes, r.tdc)) r.estado = "recuperado";
                        else r.estado = r.intentos >= _cfg.max_intentos_uuid ? "no_disponible" : "";
                    }
                }
        }

        /// <summary>Al cerrar una solicitud del historial se actualiza su año: la metadata
        /// descargada queda fresca; un xml fallido (salvo agotada o duplicada) libera el
        /// pedido, y si el SAT rechazó el año completo por tamaño se pasa a pedir por mes.</summary>
        private void CerradaHistorial(SolicitudVuelta s)
        {
            // Requests that do not belong to the history have no year and are ignored.
            string anio = AnioDeLlave(s.llave);
            if (anio == null) return;
            HistorialAnio h = Hist(s.tdc, s.tipo, int.Parse(anio));
            bool bien = s.estado == "descargada" || s.estado == "sin_informacion";
            if (s.clase == "metadata") { if (bien) h.meta = F(DateTime.Now); return; }
            if (s.clase != "xml" || bien) return;
            // Agotada and duplicada keep xml_pedido, so the same year is not asked for again.
            if (s.estado == "agotada" || s.estado == "duplicada") return;
            if (s.cod_sat == "5003" && h.xml == "anual")
            {
                h.mensual = true;
                _log.Evento("historial_mensual", s, "el SAT rechazó el año completo por tamaño; se pide por mes");
            }
            // Clearing xml_pedido lets PasoHistorial request the year's XML again in a later pass.
            h.xml_pedido = "";
        }

        /// <summary>Solo las llaves de historial llevan año.</summary>
        private static string AnioDeLlave(string llave)
        {
            // Only keys built by PasoHistorial match: hist-xml-E-AAAA-MM and cr-meta-R-AAAA both
            // give AAAA. A key such as xml-R-AAAA-MM gives null.
            Match m = Regex.Match(llave ?? "", @"^(hist|cr)-(meta|xml)-[RE]-([0-9]{4})");
            return m.Success ? m.Groups[3].Value : null;
        }

        private static int Num(Dictionary<string, object> d, string k)
        {
            // A missing, null or non-integer value reads as 0.
            if (!d.ContainsKey(k) || d[k] == null) return 0; int v;
            return int.TryParse(Convert.ToString(d[k], CultureInfo.InvariantCulture), out v) ? v : 0;
        }
        private static string Txt(Dictionary<string, object> d, string k)
        {
            // Values are converted with the invariant culture; missing or null ones give an empty
            // string.
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : "";
        }

        // --------------------------------------------------------------- metadata

        private string RutaMes(string mes) { return Path.Combine(_raiz, _rfc, mes.Substring(0, 4), mes.Substring(5, 2)); }

        private string RutaMetadata(string mes, string tipo) { return RutaMetadata(mes, tipo, "CFDI"); }

        private string RutaMetadata(string mes, string tipo, string tdc)
        {
            // For example, retention metadata sent by the RFC goes to
            // metadata-yyyy-MM-retenciones-emitidas.json inside that month's folder.
            return Path.Combine(RutaMes(mes), "metadata-" + mes + "-" + NombreTipo(tdc, tipo) + ".json");
        }

        // ------------------------------------------ paquetes, XML y metadata

        private int ProcesarMetadata(string zip, SolicitudVuelta s)
        {
            // Rows from every non-empty .txt entry are grouped by emission month, so one package
            // can update several monthly files.
            Dictionary<string, List<RegistroMetadata>> porMes = new Dictionary<string, List<RegistroMetadata>>();
            using (ZipArchive za = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    if (entry.Length == 0 || !entry.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) continue;
                    using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8, true)) LeerMetadata(sr, porMes);
                }
            }
            int nuevos = 0;
            foreach (KeyValuePair<string, List<RegistroMetadata>> par in porMes)
            {
                // The count is of rows read, including UUIDs already stored, not only new ones.
                nuevos += GuardarMetadata(par.Key, s.tipo, s.id, par.Value, s.tdc);
                _mesesTocados.Add(par.Key);
            }
            _metaNuevos += nuevos;
            return nuevos;
        }

        private static void LeerMetadata(StreamReader r, Dictionary<string, List<RegistroMetadata>> porMes)
        {
            string linea = r.ReadLine(); if (linea == null) return;
            // The header is split on '~' with any BOM trimmed. Columns are located by name,
            // ignoring case, so their order in the file does not matter.
            string[] cols = linea.Trim('\uFEFF').Split('~');
            Func<string, int> col = nombre =>
            {
                for (int i = 0; i < cols.Length; i++)
                    if (string.Equals(cols[i].Trim(), nombre, StringComparison.OrdinalIgnoreCase)) return i;
                return -1;
            };
            Func<string[], int> first = nombres =>
            {
                foreach (string n in nombres) { int i = col(n); if (i >= 0) return i; }
                return -1;
            };

            // Cada columna se busca por cualquiera de sus nombres conocidos.
            int iId = first(new string[] { "Uuid", "FolioFiscal" });
            int iRfcE = first(new string[] { "RfcEmisor", "RfcE" });
            int iNomE = first(new string[] { "NombreEmisor", "NomDenRazSocE" });
            int iRfcR = first(new string[] { "RfcReceptor", "RfcR" });
            int iNomR = first(new string[] { "NombreReceptor", "NomDenRazSocR" });
            int iPac = col("RfcPac");
            int iFechaEmision = first(new string[] { "FechaEmision", "FechaExp" });
            int iFechaCert = col("FechaCertificacionSat");
            int iMonto = first(new string[] { "Monto", "MontoTotalOperacion", "MontoTotOperacion" });
            int iEfecto = col("EfectoComprobante");
            int iEstatus = first(new string[] { "Estatus", "EstadoComprobante" });
            int iCancel = col("FechaCancelacion");
            // Only the UUID column is required; any other missing column reads as an empty string.
            if (iId < 0) throw new Exception("El archivo de metadata no trae la columna Uuid");

            string l;
            while ((l = r.ReadLine()) != null)
            {
                if (l.Trim() == "") continue;
                string[] v = l.Split('~');
                Func<int, string> at = i => i >= 0 && i < v.Length ? v[i].Trim() : "";
                string uuid = at(iId).ToUpperInvariant();
                // Rows whose UUID is not 36 characters long are skipped.
                if (uuid.Length != 36) continue;
                RegistroMetadata m = new RegistroMetadata
                {
                    Uuid = uuid, RfcEmisor = at(iRfcE).ToUpperInvariant(), NombreEmisor = at(iNomE),
                    RfcReceptor = at(iRfcR).ToUpperInvariant(), NombreReceptor = at(iNomR), RfcPac = at(iPac).ToUpperInvariant(),
                    FechaEmision = at(iFechaEmision), FechaCertificacionSat = at(iFechaCert),
                    Monto = decimal.TryParse(at(iMonto), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal md) ? md : 0,
                    EfectoComprobante = at(iEfecto).ToUpperInvariant(), Estatus = at(iEstatus), FechaCancelacion = at(iCancel)
                };
                // Rows need at least yyyy-MM in FechaEmision, because that prefix picks their
                // monthly file.
                if (m.FechaEmision.Length < 7) continue;
                string mes = m.FechaEmision.Substring(0, 7);
                List<RegistroMetadata> lista;
                if (!porMes.TryGetValue(mes, out lista)) porMes[mes] = lista = new List<RegistroMetadata>();
                lista.Add(m);
            }
        }

        /// <summary>
        /// Merges rows into the month's metadata file by UUID, ignoring case. A new row replaces
        /// the stored one, but a blank status or cancellation date keeps the previous value.
        /// Received CFDI are logged as cancelled when a stored vigente row arrives with status "0",
        /// or when a new row arrives already cancelled within the last 30 days. The whole file is
        /// rewritten, sorted by emission date and UUID.
        /// </summary>
        private int GuardarMetadata(string mes, string tipo, string idSol, List<RegistroMetadata> nuevos, string tdc)
        {
            string ruta = RutaMetadata(mes, tipo, tdc);
            ArchivoMetadata archivo = Json.Leer<ArchivoMetadata>(ruta);
            if (archivo.registros == null) archivo.registros = new List<RegistroMetadata>();
            Dictionary<string, RegistroMetadata> dic = new Dictionary<string, RegistroMetadata>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in archivo.registros) dic[x.Uuid] = x;
            foreach (var m in nuevos)
            {
                RegistroMetadata previo;
                if (dic.TryGetValue(m.Uuid, out previo))
                {
                    // registrado como vigente y ahora el SAT lo reporta cancelado
                    if (tipo == "R" && tdc == "CFDI" && previo.Estatus == "1" && m.Estatus == "0")
                        _log.Evento("cfdi_cancelado", null, m.Uuid + " emisor=" + m.RfcEmisor + " cancelado=" + m.FechaCancelacion);
                    if (m.Estatus == "") m.Estatus = previo.Estatus;
                    if (m.FechaCancelacion == "") m.FechaCancelacion = previo.FechaCancelacion;
                }
                else if (tipo == "R" && tdc == "CFDI" && m.Estatus == "0")
                {
                    // nuevo y ya cancelado
                    DateTime? cancelado = P(m.FechaCancelacion);
                    if (cancelado != null && cancelado.Value >= _ahora.AddDays(-30))
                        _log.Evento("cfdi_cancelado", null, m.Uuid + " emisor=" + m.RfcEmisor + " cancelado=" + m.FechaCancelacion);
                }
                dic[m.Uuid] = m;
            }
            archivo.version = 1; archivo.rfc = _rfc; archivo.tipo = NombreTipo(tdc, tipo); archivo.mes = mes;
            archivo.actualizado = F(DateTime.Now); archivo.solicitud = idSol;
            archivo.registros = dic.Values.OrderBy(m => m.FechaEmision).ThenBy(m => m.Uuid).ToList();
            Json.Escribir(ruta, archivo);
            return nuevos.Count;
        }

        // ---------------------------------------------------------------- XML

        private static string Att(XmlReader x, params string[] nombres)
        {
            // Returns the first non-empty value among the given attribute names, or an empty
            // string.
            foreach (string n in nombres)
            {
                string v = x.GetAttribute(n);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return "";
        }

        /// <summary>Lee el comprobante y el timbre sin añadir ni cambiar una sola letra del XML.</summary>
        public class InfoXml
        {
            public string Uuid = "", Fecha = "", Tipo = "", RfcEmisor = "", NombreEmisor = "", RfcReceptor = "", NombreReceptor = "";
            public decimal Total;
            /// <summary>Es un comprobante de retenciones (raíz Retenciones).</summary>
            public bool Retencion;
        }

        /// <summary>Retenciones: la raíz es Retenciones y no hay nodo Comprobante:
        /// Fecha=FechaExp, Emisor con RfcE/NomDenRazSocE, el receptor va en
        /// Nacional/Extranjero y el total en Totales MontoTotOperacion.
        /// El UUID sale del TimbreFiscalDigital en ambos casos.</summary>
        public static InfoXml LeerInfo(byte[] datos)
        {
            InfoXml i = new InfoXml();
            bool comprobante = false, emisor = false, receptor = false, retenciones = false;
            // DTD processing is prohibited and no resolver is set, so reading never fetches
            // external entities.
            XmlReaderSettings st = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (MemoryStream ms = new MemoryStream(datos))
            using (XmlReader x = XmlReader.Create(ms, st))
            {
                while (x.Read())
                {
                    if (x.NodeType != XmlNodeType.Element) continue;
                    string n = x.LocalName;
                    // The first of Retenciones or Comprobante fixes the reading mode. After
                    // Retenciones, the Comprobante branch cannot run, and the reverse also holds.
                    if (!comprobante && !retenciones && n == "Retenciones")
                    {
                        retenciones = true;
                        i.Retencion = true;
                        i.Fecha = Att(x, "FechaExp");
                        i.Tipo = "RET";
                        continue;
                    }
                    if (retenciones && !emisor && n == "Emisor")
                    {
                        emisor = true;
                        i.RfcEmisor = Att(x, "RfcE", "RFCEmisor").ToUpperInvariant();
                        i.NombreEmisor = Att(x, "NomDenRazSocE");
                        continue;
                    }
                    // For retentions, the receptor comes from whichever of Nacional or Extranjero
                    // comes first, trying the RFC and then the foreign tax id attributes.
                    if (retenciones && !receptor && (n == "Nacional" || n == "Extranjero"))
                    {
                        receptor = true;
                        i.RfcReceptor = Att(x, "RfcR", "RFCRecep", "NumRegIdTribR", "NumRegIdTrib").ToUpperInvariant();
                        i.NombreReceptor = Att(x, "NomDenRazSocR");
                        continue;
                    }
                    if (retenciones && n == "Totales")
                    {
                        decimal tr;
                        if (decimal.TryParse(Att(x, "MontoTotOperacion", "montoTotOperacion"), NumberStyles.Any, CultureInfo.InvariantCulture, out tr)) i.Total = tr;
                        continue;
                    }
                    if (!comprobante && !retenciones && n == "Comprobante")
                    {
                        comprobante = true;
                        i.Fecha = x.GetAttribute("Fecha") ?? x.GetAttribute("fecha") ?? "";
                        i.Tipo = (x.GetAttribute("TipoDeComprobante") ?? x.GetAttribute("tipoDeComprobante") ?? "").ToUpperInvariant();
                        decimal tc;
                        if (decimal.TryParse(x.GetAttribute("Total") ?? x.GetAttribute("total") ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out tc)) i.Total = tc;
                        continue;
                    }
                    // Only the first Emisor and Receptor are read, so nested nodes with those
                    // names later in the document do not overwrite them.
                    if (comprobante && !emisor && n == "Emisor")
                    {
                        emisor = true;
                        i.RfcEmisor = (x.GetAttribute("Rfc") ?? x.GetAttribute("rfc") ?? "").ToUpperInvariant();
                        i.NombreEmisor = x.GetAttribute("Nombre") ?? x.GetAttribute("nombre") ?? "";
                        continue;
                    }
                    if (comprobante && !receptor && n == "Receptor")
                    {
                        receptor = true;
                        i.RfcReceptor = (x.GetAttribute("Rfc") ?? x.GetAttribute("rfc") ?? "").ToUpperInvariant();
                        i.NombreReceptor = x.GetAttribute("Nombre") ?? x.GetAttribute("nombre") ?? "";
                        continue;
                    }
                    // Reading stops at the first TimbreFiscalDigital; anything after it is not
                    // read. The UUID is uppercased so it matches file names and metadata.
                    if (n == "TimbreFiscalDigital") { i.Uuid = (x.GetAttribute("UUID") ?? "").ToUpperInvariant(); break; }
                }
            }
            return i;
        }

        private int ExtraerXml(string zip, SolicitudVuelta s)
        {
            int nuevos = 0, ya = 0, ilegibles = 0;
            HashSet<string> tocados = new HashSet<string>();
            using (ZipArchive za = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    if (entry.Length == 0 || !entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                    // The entry is kept as raw bytes so the file written to disk is exactly the
                    // one in the package.
                    byte[] datos; using (Stream st = entry.Open()) using (MemoryStream ms = new MemoryStream()) { st.CopyTo(ms); datos = ms.ToArray(); }
                    InfoXml c;
                    try { c = LeerInfo(datos); } catch (Exception) { ilegibles++; continue; }
                    string uuid = c.Uuid;
                    // Without a 36-character UUID in the stamp, the entry's file name is used
                    // instead; either way a date is also required.
                    if (uuid.Length != 36) uuid = Path.GetFileNameWithoutExtension(entry.Name).ToUpperInvariant();
                    DateTime? dt = P(c.Fecha);
                    if (uuid.Length != 36 || dt == null) { ilegibles++; continue; }
                    // Direction comes from which party matches the RFC; when neither does, the
                    // request's type decides.
                    string tipo = c.RfcEmisor == _rfc ? "E" : c.RfcReceptor == _rfc ? "R" : s.tipo;
                    string tdc = c.Retencion ? "CR" : "CFDI";
                    string mes = dt.Value.ToString("yyyy-MM");
                    string dir = Path.Combine(RutaMes(mes), Dir(tdc, tipo));
                    string destino = Path.Combine(dir, uuid + ".xml");
                    // Existing files are never overwritten; they only count as already present.
                    if (File.Exists(destino)) { ya++; continue; }
                    Archivos.EscribirAtomico(destino, datos);
                    nuevos++;
                    tocados.Add(dir);
                    _mesesTocados.Add(mes);
                    // Keeps the cached folder listing in step with the file just written, so
                    // reconciliation sees it.
                    YaExiste(dir, uuid);
                    RecuperacionUuid rec;
                    // A UUID waiting for recovery is marked as recovered as soon as its XML
                    // arrives.
                    if (_estado.recuperacion.TryGetValue(uuid, out rec)) rec.estado = "recuperado";
                }
            foreach (string dir in tocados)
                try { File.WriteAllText(Path.Combine(dir, "_refresh.view"), "CFDI Explorer, por favor actualiza la vista de esta carpeta. Gracias :)"); }
                catch (Exception) { }
            if (ilegibles > 0) _log.Evento("xml_ilegibles", s, ilegibles + " archivos del paquete sin UUID o fecha");
            _xmlNuevos += nuevos;
            return nuevos;
        }

        // ---------------------------------------------------------- integridad

        private bool ExisteXml(string uuid, string tipo, string mes) { return ExisteXml(uuid, tipo, mes, "CFDI"); }

        /// <summary>Lo que ya está en disco por carpeta: cualquiera de estas vueltas puede
        /// traerse un paquete entero, y no hay por qué reabrir XML de miles en miles cada
        /// vez. Se actualiza sobre la marcha al escribir (YaExiste).</summary>
        private readonly Dictionary<string, HashSet<string>> _enDisco = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lists a folder's XML file names once per pass and caches them. A missing or unreadable
        /// folder caches an empty set, which later writes fill through YaExiste.
        /// </summary>
        private HashSet<string> EnDisco(string dir)
        {
            HashSet<string> s;
            if (_enDisco.TryGetValue(dir, out s)) return s;
            s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { if (Directory.Exists(dir)) foreach (string f in Directory.EnumerateFiles(dir, "*.xml")) s.Add(Path.GetFileNameWithoutExtension(f)); }
            catch (Exception) { }
            _enDisco[dir] = s;
            return s;
        }

        /// <summary>
        /// Only folders already cached are updated; a folder listed later reads the new file from
        /// disk anyway.
        /// </summary>
        private void YaExiste(string dir, string uuid)
        {
            HashSet<string> s;
            if (_enDisco.TryGetValue(dir, out s)) s.Add(uuid);
        }

        private bool ExisteXml(string uuid, string tipo, string mes, string tdc)
        {
            // A month text shorter than yyyy-MM means no XML can be found.
            if (string.IsNullOrEmpty(mes) || mes.Length < 7) return false;
            return EnDisco(Path.Combine(RutaMes(mes), Dir(tdc, tipo))).Contains(uuid);
        }

        private bool ExisteXmlMes(string uuid, string mes, string tdc)
        {
            // Emitted and received folders are both checked, since direction may differ from the
            // metadata type.
            return ExisteXml(uuid, "E", mes, tdc) || ExisteXml(uuid, "R", mes, tdc);
        }

        private List<string> MesesVentana()
        {
            var meses = new List<string>();
            DateTime d = new DateTime(_ahora.Year, _ahora.Month, 1);
            // The current month plus meses_metadata earlier ones; for example, meses_metadata 2
            // gives three months.
            for (int k = 0; k <= _cfg.meses_metadata; k++) meses.Add(d.AddMonths(-k).ToString("yyyy-MM"));
            return meses;
        }

        /// <summary>CFDI siempre; retenciones solo con retenciones e historial activos.</summary>
        private List<string> Tdcs()
        {
            List<string> a = new List<string> { "CFDI" };
            // Retentions are added only when both options are on.
            if (_cfg.retenciones && _cfg.historial) a.Add("CR");
            return a;
        }

        private List<string> MesesRevision()
        {
            // Without history, only the metadata window months are checked.
            if (!_cfg.historial) return MesesVentana();
            List<string> meses = new List<string>();
            // With history, every month from the current one back to January of the year
            // historial_anios years ago.
            for (DateTime d = new DateTime(_ahora.Year, _ahora.Month, 1); d >= new DateTime(_ahora.Year - Math.Max(0, _cfg.historial_anios), 1, 1); d = d.AddMonths(-1))
                meses.Add(d.ToString("yyyy-MM"));
            return meses;
        }

        // ---------------------------------------------------------- integridad

        private Dictionary<string, RegistroMetadata> RevisarXml()
        {
            Dictionary<string, RegistroMetadata> faltantes = new Dictionary<string, RegistroMetadata>(StringComparer.OrdinalIgnoreCase);
            // The shared counts and type map are cleared so the history and recovery steps see
            // only this reconciliation.
            _tipoFaltante.Clear(); _conteo.Clear();
            foreach (string mes in MesesRevision())
                foreach (string tdc in Tdcs())
                {
                    if (tdc == "CR" && !_cfg.historial) continue; // retenciones viven en meses del historial
                    foreach (string tipo in _cfg.tipos)
                    {
                        string ruta = RutaMetadata(mes, tipo, tdc);
                        // Months with no metadata file are skipped and get no count, so the
                        // history treats them as having nothing missing.
                        if (!File.Exists(ruta)) continue;
                        ArchivoMetadata archivo;
                        try { archivo = Json.Leer<ArchivoMetadata>(ruta); }
                        catch (Exception ex) { _errores++; _log.Evento("metadata_ilegible", null, Path.GetFileName(ruta) + ": " + ex.Message); continue; }
                        if (archivo.registros == null) continue;
                        ConteoMes c = Conteo(tdc, tipo, mes);
                        foreach (RegistroMetadata m in archivo.registros)
                        {
                            // Only status "1" is vigente; any other value, blank included, counts
                            // as cancelled and needs no XML.
                            if (m.Estatus != "1") { c.cancelados++; continue; }
                            c.vigentes++;
                            bool tiene = ExisteXmlMes(m.Uuid, mes, tdc);
                            RecuperacionUuid z;
                            _estado.recuperacion.TryGetValue(m.Uuid, out z);
                            // Having the XML on disk also marks any pending recovery of that UUID
                            // as recovered.
                            if (tiene) { if (z != null) z.estado = "recuperado"; continue; }
                            c.faltan++;
                            // UUIDs given up as no_disponible still count as missing, but they are
                            // tallied apart so they do not keep a year open.
                            if (z != null && z.estado == "no_disponible") c.no_disponibles++;
                            faltantes[m.Uuid] = m;
                            // Recovery later splits this "tdc|tipo" text to choose the request
                            // type; a UUID seen more than once keeps the last pair.
                            _tipoFaltante[m.Uuid] = tdc + "|" + tipo;
                        }
                    }
                }
            _faltantes = faltantes;
            _log.Evento("integridad", null, "vigentes sin XML: " + faltantes.Count);
            return faltantes;
        }

        private class ConteoMes { public int vigentes; public int cancelados; public int faltan; public int no_disponibles; }

        private Dictionary<string, RegistroMetadata> _faltantes = new Dictionary<string, RegistroMetadata>();
        private readonly Dictionary<string, string> _tipoFaltante = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ConteoMes> _conteo = new Dictionary<string, ConteoMes>(StringComparer.OrdinalIgnoreCase);

        private ConteoMes Conteo(string tdc, string tipo, string mes)
        {
            // Key shape tdc|tipo|yyyy-MM, which ResumirHistorial and PasoHistorial rebuild to read
            // the counts.
            string k = tdc + "|" + tipo + "|" + mes;
            ConteoMes c;
            if (!_conteo.TryGetValue(k, out c)) _conteo[k] = c = new ConteoMes();
            return c;
        }

        // --------------------------------------------------------- solicitudes

        private int SolicitudesHoy()
        {
            // Counts today's requests from two sources: SAT ids with a send date of today in the
            // taxpayer's request list, and requests created today in state. Ids are merged so none
            // counts twice. Requests without an id, such as rejected ones, each add one, and
            // errors reading the list are ignored.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (DataRow f in _ct.ObtenerSolicitudes().Rows)
                    if (f["fenvio"] != DBNull.Value && ((DateTime)f["fenvio"]).Date == DateTime.Today)
                        ids.Add(Convert.ToString(f["id"]));
            }
            catch (Exception) { }
            int sinId = 0;
            foreach (SolicitudVuelta s in _estado.solicitudes)
            {
                DateTime? c = P(s.creada);
                if (c == null || c.Value.Date != DateTime.Today) continue;
                if (s.id == "") sinId++;
                else ids.Add(s.id);
            }
            return ids.Count + sinId;
        }

        /// <summary>
        /// True when a request with this key is open, or was created within the last horas. A key
        /// rejected without an id blocks for six hours whatever horas is. For example, with horas
        /// 24, a descargada request created 10 hours ago blocks.
        /// </summary>
        private bool Reciente(string llave, double horas)
        {
            foreach (SolicitudVuelta s in _estado.solicitudes)
            {
                if (s.llave != llave) continue;
                if (Abierta(s)) return true;
                DateTime c = P(s.creada) ?? DateTime.MinValue;
                // Con horas en cero (forzada) una agotada no cuenta.
                if (s.estado == "agotada" && horas <= 0) continue;
                // Cerrada sin id: el SAT la rechazó; no se repite en seis horas.
                if (s.id == "" && s.cerrada != "")
                {
                    if (c >= _ahora.AddHours(-6)) return true;
                    continue;
                }
                if (c >= _ahora.AddHours(-horas)) return true;
            }
            return false;
        }

        /// <summary>
        /// For example, forzar=xml-R matches xml-R-yyyy-MM and xml-R itself, but not xml-RX.
        /// </summary>
        private bool Forzada(string llave) { return _forzar.Any(f => llave == f || llave.StartsWith(f + "-")); }

        /// <summary>Mientras se llena el historial y sin freno del día, el cupo diario
        /// sube al de llenado (_cfg.max_solicitudes_dia_llenado).</summary>
        private int CupoDia()
        {
            // Needs state loaded, since Terminar can call it before state exists.
            if (_estado != null && Llenado() && !_frenoHoy)
                return Math.Max(_cfg.max_solicitudes_dia, _cfg.max_solicitudes_dia_llenado);
            return _cfg.max_solicitudes_dia;
        }

        /// <summary>
        /// Builds an ordered list of steps; each takes the remaining quota and returns how many
        /// requests it sent. The final order is Priorizar, Recuperar, metadata per type,
        /// current-month XML per type, previous-month XML per type, and then the history years.
        /// Steps run until the quota runs out or the SAT is down.
        /// </summary>
        private void SolicitudesNuevas()
        {
            int cupo = CupoDia();
            // The quota counts requests sent today by any pass and by the library, not just this
            // one.
            int quedan = cupo - SolicitudesHoy();
            if (quedan <= 0) { _log.Evento("freno", null, "cupo diario de " + cupo + " solicitudes agotado"); return; }
            DateTime hoy = DateTime.Today, ayer = hoy.AddDays(-1);
            DateTime iniMes = new DateTime(hoy.Year, hoy.Month, 1), iniAnt = iniMes.AddMonths(-1);
            List<Func<int, int>> plan = new List<Func<int, int>>();
            if (_cfg.metadata)
                foreach (string tipo in _cfg.tipos)
                {
                    // Each step keeps its own copy of the type for its delayed call.
                    string t = tipo;
                    plan.Add(c =>
                    {
                        // Received metadata repeats after horas_metadata_recibidos; emitted
                        // metadata only after dias_metadata_emitidos whole days.
                        double h = t == "R" ? _cfg.horas_metadata_recibidos : _cfg.dias_metadata_emitidos * 24.0;
                        return PedirPeriodo(c, "metadata", t, "metadata-" + t, hoy.AddMonths(-_cfg.meses_metadata), ayer, h, true);
                    });
                }
            // Insert(0) puts Recuperar first, and Priorizar is inserted ahead of it.
            if (_cfg.recuperar) plan.Insert(0, c => Recuperar(c));
            if (_priorizar.Count > 0) plan.Insert(0, c => Priorizar(c));
            if (_cfg.xml)
            {
                foreach (string tipo in _cfg.tipos)
                {
                    string t = tipo;
                    // On the first day of the month, yesterday falls in the previous month, so no
                    // current-month request is made.
                    plan.Add(c => ayer < iniMes ? 0 : PedirPeriodo(c, "xml", t, "xml-" + t + "-" + iniMes.ToString("yyyy-MM"), iniMes, ayer, _cfg.horas_xml_mes_actual, false));
                }
                foreach (string tipo in _cfg.tipos)
                {
                    string t = tipo;
                    // Los primeros días del mes el mes anterior se pide con la frecuencia del mes en curso.
                    plan.Add(c => PedirPeriodo(c, "xml", t, "xml-" + t + "-" + iniAnt.ToString("yyyy-MM"), iniAnt, iniMes.AddDays(-1), hoy.Day <= _cfg.dias_mes_anterior_diario ? _cfg.horas_xml_mes_actual : _cfg.dias_xml_mes_anterior * 24.0, false));
                }
            }
            if (_cfg.historial && _cfg.xml)
                foreach (string[] param in PlanHistorial())
                {
                    string tdc = param[0]; int anio = int.Parse(param[1]);
                    foreach (string tipo in _cfg.tipos)
                    {
                        string t = tipo;
                        plan.Add(c => PasoHistorial(c, tdc, t, anio));
                    }
                }
            // With forced keys, a first run admits only forced requests. The full plan then runs
            // again, and forced keys already sent are open by then, so Reciente stops them from
            // being sent twice.
            if (_forzar.Count > 0)
            {
                // Primero solo lo forzado; después el plan completo.
                _soloForzadas = true;
                foreach (Func<int, int> p in plan)
                {
                    if (quedan <= 0) break;
                    if (_satCaido) break;
                    quedan -= p(quedan);
                }
                _soloForzadas = false;
            }
            foreach (Func<int, int> p in plan)
            {
                if (quedan <= 0) break;
                if (_satCaido) break;
                quedan -= p(quedan);
            }
            if (quedan <= 0) _log.Evento("freno", null, "cupo diario de solicitudes agotado");
        }

        // ------------------------------------------------------------ historial

        private List<int> Anios()
        {
            List<int> anios = new List<int>();
            // The current year back to historial_anios years earlier, inclusive.
            for (int y = _ahora.Year; y >= _ahora.Year - Math.Max(0, _cfg.historial_anios); y--) anios.Add(y);
            return anios;
        }

        /// <summary>Orden del historial: el año en curso y el anterior primero (CFDI y luego
        /// retenciones), después los años más viejos.</summary>
        private List<string[]> PlanHistorial()
        {
            List<string[]> plan = new List<string[]>();
            int y0 = _ahora.Year;
            List<string> tdcs = Tdcs();
            plan.Add(new[] { "CFDI", y0.ToString() });
            plan.Add(new[] { "CFDI", (y0 - 1).ToString() });
            if (tdcs.Contains("CR"))
            {
                plan.Add(new[] { "CR", y0.ToString() });
                plan.Add(new[] { "CR", (y0 - 1).ToString() });
            }
            foreach (int y in Anios().Where(y => y < y0 - 1)) plan.Add(new[] { "CFDI", y.ToString() });
            if (tdcs.Contains("CR"))
                foreach (int y in Anios().Where(y => y < y0 - 1)) plan.Add(new[] { "CR", y.ToString() });
            // Years older than historial_anios are dropped; with historial_anios 0, only
            // current-year entries remain.
            return plan.Where(x => int.Parse(x[1]) >= y0 - Math.Max(0, _cfg.historial_anios)).ToList();
        }

        private HistorialAnio Hist(string tdc, string tipo, int anio)
        {
            // Key shape tdc|tipo|year; missing entries are created and added to state.
            string k = tdc + "|" + tipo + "|" + anio;
            HistorialAnio h;
            if (!_estado.historial.TryGetValue(k, out h)) _estado.historial[k] = h = new HistorialAnio();
            return h;
        }

        /// <summary>Primer día que se pide de un año: no antes de lo que guarda el SAT
        /// ni del inicio que haya fijado el historial.</summary>
        private DateTime InicioAnio(HistorialAnio h, int anio)
        {
            DateTime ini = new DateTime(anio, 1, 1);
            // The SAT limit is rounded up to the first day of the next month unless it already
            // falls on day 1. So on day 15, the earliest date is the first of next month, AniosSat
            // years ago.
            DateTime limite = DateTime.Today.AddYears(-AniosSat);
            if (limite.Day != 1) limite = new DateTime(limite.Year, limite.Month, 1).AddMonths(1);
            if (ini < limite) ini = limite;
            DateTime? guardado = P(h.inicio);
            // A start saved by RevisarRechazoInicio moves the year's first day later, never
            // earlier.
            if (guardado.HasValue && guardado.Value > ini) ini = guardado.Value;
            return ini;
        }

        private IEnumerable<string> MesesDe(int anio, DateTime ini, DateTime fin)
        {
            DateTime d = new DateTime(ini.Year, ini.Month, 1);
            while (d <= fin)
            {
                // Only months of the given year are returned, even when the range crosses into
                // another year.
                if (d.Year == anio) yield return d.ToString("yyyy-MM");
                d = d.AddMonths(1);
            }
        }

        private bool RechazadaHoy(string llave)
        {
            SolicitudVuelta s = Ultima(llave);
            // Only a request rejected without an id, with a code other than 5003, blocks the year,
            // and only for 24 hours after its creation.
            if (s == null || s.id != "" || s.estado != "con_error" || s.cod_sat == "5003") return false;
            return (P(s.creada) ?? DateTime.MinValue) > _ahora.AddHours(-24);
        }

        private SolicitudVuelta Ultima(string llave)
        {
            // Creation times are F strings, so ordering them as text puts the newest first.
            return _estado.solicitudes.Where(x => x.llave == llave).OrderByDescending(x => x.creada).FirstOrDefault();
        }

        /// <summary>Un paso del historial de un año: metadata primero y después el XML
        /// que falta, del año entero si es poco o por mes.</summary>
        private int PasoHistorial(int cupo, string tdc, string tipo, int anio)
        {
            if (cupo <= 0 || _frenoHoy) return 0;
            // In the forced-only run, history steps act only when forzar names the history prefix
            // or "historial".
            if (_soloForzadas && !Forzada(Pref(tdc)) && !Forzada("historial")) return 0;
            HistorialAnio h = Hist(tdc, tipo, anio);
            DateTime hoy = DateTime.Today;
            DateTime ini = InicioAnio(h, anio);
            // The current year runs until yesterday; past years run to 31 December.
            DateTime fin = anio == hoy.Year ? hoy.AddDays(-1) : new DateTime(anio, 12, 31);
            if (fin < ini) return 0;
            string pref = Pref(tdc);
            if (RechazadaHoy(pref + "-meta-" + tipo + "-" + anio) || RechazadaHoy(pref + "-xml-" + tipo + "-" + anio)) return 0;
            bool cerrado = anio < hoy.Year;
            int hechas = 0;
            DateTime? meta = P(h.meta);
            // A closed year's metadata is refreshed after dias_refresco_metadata, but only once
            // its XML was requested.
            bool refrescar = cerrado && meta.HasValue && meta.Value < _ahora.AddDays(-_cfg.dias_refresco_metadata) && h.xml_pedido != "";
            if (!meta.HasValue || refrescar)
            {
                string llave = pref + "-meta-" + tipo + "-" + anio;
                // A first metadata request may repeat after 6 hours; a refresh repeats after the
                // refresh interval.
                hechas += PedirPeriodo(cupo, "metadata", tipo, llave, ini, fin, meta.HasValue ? _cfg.dias_refresco_metadata * 24.0 : 6, true, tdc);
                RevisarRechazoInicio(Ultima(llave), h, anio, ini);
                // After the first metadata request the step stops; XML is planned in a later pass,
                // once that metadata has been processed and counted.
                if (!meta.HasValue) return hechas;
            }
            // While a year's XML request is pending, nothing more is sent for it until
            // CerradaHistorial clears the mark.
            if (h.xml_pedido != "") return hechas;
            int vigentes = 0;
            List<string> meses = new List<string>();
            foreach (string mes in MesesDe(anio, ini, fin))
            {
                ConteoMes c;
                if (_conteo.TryGetValue(tdc + "|" + tipo + "|" + mes, out c))
                {
                    vigentes += c.vigentes;
                    // A month needs XML only when more UUIDs are missing than have been given up
                    // as no_disponible.
                    if (c.faltan - c.no_disponibles > 0) meses.Add(mes);
                }
            }
            if (meses.Count == 0) return hechas;
            // Small years are asked for in one request unless an earlier 5003 switched them to
            // monthly. For example, with umbral_xml_anual 500, a year with 320 vigentes goes out
            // as one request.
            if (!h.mensual && vigentes <= _cfg.umbral_xml_anual)
            {
                h.xml = "anual";
                string llave = pref + "-xml-" + tipo + "-" + anio;
                // The yearly request starts at the earliest month that has something missing, not
                // at January.
                DateTime desde = DateTime.ParseExact(meses.Min() + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (desde < ini) desde = ini;
                hechas += PedirPeriodo(cupo - hechas, "xml", tipo, llave, desde, fin, 6, false, tdc);
                SolicitudVuelta s = Ultima(llave);
                // The year is marked requested only when the SAT returned an id. A 5003 switches
                // it to monthly, so the next pass splits it.
                if (s != null && s.id != "") h.xml_pedido = F(DateTime.Now);
                else if (s != null && s.cod_sat == "5003")
                {
                    h.mensual = true;
                    _log.Evento("historial_mensual", s, "el SAT rechazó el año completo por tamaño; se pide por mes");
                }
                RevisarRechazoInicio(s, h, anio, desde);
                return hechas;
            }
            h.xml = "mensual";
            bool todos = true;
            // Monthly requests go newest first; months whose last request already has an id are
            // skipped.
            foreach (string mes in meses.OrderByDescending(x => x))
            {
                string llave = pref + "-xml-" + tipo + "-" + mes;
                SolicitudVuelta s = Ultima(llave);
                if (s != null && s.id != "") continue;
                if (cupo - hechas <= 0 || _satCaido || _frenoHoy) { todos = false; break; }
                DateTime desde = DateTime.ParseExact(mes + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (desde < ini) desde = ini;
                DateTime hasta = desde.AddMonths(1).AddDays(-1);
                if (hasta > fin) hasta = fin;
                hechas += PedirPeriodo(cupo - hechas, "xml", tipo, llave, desde, hasta, 6, false, tdc);
                s = Ultima(llave);
                if (s == null || s.id == "") todos = false;
                RevisarRechazoInicio(s, h, anio, desde);
            }
            // The year counts as requested only when every missing month got an id in this or an
            // earlier pass.
            if (todos) h.xml_pedido = F(DateTime.Now);
            return hechas;
        }

        /// <summary>Si el SAT rechazó hoy por la fecha inicial el año más viejo, el historial
        /// empieza desde el mes siguiente.</summary>
        private void RevisarRechazoInicio(SolicitudVuelta s, HistorialAnio h, int anio, DateTime desde)
        {
            // Only acts on a request created today that was closed without an id.
            if (s == null || s.id != "" || s.cerrada == "" || s.creada.Length < 10 || s.creada.Substring(0, 10) != DateTime.Today.ToString("yyyy-MM-dd")) return;
            // Only the oldest history year, or the year AniosSat years back, can have its start
            // moved.
            if (anio != _ahora.Year - Math.Max(0, _cfg.historial_anios) && anio != _ahora.Year - AniosSat) return;
            // Expected codes, 5003 and uncoded failures do not move the start; the message must
            // also mention a date ("fecha").
            if (s.cod_sat == "" || RechazosNormales.ContainsKey(s.cod_sat) || s.cod_sat == "5003") return;
            if (!(s.mensaje ?? "").ToLowerInvariant().Contains("fecha")) return;
            // For a request starting in month M, the year's start becomes the first day of month
            // M+1.
            h.inicio = new DateTime(desde.Year, desde.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");
            _log.Evento("historial_inicio", s, "el SAT no acepta " + desde.ToString("yyyy-MM-dd") + "; el historial empieza en " + h.inicio);
        }

        /// <summary>El historial sigue llenándose mientras a un año le falte metadata o XML,
        /// o tenga una solicitud abierta.</summary>
        private bool Llenado()
        {
            if (!_cfg.historial || _estado == null) return false;
            foreach (string[] p in PlanHistorial())
                foreach (string tipo in _cfg.tipos)
                {
                    HistorialAnio h;
                    // A year or type with no entry yet, or with no metadata, still counts as
                    // filling.
                    if (!_estado.historial.TryGetValue(p[0] + "|" + tipo + "|" + p[1], out h)) return true;
                    if (h.meta == "") return true;
                    if (h.faltan - h.no_disponibles > 0) return true;
                }
            // An open request whose key carries a year also keeps the history filling.
            return _estado.solicitudes.Any(x => Abierta(x) && AnioDeLlave(x.llave) != null);
        }

        private void ResumirHistorial()
        {
            if (!_cfg.historial || _estado == null) return;
            foreach (string[] p in PlanHistorial())
                foreach (string tipo in _cfg.tipos)
                {
                    HistorialAnio h = Hist(p[0], tipo, int.Parse(p[1]));
                    int vigentes = 0, faltan = 0, noDisponibles = 0;
                    // The trailing '-' limits the match to that year's months, for example
                    // CFDI|R|yyyy- matching CFDI|R|yyyy-MM.
                    string prefijo = p[0] + "|" + tipo + "|" + p[1] + "-";
                    foreach (KeyValuePair<string, ConteoMes> par in _conteo)
                    {
                        if (!par.Key.StartsWith(prefijo)) continue;
                        vigentes += par.Value.vigentes;
                        faltan += par.Value.faltan;
                        noDisponibles += par.Value.no_disponibles;
                    }
                    h.vigentes = vigentes; h.faltan = faltan; h.no_disponibles = noDisponibles;
                }
        }

        private List<Dictionary<string, object>> ResumenHistorial()
        {
            List<Dictionary<string, object>> lista = new List<Dictionary<string, object>>();
            if (_estado == null || !_cfg.historial) return lista;
            foreach (string[] p in PlanHistorial())
                foreach (string tipo in _cfg.tipos)
                {
                    HistorialAnio h;
                    if (!_estado.historial.TryGetValue(p[0] + "|" + tipo + "|" + p[1], out h)) h = new HistorialAnio();
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d["tdc"] = p[0]; d["tipo"] = tipo; d["anio"] = int.Parse(p[1]);
                    d["metadata"] = h.meta != ""; d["xml"] = h.xml; d["xml_pedido"] = h.xml_pedido != "";
                    d["vigentes"] = h.vigentes; d["faltan"] = h.faltan; d["no_disponibles"] = h.no_disponibles;
                    // A year is complete once it has metadata and every missing UUID is marked as
                    // unavailable.
                    d["completo"] = h.meta != "" && h.faltan - h.no_disponibles <= 0;
                    lista.Add(d);
                }
            return lista;
        }

        /// <summary>Meses pedidos en la línea (priorizar=TDC-T-AAAA-MM): se reinician los
        /// intentos de sus UUID y se pide el mes completo.</summary>
        private int Priorizar(int cupo)
        {
            int hechas = 0;
            foreach (string p in _priorizar)
            {
                if (cupo - hechas <= 0) break;
                if (_satCaido) break;
                // Validated in Ejecutar, so the key splits into document type, type, year and
                // month.
                string[] partes = p.Split('-');
                string tdc = partes[0], tipo = partes[1], mes = partes[2] + "-" + partes[3];
                int reiniciados = 0;
                foreach (RecuperacionUuid r in _estado.recuperacion.Values)
                {
                    if (r.tdc != tdc || r.tipo != tipo || r.mes != mes || r.estado == "recuperado" || r.estado == "solicitada") continue;
                    // UUIDs already recovered or awaiting a request keep their state; the rest get
                    // a fresh set of attempts.
                    if (r.estado == "no_disponible" || r.intentos > 0) { r.intentos = 0; r.estado = ""; reiniciados++; }
                }
                ConteoMes c;
                bool conMetadata = _conteo.TryGetValue(tdc + "|" + tipo + "|" + mes, out c);
                DateTime ini = DateTime.ParseExact(mes + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime fin = ini.AddMonths(1).AddDays(-1);
                // The month ends yesterday at the latest; a month that has not started yet is
                // skipped.
                if (fin > DateTime.Today.AddDays(-1)) fin = DateTime.Today.AddDays(-1);
                if (fin < ini) continue;
                // A month whose metadata shows nothing missing counts as handled without a
                // request.
                if (conMetadata && c.faltan == 0)
                {
                    _log.Evento("priorizar", null, p + ": el mes ya está completo; no se pide nada");
                    _priorizados.Add(p);
                    continue;
                }
                string llave = "prio-" + tdc.ToLowerInvariant() + "-" + tipo + "-" + mes;
                // A prioritized month is not sent again within an hour of the last request.
                if (Reciente(llave, 1)) { _priorizados.Add(p); continue; }
                // With metadata, a range request carries the month's missing UUIDs; without it, a
                // plain XML request is sent.
                string clase = conMetadata ? "rango" : "xml";
                DateTime? final = FinalUnico(tdc, clase, tipo, ini, fin);
                if (final == null) { _log.Evento("sin_variante", null, llave + ": todas las fechas finales posibles ya se pidieron; se omite"); continue; }
                SolicitudVuelta s = Nueva(llave, clase, tipo, true, tdc);
                s.desde = F(ini); s.hasta = F(final.Value);
                if (conMetadata)
                    foreach (KeyValuePair<string, RegistroMetadata> par in _faltantes)
                        if (_tipoFaltante[par.Key] == tdc + "|" + tipo && par.Value.FechaEmision.StartsWith(mes))
                        {
                            s.uuids.Add(par.Key);
                            Marcar(par.Key, tipo, mes, s, tdc);
                        }
                _log.Evento("priorizar", s, p + (reiniciados > 0 ? ": " + reiniciados + " UUID con intentos reiniciados" : ""));
                EnviarPeriodo(s, ini, final.Value, false);
                // Counts as handled once the SAT accepted it, or answered with 5002 or 5004.
                if (s.id != "" || s.cod_sat == "5002" || s.cod_sat == "5004") _priorizados.Add(p);
                // Linked UUIDs take the SAT id on success, and return to waiting on rejection.
                if (s.id != "") foreach (string u in s.uuids) _estado.recuperacion[u].solicitud = s.id;
                else foreach (string u in s.uuids) _estado.recuperacion[u].estado = "";
                // Counted against the quota even when rejected, matching SolicitudesHoy, which
                // counts rejected requests too.
                hechas++;
            }
            return hechas;
        }

        /// <summary>Solicitud de periodo completo: hasta dos intentos con la misma llave y
        /// otra fecha final si el SAT contesta 5002.</summary>
        private int PedirPeriodo(int cupo, string clase, string tipo, string llave, DateTime desde, DateTime hasta, double horas, bool metadata)
        {
            return PedirPeriodo(cupo, clase, tipo, llave, desde, hasta, horas, metadata, "CFDI");
        }

        private int PedirPeriodo(int cupo, string clase, string tipo, string llave, DateTime desde, DateTime hasta, double horas, bool metadata, string tdc)
        {
            if (cupo <= 0) return 0;
            // A request is forced by its own key, or by class and type, such as metadata-R.
            bool forzada = Forzada(llave) || Forzada(clase + "-" + tipo);
            if (_soloForzadas && !forzada) return 0;
            // A forced request ignores the repeat interval but still waits while the same key is
            // open.
            if (Reciente(llave, forzada ? 0 : horas)) return 0;
            int hechas = 0;
            for (int intento = 0; intento < 2 && hechas < cupo && !_satCaido; intento++)
            {
                // After a second 5002 in this pass, later periods get one try only.
                if (intento > 0 && _sinReintento5002) break;
                DateTime? final = FinalUnico(tdc, clase, tipo, desde, hasta);
                if (final == null) { _log.Evento("sin_variante", null, llave + ": todas las fechas finales posibles ya se pidieron; se omite"); break; }
                SolicitudVuelta s = Nueva(llave, clase, tipo, forzada, tdc);
                s.desde = F(desde); s.hasta = F(final.Value);
                hechas++;
                string cod = EnviarPeriodo(s, desde, final.Value, metadata);
                // Only 5002 is retried. The first signature is now marked used, so FinalUnico
                // returns a different end second for the second try.
                if (cod != "5002") break;
                if (intento > 0)
                {
                    _sinReintento5002 = true;
                    _log.Evento("freno", s, "5002 también con otra fecha final: no se reintentan más 5002 en esta vuelta");
                }
            }
            return hechas;
        }

        /// <summary>Envía UNA solicitud con exactamente la fecha final dada y anota su firma.</summary>
        private string EnviarPeriodo(SolicitudVuelta s, DateTime desde, DateTime final, bool metadata)
        {
            string firma = Firma(s);
            // Marked used before the call, so a crash during sending cannot lead to the same
            // request going out twice.
            Anotar(firma, "falla");
            try
            {
                s.id = _ct.EnviarSolicitudExacta(desde, final, TS(s.tipo), metadata, TD(s.tdc));
                Anotar(firma, "5000");
                Enviada(s);
                return "";
            }
            catch (Exception ex) { string cod = Rechazada(s, ex); Anotar(firma, cod == "" ? "falla" : cod); return cod; }
        }

        private SolicitudVuelta Nueva(string llave, string clase, string tipo, bool forzada)
        {
            return Nueva(llave, clase, tipo, forzada, "CFDI");
        }

        private SolicitudVuelta Nueva(string llave, string clase, string tipo, bool forzada, string tdc)
        {
            // Added to state at once, so even a rejected request counts for the daily quota and
            // for Reciente.
            SolicitudVuelta s = new SolicitudVuelta { llave = llave, tdc = tdc, clase = clase, tipo = tipo, origen = forzada ? "forzar" : "auto", creada = F(DateTime.Now) };
            _estado.solicitudes.Add(s); return s;
        }

        private void Enviada(SolicitudVuelta s)
        {
            // The first check is scheduled minutes_primera_verificacion minutes after sending.
            _satOk++; _solNuevas++; s.estado = "en_curso"; s.enviada = F(DateTime.Now);
            s.proxima = F(DateTime.Now.AddMinutes(_cfg.minutos_primera_verificacion));
            // The SAT code and message of the accepted request are read back from its .sol record.
            Dictionary<string, object> sol = _ct.LeerSolicitud(s.id);
            if (sol != null) { s.cod_sat = Txt(sol, "codsat"); s.mensaje = Limpio(Txt(sol, "msgsat")); }
            _log.Evento("solicitada", s, s.folio != "" ? "folio " + s.folio : s.desde + " a " + s.hasta);
        }

        private string Rechazada(SolicitudVuelta s, Exception ex)
        {
            // Falla also updates the SAT counters, the last error and the brake.
            string cod = Falla(ex, s, "solicitar");
            s.cod_sat = cod;
            switch (cod)
            {
                case "5002": s.estado = "agotada"; _agotadas++; break;
                case "5004": s.estado = "sin_informacion"; break;
                case "5005": s.estado = "duplicada"; _duplicadas++; break;
                case "5011": s.estado = "limite_dia"; break;
                default: s.estado = "con_error"; break;
            }
            // A rejected request closes at once and never goes through VerificarAbiertas.
            s.mensaje = Limpio(ex.Message); s.cerrada = F(DateTime.Now);
            // Only metadata rejections update the history here; XML history requests are handled
            // in PasoHistorial.
            if (s.clase == "metadata") CerradaHistorial(s);
            return cod;
        }

        private bool Cubierto(string tdc, string tipo, string mes)
        {
            // Un mes que ya cubre una solicitud abierta de xml o rango no se pide otra vez.
            foreach (SolicitudVuelta s in _estado.solicitudes)
            {
                if (!Abierta(s)) continue;
                if (s.tdc != tdc || s.tipo != tipo) continue;
                if (s.clase != "xml" && s.clase != "rango") continue;
                // Month coverage is tested by comparing the yyyy-MM prefixes of both dates as
                // ordinal text.
                if (s.desde.Length >= 7 && s.hasta.Length >= 7 && string.CompareOrdinal(s.desde.Substring(0, 7), mes) <= 0 && string.CompareOrdinal(s.hasta.Substring(0, 7), mes) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// True only during the first, forced-only run of the plan.
        /// </summary>
        private bool _soloForzadas;

        /// <summary>Un mes cuyo año todavía no pidió su XML en el historial queda para el
        /// historial y la recuperación lo aparta.</summary>
        private bool PendienteHistorial(string tdc, string tipo, string mes)
        {
            if (!_cfg.historial) return false;
            HistorialAnio h;
            if (!_estado.historial.TryGetValue(tdc + "|" + tipo + "|" + mes.Substring(0, 4), out h))
                return tdc == "CR";
            return h.xml_pedido == "";
        }

        /// <summary>
        /// Sends requests for vigente UUIDs that have no XML. UUIDs too recent for the grace
        /// period, in months covered by an open request, in months still waiting for the history,
        /// or closed or waiting in recovery are skipped. A UUID out of attempts becomes
        /// no_disponible, and one tried too recently waits. Few pending UUIDs go as folio or daily
        /// range requests; many go as monthly ranges.
        /// </summary>
        private int Recuperar(int cupo)
        {
            if (cupo <= 0 || (_soloForzadas && !Forzada("recuperar"))) return 0;
            DateTime ahora = _ahora;
            DateTime gracia = ahora.AddDays(-_cfg.dias_gracia_uuid);
            List<RegistroMetadata> pendientes = new List<RegistroMetadata>();
            foreach (var par in _faltantes)
            {
                RegistroMetadata m = par.Value;
                string[] partes = _tipoFaltante[par.Key].Split('|');
                string tdc = partes[0], tipo = partes[1];
                // An unparseable emission date counts as now, so the UUID stays inside the grace
                // period.
                if ((P(m.FechaEmision) ?? ahora) > gracia) continue;
                string mes = m.FechaEmision.Substring(0, 7);
                if (Cubierto(tdc, tipo, mes) || PendienteHistorial(tdc, tipo, mes)) continue;
                RecuperacionUuid z;
                if (_estado.recuperacion.TryGetValue(m.Uuid, out z))
                {
                    if (z.estado == "no_disponible" || z.estado == "solicitada" || z.estado == "recuperado") continue;
                    if (z.intentos >= _cfg.max_intentos_uuid) { z.estado = "no_disponible"; continue; }
                    if ((P(z.ultimo) ?? DateTime.MinValue) > ahora.AddHours(-_cfg.horas_entre_intentos_uuid)) continue;
                }
                pendientes.Add(m);
            }
            if (pendientes.Count == 0) return 0;
            Func<RegistroMetadata, string> tdcDe = m => _tipoFaltante[m.Uuid].Split('|')[0];
            Func<RegistroMetadata, string> tipoDe = m => _tipoFaltante[m.Uuid].Split('|')[1];
            int hechas = 0;
            if (pendientes.Count <= _cfg.umbral_folio)
            {
                // CFDI first, newest emission first, limited to the remaining quota and
                // max_folios_vuelta.
                List<RegistroMetadata> lote = pendientes.OrderBy(m => tdcDe(m) == "CFDI" ? 0 : 1).ThenByDescending(m => m.FechaEmision).Take(Math.Min(cupo, _cfg.max_folios_vuelta)).ToList();
                Dictionary<string, List<RegistroMetadata>> residuales = new Dictionary<string, List<RegistroMetadata>>();
                foreach (RegistroMetadata mf in lote)
                {
                    if (_satCaido) break;
                    if (hechas >= cupo) break;
                    string tdc = tdcDe(mf), tipo = tipoDe(mf);
                    string firma = Firma("CFDI", "folio", tipo, "", "", mf.Uuid);
                    // Retentions, and folios already used, are grouped into range requests per day
                    // instead.
                    if (tdc != "CFDI" || Usada(firma))
                    {
                        string k = tdc + "|" + tipo + "|" + mf.FechaEmision.Substring(0, 10);
                        if (!residuales.ContainsKey(k)) residuales[k] = new List<RegistroMetadata>();
                        residuales[k].Add(mf);
                        continue;
                    }
                    SolicitudVuelta s = Nueva("folio-" + mf.Uuid, "folio", tipo, false, "CFDI");
                    s.folio = mf.Uuid; s.uuids.Add(mf.Uuid);
                    // Marcar runs before sending and counts the attempt, so a rejection still uses
                    // one of max_intentos_uuid.
                    Marcar(mf.Uuid, tipo, mf.FechaEmision.Substring(0, 7), s);
                    Anotar(firma, "falla");
                    try
                    {
                        s.id = _ct.EnviarSolicitudFolio(mf.Uuid, TS(tipo));
                        Anotar(firma, "5000");
                        _estado.recuperacion[mf.Uuid].solicitud = s.id;
                        Enviada(s);
                    }
                    catch (Exception ex) { string cod = Rechazada(s, ex); Anotar(firma, cod == "" ? "falla" : cod); _estado.recuperacion[mf.Uuid].estado = _estado.recuperacion[mf.Uuid].intentos >= _cfg.max_intentos_uuid ? "no_disponible" : ""; }
                    hechas++;
                }
                foreach (var par in residuales)
                {
                    if (_satCaido) break;
                    if (hechas >= cupo) break;
                    string[] k = par.Key.Split('|');
                    string rtdc = k[0], tipo = k[1]; DateTime r;
                    if (!DateTime.TryParseExact(k[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out r)) continue;
                    // Daily range keys carry the full date, so each day repeats no sooner than
                    // horas_entre_intentos_uuid.
                    string llaveR = (rtdc == "CR" ? "cr-rango-" : "rango-") + tipo + "-" + k[2];
                    if (Reciente(llaveR, _cfg.horas_entre_intentos_uuid)) continue;
                    if (PedirRango(rtdc, tipo, llaveR, r, r, par.Value)) hechas++;
                }
                return hechas;
            }
            // Muchos faltantes: se piden por mes, CFDI primero y los meses recientes antes.
            foreach (System.Linq.IGrouping<string, RegistroMetadata> g in pendientes
                .GroupBy(m => tdcDe(m) + "|" + tipoDe(m) + "|" + m.FechaEmision.Substring(0, 7))
                .OrderBy(x => x.Key.StartsWith("CFDI|") ? 0 : 1)
                .ThenByDescending(x => x.Key.Substring(x.Key.Length - 7))
                .Take(Math.Min(cupo, _cfg.max_rangos_vuelta)))
            {
                if (_satCaido) break;
                string[] k = g.Key.Split('|');
                string tdc = k[0], tipo = k[1], mes = k[2];
                DateTime ini = DateTime.ParseExact(mes + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime fin = ini.AddMonths(1).AddDays(-1);
                // The current month's range ends yesterday.
                if (fin > DateTime.Today.AddDays(-1)) fin = DateTime.Today.AddDays(-1);
                string llave = (tdc == "CR" ? "cr-rango-" : "rango-") + tipo + "-" + mes;
                if (Reciente(llave, _cfg.horas_entre_intentos_uuid)) continue;
                if (PedirRango(tdc, tipo, llave, ini, fin, g.ToList())) hechas++;
            }
            return hechas;
        }

        /// <summary>
        /// Returns true whenever a request was attempted, accepted or not, so the caller counts it
        /// against the quota; false only when no unused end second remains.
        /// </summary>
        private bool PedirRango(string tdc, string tipo, string llave, DateTime ini, DateTime fin, List<RegistroMetadata> uuids)
        {
            DateTime? final = FinalUnico(tdc, "rango", tipo, ini, fin);
            if (final == null) { _log.Evento("sin_variante", null, llave + ": todas las fechas finales posibles ya se pidieron; se omite"); return false; }
            SolicitudVuelta s = Nueva(llave, "rango", tipo, false, tdc);
            s.desde = F(ini); s.hasta = F(final.Value);
            // Each UUID is marked before sending and linked to the request by key.
            foreach (RegistroMetadata m in uuids) { s.uuids.Add(m.Uuid); Marcar(m.Uuid, tipo, m.FechaEmision.Substring(0, 7), s, tdc); }
            EnviarPeriodo(s, ini, final.Value, false);
            if (s.id != "") foreach (string u in s.uuids) _estado.recuperacion[u].solicitud = s.id;
            else foreach (string u in s.uuids) _estado.recuperacion[u].estado = _estado.recuperacion[u].intentos >= _cfg.max_intentos_uuid ? "no_disponible" : "";
            return true;
        }

        private void Marcar(string uuid, string tipo, string mes, SolicitudVuelta s)
        {
            Marcar(uuid, tipo, mes, s, "CFDI");
        }

        private void Marcar(string uuid, string tipo, string mes, SolicitudVuelta s, string tdc)
        {
            RecuperacionUuid r;
            if (!_estado.recuperacion.TryGetValue(uuid, out r)) { r = new RecuperacionUuid(); _estado.recuperacion[uuid] = r; }
            // Each call counts one attempt and links the entry to the request key. The SAT id
            // replaces the key once the request is accepted.
            r.tdc = tdc; r.tipo = tipo; r.mes = mes; r.intentos++; r.ultimo = F(DateTime.Now); r.estado = "solicitada"; r.solicitud = s.llave;
        }

        // ----------------------------------------------------------- ventana

        private void IntegrarVentana()
        {
            HashSet<string> hechas = new HashSet<string>(_estado.solicitudes.Where(x => x.id != "").Select(x => x.id), StringComparer.OrdinalIgnoreCase);
            int descargados = 0;
            List<string> archivos;
            try { archivos = Directory.EnumerateFiles(_dirRfc, "*.sol").ToList(); } catch (Exception) { return; }
            foreach (string ruta in archivos)
            {
                string id = Path.GetFileNameWithoutExtension(ruta);
                if (hechas.Contains(id)) continue;
                Dictionary<string, object> sol;
                try { sol = (Dictionary<string, object>)DesktopServices.JSONDeserialize(File.ReadAllText(ruta)); }
                catch (Exception) { continue; }
                if (sol == null || Num(sol, "edosol") != 3) continue;
                List<string> paquetes = Txt(sol, "paquetes").Split(',').Select(p => p.Trim()).Where(p => p != "").ToList();
                if (paquetes.Count == 0) continue;
                List<string> todos;
                if (!_estado.ventana.TryGetValue(id, out todos)) _estado.ventana[id] = todos = new List<string>();
                // A request whose every package is done or has failed twice is skipped without
                // being read further.
                if (paquetes.All(p => todos.Contains(p) || todos.Count(h => h == "!" + p) >= 2)) continue;
                SolicitudVuelta s = new SolicitudVuelta
                {
                    id = id, llave = "ventana",
                    tdc = Txt(sol, "tipodoc").ToUpperInvariant() == "CR" ? "CR" : "CFDI",
                    tipo = Txt(sol, "tiposol") == "Emitidos" ? "E" : "R",
                    clase = sol.TryGetValue("metadata", out object mv) && mv != null && Convert.ToBoolean(mv) ? "metadata"
                        : Txt(sol, "folio") != "" ? "folio" : "xml"
                };
                foreach (string p in paquetes)
                {
                    if (todos.Contains(p) || todos.Count(h => h == "!" + p) >= 2) continue;
                    string zip = Path.Combine(_dirRfc, p + ".zip");
                    if (!Archivos.ZipValido(zip))
                    {
                        if (_cfg.seco || _satCaido || descargados >= _cfg.max_paquetes_ventana) continue;
                        // Se descarga con el tipo de documento de la solicitud; un fallo
                        // se anota para no repetirlo sin fin.
                        try { _ct.DescargarPaquete(p, TD(s.tdc)); _satOk++; descargados++; }
                        catch (Exception ex) { Falla(ex, s, "ventana_descargar"); todos.Add("!" + p); continue; }
                        // A download that leaves no valid zip also counts as one failure of that
                        // package.
                        if (!Archivos.ZipValido(zip)) { todos.Add("!" + p); continue; }
                    }
                    try
                    {
                        int nuevos = s.clase == "metadata" ? ProcesarMetadata(zip, s) : ExtraerXml(zip, s);
                        todos.Add(p);
                        _log.Evento("ventana_integrada", s, p + " nuevos=" + nuevos);
                    }
                    catch (Exception ex) { _errores++; todos.Add("!" + p); _log.Evento("ventana_error", s, p + ": " + ex.Message); }
                    _candado.Renovar();
                }
            }
        }

        // ----------------------------------------------------------- índice mensual

        private void ConstruirIndice(string mes)
        {
            try
            {
                Dictionary<string, RenglonIndice> uuids = new Dictionary<string, RenglonIndice>(StringComparer.OrdinalIgnoreCase);
                foreach (string[] pt in new string[][] { new[] { "CFDI", "R" }, new[] { "CFDI", "E" }, new[] { "CR", "R" }, new[] { "CR", "E" } })
                {
                    string tdc = pt[0], tipo = pt[1];
                    string doc = tdc == "CR" ? "retencion" : "cfdi";
                    string ruta = RutaMetadata(mes, tipo, tdc);
                    if (File.Exists(ruta))
                    {
                        // A UUID present in several metadata files keeps the row from the last
                        // file read.
                        foreach (RegistroMetadata m in Json.Leer<ArchivoMetadata>(ruta).registros ?? new List<RegistroMetadata>())
                            uuids[m.Uuid] = new RenglonIndice
                            {
                                uuid = m.Uuid, direccion = tipo == "E" ? "emitido" : "recibido", fecha = m.FechaEmision,
                                rfc_emisor = m.RfcEmisor, nombre_emisor = m.NombreEmisor, rfc_receptor = m.RfcReceptor, nombre_receptor = m.NombreReceptor,
                                total = m.Monto, tipo = m.EfectoComprobante, documento = doc,
                                estatus = m.Estatus == "1" ? "vigente" : m.Estatus == "0" ? "cancelado" : "", fecha_cancelacion = m.FechaCancelacion
                            };
                    }
                    string dir = Path.Combine(RutaMes(mes), Dir(tdc, tipo));
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.EnumerateFiles(dir, "*.xml"))
                    {
                        string id = Path.GetFileNameWithoutExtension(f).ToUpperInvariant();
                        RenglonIndice r;
                        if (uuids.TryGetValue(id, out r)) r.tiene_xml = true;
                        else
                        {
                            r = new RenglonIndice { uuid = id, direccion = tipo == "E" ? "emitido" : "recibido", tiene_xml = true, documento = doc };
                            // Rows read from the XML get a space in place of 'T' in the date; an
                            // unreadable file still gets a row with its UUID.
                            try { InfoXml c = LeerInfo(File.ReadAllBytes(f)); r.fecha = c.Fecha.Replace("T", " "); r.rfc_emisor = c.RfcEmisor; r.nombre_emisor = c.NombreEmisor; r.rfc_receptor = c.RfcReceptor; r.nombre_receptor = c.NombreReceptor; r.total = c.Total; r.tipo = c.Tipo; }
                            catch (Exception) { }
                            uuids[id] = r;
                        }
                    }
                }
                // Rows are sorted by date text and then by UUID.
                Json.Escribir(Path.Combine(RutaMes(mes), "indice.json"), new ArchivoIndice { rfc = _rfc, mes = mes, actualizado = F(DateTime.Now),
                    cfdi = uuids.Values.OrderBy(r => r.fecha).ThenBy(r => r.uuid).ToList() });
            }
            catch (Exception ex) { _errores++; _log.Evento("indice_error", null, mes + ": " + ex.Message); }
        }

        /// <summary>
        /// Group 1 is the code and group 2 the text; Singleline lets the text span several lines.
        /// </summary>
        private static readonly Regex RechazoSat = new Regex(@"^\s*(\d{3,4})\s*-\s*(.*)$", RegexOptions.Singleline);

        /// <summary>
        /// Codes treated as expected SAT answers. Their texts go to the log, and Rechazada maps
        /// each one to its own request state.
        /// </summary>
        private static readonly Dictionary<string, string> RechazosNormales = new Dictionary<string, string>
        {
            { "5002", "el SAT ya no acepta esa solicitud idéntica (agotó las solicitudes de por vida con esos parámetros); no se repite" },
            { "5004", "el SAT no encontró información para esa solicitud" },
            { "5005", "el SAT ya tiene una solicitud idéntica en proceso; no se repite" },
            { "5011", "el SAT llegó al límite de descargas por folio del día; se vuelve a intentar después" }
        };
    }
}
