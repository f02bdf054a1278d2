using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Lo que descargaSAT deja de cada RFC, leído tal cual:
///   almacén\RFC\estado\solicitudes.json    las solicitudes al SAT y su estado
///   almacén\RFC\estado\ultima_vuelta.json  el resultado de la última vuelta
///   almacén\RFC\bitacora.jsonl             un evento por línea
///   raíz\RFC\yyyy\MM\                      el mes: Emitidos, Recibidos, Retenciones\Emitidas,
///                                          Retenciones\Recibidas, metadata-*.json e indice.json
/// </summary>
public static class Descargas
{
    /// <summary>Los estados de una solicitud que sigue viva ante el SAT.</summary>
    public static readonly HashSet<string> EstadosAbiertos = ["pendiente", "en_curso", "lista", "por_vencer"];

    private static readonly Regex Mes = new(@"^\d{4}-\d{2}$");

    /// <summary>La carpeta del mes «yyyy-MM» del RFC.</summary>
    public static string DirMes(string raiz, string rfc, string mes) => Path.Combine(raiz, rfc, mes[..4], mes[5..]);

    /// <summary>Los meses (yyyy-MM, del más viejo al más nuevo) que tienen índice o algún XML.</summary>
    public static List<string> MesesConDatos(string raiz, string rfc) =>
        Meses(raiz, rfc).Where(m => File.Exists(Path.Combine(DirMes(raiz, rfc, m), "indice.json")) || XmlEnMes(raiz, rfc, m) > 0).ToList();

    /// <summary>Los meses con XML en el equipo pero sin indice.json.</summary>
    public static List<string> MesesSinIndice(string raiz, string rfc) =>
        Meses(raiz, rfc).Where(m => !File.Exists(Path.Combine(DirMes(raiz, rfc, m), "indice.json")) && XmlEnMes(raiz, rfc, m) > 0).ToList();

