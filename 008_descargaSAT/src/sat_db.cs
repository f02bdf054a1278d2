/*
 * Holds the data classes that JavaScriptSerializer maps to and from JSON: the run configuration,
 * request and recovery state, per-year history, metadata records and the CFDI index. Each class
 * uses public fields whose initializers act as defaults when the JSON lacks a key. Json reads a
 * file into one of these types, or a fresh default instance when the file is missing or blank, and
 * writes through Archivos.EscribirAtomico. That method writes a process-specific temporary file
 * and then swaps it in. Bitacora builds each event line by hand, with values escaped through
 * Json.Cadena, then prints it and appends it to the log.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Text;
using System.Collections.Generic;
using System.Security.Policy;

namespace descargaSAT
{
    // Aquí vive lo que la vuelta guarda en el directorio de trabajo del contribuyente: los datos de configuración y estado, el JSON, la escritura atómica,
    // el zip y la bitácora JSONL.

    public class ConfigVuelta
    {
        /// <summary>
        /// Fields without an initializer start at false or 0. Name suffixes give units, such as
        /// _ms, minutos_, horas_ and dias_.
        /// </summary>
        public bool seco;
        public bool activa = true;
        public bool metadata = true, xml = true, recuperar = true;
        public List<string> tipos = new List<string> { "R", "E" };
        public int max_solicitudes_dia = 24;
        public int max_solicitudes_dia_llenado = 60;
        public int pausa_ms = 1500;
        public int max_verificar = 30;
        public int minutos_primera_verificacion = 5;
        public int minutos_entre_verificaciones = 10;
        public int horas_por_vencer = 48;
        public int horas_vencida = 72;
        public int meses_metadata = 12;
        public int horas_metadata_recibidos = 20;
        public int dias_metadata_emitidos = 7;
        public int horas_xml_mes_actual = 20;
        public int dias_xml_mes_anterior = 7;
        public int dias_mes_anterior_diario = 5;
        public int max_intentos_uuid = 3;
        public int horas_entre_intentos_uuid = 20;
        public int max_folios_vuelta = 6;
        public int umbral_folio = 20;
        public int max_rangos_vuelta = 8;
        public int dias_gracia_uuid = 3;
        public int minutos_margen_fecha_final = 5;
        // Historial de años anteriores.
        public bool historial = true;
        public int historial_anios = 5;
        public int umbral_xml_anual = 150000;
        public int dias_refresco_metadata = 30;
        public bool retenciones = true;
        // Ventana deslizante.
        public bool ventana = true;
        public int max_paquetes_ventana = 20;
    }

    public class SolicitudVuelta
    {
        /// <summary>
        /// Dates are kept as strings, not DateTime, so they round-trip through JSON unchanged.
        /// </summary>
        public string id = "", llave = "", tdc = "CFDI", clase = "", tipo = "", origen = "auto", estado = "pendiente", creada = "", enviada = "";
        public string verificada = "", proxima = "", cod_sat = "", cod_estado = "", mensaje = "";
        public int verificaciones, edo_sat, numero_cfdi, nuevos;
        public string desde = "", hasta = "";
        public List<string> paquetes = new List<string>(), procesados = new List<string>();
        public string folio = "", cerrada = "";
        public List<string> uuids = new List<string>();
    }

    public class RecuperacionUuid
    {
        public string tdc = "CFDI", tipo = "", mes = "", ultimo = "", estado = "", solicitud = "";
        public int intentos;
    }

    public class EstadoVuelta
    {
        public int version = 1;
        public string rfc = "", actualizado = "";
        public List<SolicitudVuelta> solicitudes = new List<SolicitudVuelta>();
        public Dictionary<string, RecuperacionUuid> recuperacion = new Dictionary<string, RecuperacionUuid>();
        public Dictionary<string, FirmaEnviada> firmas = new Dictionary<string, FirmaEnviada>();
        public Dictionary<string, HistorialAnio> historial = new Dictionary<string, HistorialAnio>();
        public string freno_llenado = "";
        public Dictionary<string, List<string>> ventana = new Dictionary<string, List<string>>();
    }

    public class HistorialAnio
    {
        public string inicio = "", meta = "", xml = "", xml_pedido = "";
        public bool mensual;
        public int vigentes, faltan, no_disponibles;
    }

    public class FirmaEnviada
    {
        public string fecha = "", resultado = "";
    }

    public class RegistroMetadata
    {
        public string Uuid = "", RfcEmisor = "", NombreEmisor = "", RfcReceptor = "", NombreReceptor = "", RfcPac = "", FechaEmision = "", FechaCertificacionSat = "", EfectoComprobante = "", Estatus = "", FechaCancelacion = "";
        public decimal Monto;
    }

    public class ArchivoMetadata
    {
        public int version = 1;
        public string rfc = "", tipo = "", mes = "", actualizado = "", solicitud = "";
        public List<RegistroMetadata> registros = new List<RegistroMetadata>();
    }

    // Renglón del índice de CFDIs.
    public class RenglonIndice
    {
        public string uuid = "", direccion = "", fecha = "", rfc_emisor = "", nombre_emisor = "", rfc_receptor = "", nombre_receptor = "", tipo = "", estatus = "", fecha_cancelacion = "";
        public decimal total;
        public bool tiene_xml;
        public string documento = "cfdi";
    }

    public class ArchivoIndice
    {
        public int version = 1;
        public string rfc = "", mes = "", actualizado = "";
        public List<RenglonIndice> cfdi = new List<RenglonIndice>();
    }

    public static class Json
    {
        /// <summary>
        /// MaxJsonLength is raised to Int32.MaxValue because the serializer's default limit is
        /// about two million characters, which large state or metadata files could exceed. Nesting
        /// deeper than 64 levels throws.
        /// </summary>
        public static JavaScriptSerializer Nuevo() { return new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 64 }; }

        public static T Leer<T>(string ruta) where T : new()
        {
            // A missing file or whitespace-only content yields a default instance, so a first run
            // needs no file. Malformed JSON still throws from Deserialize.
            if (!File.Exists(ruta)) return new T();
            string s = File.ReadAllText(ruta, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(s)) return new T();
            return Nuevo().Deserialize<T>(s);
        }

        public static void Escribir(string ruta, object o)
        {
            Archivos.EscribirAtomico(ruta, Nuevo().Serialize(o));
        }

        /// <summary>
        /// Returns a quoted, escaped JSON string literal, ready to paste into hand-built JSON. For
        /// example, null becomes "" with its quotes.
        /// </summary>
        public static string Cadena(string s)
        {
            return Nuevo().Serialize(s ?? "");
        }
    }

    public static class Archivos
    {
        /// <summary>
        /// The encoding writes no byte-order mark.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static void EscribirAtomico(string ruta, string texto)
        {
            EscribirAtomico(ruta, Utf8.GetBytes(texto));
        }

        // Escribe a un temporal del mismo directorio, propio del proceso, y lo pone en su lugar con Replace o Move.
        public static void EscribirAtomico(string ruta, byte[] datos)
        {
            string dir = Path.GetDirectoryName(ruta);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The temporary file sits beside the target and carries the process ID, so two
            // processes writing the same path use different temporary files and the final move
            // stays on one volume.
            string tmp = ruta + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllBytes(tmp, datos);
            if (File.Exists(ruta))
            {
                // Replace swaps the file without a backup. If it fails, the target is deleted and
                // the temporary file moved into place.
                try { File.Replace(tmp, ruta, null); }
                catch (Exception) { File.Delete(ruta); File.Move(tmp, ruta); }
            }
            else File.Move(tmp, ruta);
        }

        public static bool ZipValido(string ruta)
        {
            // 22 bytes is the size of an empty zip's end-of-central-directory record, so anything
            // shorter cannot be a zip.
            if (!File.Exists(ruta) || new FileInfo(ruta).Length < 22) return false;
            try
            {
                // The count check is always true, so the result depends only on opening the
                // archive and reading its entry list without an exception.
                using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.OpenRead(ruta)) return z.Entries.Count >= 0;
            }
            catch (Exception) { return false; }
        }
    }

	public class Bitacora
	{
        readonly string _ruta;
        readonly string _rfc;
        /// <summary>
        /// Five MiB, that is 5 × 1024 × 1024 = 5,242,880 bytes.
        /// </summary>
        const long MaxBytes = 5L * 1024 * 1024;

        public Bitacora(string dirRfc, string rfc)
        {
            _ruta = Path.Combine(dirRfc, "bitacora.jsonl");
            _rfc = rfc;
        }

        public void Evento(string evento, SolicitudVuelta s, string detalle)
        {
            try
            {
                // The size is checked before writing, so the file can pass the limit by one line.
                // The next event then renames it with a timestamp, and a new file starts.
                if (File.Exists(_ruta) && new FileInfo(_ruta).Length > MaxBytes) File.Move(_ruta, Path.Combine(Path.GetDirectoryName(_ruta), "bitacora-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jsonl"));
                StringBuilder b = new StringBuilder();
                b.Append("{\"ts\":").Append(Json.Cadena(Vuelta.F(DateTime.Now)));
                b.Append(",\"rfc\":").Append(Json.Cadena(_rfc));
                // The process ID is written as a bare number, while every text value goes through
                // Json.Cadena for quoting and escaping.
                b.Append(",\"pid\":").Append(System.Diagnostics.Process.GetCurrentProcess().Id);
                b.Append(",\"evento\":").Append(Json.Cadena(evento));
                if (s != null)
                {
                    b.Append(",\"solicitud\":").Append(Json.Cadena(s.id));
                    b.Append(",\"llave\":").Append(Json.Cadena(s.llave));
                    b.Append(",\"clase\":").Append(Json.Cadena(s.clase));
                    b.Append(",\"tipo\":").Append(Json.Cadena(s.tipo));
                    b.Append(",\"estado\":").Append(Json.Cadena(s.estado));
                }
                // The detail passes through Vuelta.Limpio before it is escaped and is left out
                // when empty.
                if (!string.IsNullOrEmpty(detalle)) b.Append(",\"detalle\":").Append(Json.Cadena(Vuelta.Limpio(detalle)));
                b.Append("}");
                // Each event is one JSON object on its own line, on the output (TableroFiscal follows it)
                // and in the log; any failure is ignored so logging never stops the run.
                Console.WriteLine(b.ToString());
                // Lines end with "\n" only, and are written as UTF-8 without a byte-order mark,
                // matching EscribirAtomico.
                File.AppendAllText(_ruta, b.ToString() + "\n", new UTF8Encoding(false));
            }
            catch (Exception) {}
        }
    }
}