    /// <summary>Las carpetas yyyy\MM que hay bajo el RFC.</summary>
    private static List<string> Meses(string raiz, string rfc)
    {
        var dir = Path.Combine(raiz, rfc);
        var res = new List<string>();
        if (!Directory.Exists(dir)) return res;
        foreach (var a in Directory.EnumerateDirectories(dir))
            foreach (var m in Directory.EnumerateDirectories(a))
            {
                var mes = Path.GetFileName(a) + "-" + Path.GetFileName(m);
                if (Mes.IsMatch(mes)) res.Add(mes);
            }
        return res.OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>Cuántos XML hay en las carpetas del mes.</summary>
    public static int XmlEnMes(string raiz, string rfc, string mes)
    {
        if (!Mes.IsMatch(mes)) return 0;
        int n = 0;
        foreach (var sub in IndiceVisor.Subcarpetas)
        {
            var d = Path.Combine(DirMes(raiz, rfc, mes), sub);
            if (Directory.Exists(d)) n += Directory.EnumerateFiles(d, "*.xml").Count();
        }
        return n;
    }

    public static JsonNode? LeerIndiceNodo(string raiz, string rfc, string mes) =>
        Mes.IsMatch(mes) ? Archivos.LeerNodo(Path.Combine(DirMes(raiz, rfc, mes), "indice.json")) : null;

    /// <summary>El indice.json del mes; null si el mes no se ha indexado.</summary>
    public static ArchivoIndice? LeerIndice(string raiz, string rfc, string mes) =>
        Mes.IsMatch(mes) ? Archivos.LeerJson<ArchivoIndice>(Path.Combine(DirMes(raiz, rfc, mes), "indice.json")) : null;

    /// <summary>
    /// La ruta del XML de un UUID en su mes; la dirección elige Emitidos o Recibidos (sin ella
    /// se buscan las dos). null si no está en el equipo.
    /// </summary>
    public static string? RutaXml(string raiz, string rfc, string mes, string uuid, string direccion, string documento)
    {
        if (!Mes.IsMatch(mes) || !Regex.IsMatch(uuid, "^[0-9A-Fa-f-]{36}$")) return null;
        var subs = new List<string>();
        foreach (var (dir, e) in new[] { ("emitido", "E"), ("recibido", "R") })
            if (direccion == "" || direccion == dir)
                subs.Add(documento == "retencion" ? Path.Combine("Retenciones", e == "E" ? "Emitidas" : "Recibidas")
                                                  : e == "E" ? "Emitidos" : "Recibidos");
        foreach (var sub in subs)
            foreach (var nombre in new[] { uuid.ToUpperInvariant(), uuid.ToLowerInvariant() })
            {
                var ruta = Path.Combine(DirMes(raiz, rfc, mes), sub, nombre + ".xml");
                if (File.Exists(ruta)) return ruta;
            }
        return null;
    }

    /// <summary>solicitudes.json del RFC; vacío si todavía no hay.</summary>
    public static EstadoSolicitudes LeerSolicitudes(string rfc, string? almacen = null) =>
        Archivos.LeerJson<EstadoSolicitudes>(Path.Combine(almacen ?? Rutas.Almacen, rfc, "estado", "solicitudes.json"))
        ?? new EstadoSolicitudes { rfc = rfc };

    /// <summary>Las solicitudes del RFC para la ventana, la más reciente primero, con su tipo de
    /// documento y una nota de su estado.</summary>
    public static List<SolicitudVuelta> SolicitudesParaVer(string rfc)
    {
        var ruta = Path.Combine(Rutas.Almacen, rfc, "estado", "solicitudes.json");
        var est = LeerSolicitudes(rfc);
        var nodos = Archivos.LeerNodo(ruta)?["solicitudes"] as JsonArray;
        for (int i = 0; i < est.solicitudes.Count; i++)
        {
            var s = est.solicitudes[i];
            s.tipodoc = nodos?[i]?["tdc"]?.ToString() == "CR" ? "Retenciones" : "CFDI";
            s.nota = s.estado switch
            {
                "pendiente" => "Por enviar al SAT",
                "en_curso" => "El SAT la está preparando",
                "lista" => "Lista para descargar",
                "por_vencer" => "Lista; sus paquetes vencen pronto",
                "descargada" or "terminada" => s.nuevos > 0 ? $"Descargada: {s.nuevos} nuevos" : "Descargada",
                _ => s.mensaje,
            };
        }
        return est.solicitudes.OrderByDescending(s => s.creada, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Los últimos <paramref name="limite"/> eventos de la bitácora del RFC, en su orden; si se da
    /// una solicitud o una llave, sólo los suyos.
    /// </summary>
    public static List<JsonObject> Bitacora(string rfc, string solicitud = "", string llave = "", int limite = 400, string? almacen = null)
    {
        var ruta = Path.Combine(almacen ?? Rutas.Almacen, rfc, "bitacora.jsonl");
        var res = new List<JsonObject>();
        foreach (var linea in Archivos.Cola(ruta, int.MaxValue))
        {
            JsonObject? e;
            try { e = JsonNode.Parse(linea) as JsonObject; } catch { continue; }
            if (e == null) continue;
            if (solicitud != "" && e["solicitud"]?.ToString() != solicitud) continue;
            if (llave != "" && e["llave"]?.ToString() != llave) continue;
            res.Add(e);
        }
        if (res.Count > limite) res.RemoveRange(0, res.Count - limite);
        return res;
    }

    /// <summary>
    /// La cobertura de cada RFC en los últimos <paramref name="meses"/> meses (del más viejo al
    /// actual), de los índices de cada mes, su metadata y las solicitudes abiertas.
    /// </summary>
    public static List<FilaCobertura> Cobertura(List<string> rfcs, string raiz, DateTime ahora, int meses)
    {
        var filas = new List<FilaCobertura>();
        foreach (var rfc in rfcs)
        {
            var abiertas = LeerSolicitudes(rfc).solicitudes.Where(s => EstadosAbiertos.Contains(s.estado)).ToList();
            var celdas = new List<CeldaCobertura>();
            for (int i = meses - 1; i >= 0; i--)
            {
                var inicio = new DateTime(ahora.Year, ahora.Month, 1).AddMonths(-i);
                var mes = inicio.ToString("yyyy-MM");
                var dir = DirMes(raiz, rfc, mes);
                bool metaR = File.Exists(Path.Combine(dir, $"metadata-{mes}-recibidos.json"));
                bool metaE = File.Exists(Path.Combine(dir, $"metadata-{mes}-emitidos.json"));
                // una solicitud abierta que abarca el mes
                bool enCurso = abiertas.Any(s =>
                    Archivos.Fecha(s.desde) is { } d && Archivos.Fecha(s.hasta) is { } h && d < inicio.AddMonths(1) && h >= inicio);
                int emitidos, recibidos, faltan = 0, cancelados = 0;
                var idx = LeerIndice(raiz, rfc, mes);
                if (idx != null)
                {
                    var cfdi = idx.cfdi.Where(r => r.documento != "retencion").ToList();
                    emitidos = cfdi.Count(r => r.direccion == "emitido");
                    recibidos = cfdi.Count(r => r.direccion == "recibido");
                    faltan = cfdi.Count(r => r.estatus == "vigente" && !r.tiene_xml);
                    cancelados = cfdi.Count(r => r.estatus == "cancelado");
                }
                else
                {
                    emitidos = Contar(Path.Combine(dir, "Emitidos"));
                    recibidos = Contar(Path.Combine(dir, "Recibidos"));
                }
                bool datos = emitidos + recibidos > 0 || metaR || metaE;
                string estado = !datos ? (enCurso ? "en_descarga" : "sin_datos")
                    : faltan > 0 ? (enCurso ? "en_descarga" : "faltan")
                    : metaR && metaE ? "completo" : enCurso ? "en_descarga" : "faltan";
                string detalle = estado switch
                {
                    "completo" => $"{emitidos} emitidos y {recibidos} recibidos; todo lo vigente está en el equipo",
                    "faltan" when faltan > 0 => $"Faltan {faltan} XML vigentes",
                    "faltan" => "Falta la metadata del SAT para confirmar que están todos",
                    "en_descarga" => "Hay una solicitud al SAT en curso",
                    _ => "Sin datos todavía",
                };
                celdas.Add(new CeldaCobertura(mes, estado, enCurso, emitidos, recibidos, faltan, cancelados, metaR, metaE, detalle));
            }
            filas.Add(new FilaCobertura(rfc, celdas));
        }
        return filas;
    }

    private static int Contar(string dir) => Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.xml").Count() : 0;
}
