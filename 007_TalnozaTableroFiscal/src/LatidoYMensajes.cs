using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Lo que se le cuenta al portal de cada equipo: qué versión corre, en qué modo, cuántos
/// RFC hay, cuándo fue la última vuelta y cuándo se abrió el escritorio; y a cambio recibe
/// los avisos. La comunicación es del equipo hacia el portal y aguanta fallos sin reventar.
/// Un <see cref="Visto"/> es lo que pasó con un aviso: mostrado, clic, descartado o abierto.
/// </summary>
public sealed class Visto
{
    public int Id { get; set; }
    public int Rev { get; set; }
    public string Mostrado { get; set; } = "";
    public string Clic { get; set; } = "";
    public string Descartado { get; set; } = "";
    public string Abierto { get; set; } = "";

    public bool Igual(Visto o) => Id == o.Id && Rev == o.Rev && Mostrado == o.Mostrado
        && Clic == o.Clic && Descartado == o.Descartado && Abierto == o.Abierto;

    public Visto Copia() => (Visto)MemberwiseClone();
}

public sealed class EstadoLatido
{
    public string Enviado { get; set; } = "";
    public string Intento { get; set; } = "";
    public string Error { get; set; } = "";
    public int SiguienteH { get; set; } = 24;
    public string UltimaApertura { get; set; } = "";
    public List<Visto> Vistos { get; set; } = new();
}

public static class Latido
{
    public const int HorasMinimas = 20;        // aun si el portal pidiera otra cosa, no se manda "más seguido" que esto
    public const int MaxVistos = 300;          // su cola no debe crecer: lo más viejo se descarta

    private static string Archivo => Path.Combine(Rutas.Base, "latido.json");

    public static EstadoLatido Leer() => Archivos.LeerJson<EstadoLatido>(Archivo) ?? new EstadoLatido();

    private static void Guardar(EstadoLatido e)
    {
        // A write failure is swallowed so that a failed save never interrupts the caller; the
        // state simply stays as it was on disk.
        try { Archivos.EscribirJson(Archivo, e); } catch { }
    }

    /// <summary>
    /// Apunta localmente que se le mostró un aviso al usuario, se hizo clic en él, se
    /// descartó o se abrió. El próximo envío al portal lleva la cola.
    /// </summary>
    public static void Encolar(int id, int rev, string evento, DateTime cuando)
    {
        string hora = cuando.ToString("yyyy-MM-ddTHH:mm:ss");
        using Avisos.Candado candado = new();
        EstadoLatido est = Leer();
        Visto? v = est.Vistos.FirstOrDefault(x => x.Id == id && x.Rev == rev);
        if (v == null) { v = new Visto { Id = id, Rev = rev }; est.Vistos.Add(v); }
        switch (evento)
        {
            // Only the first time of each event counts; repeats of the same event keep the
            // original time.
            case "mostrado": if (v.Mostrado == "") v.Mostrado = hora; break;
            case "clic": if (v.Clic == "") v.Clic = hora; break;
            case "descartado": if (v.Descartado == "") v.Descartado = hora; break;
            case "abierto": if (v.Abierto == "") v.Abierto = hora; break;
            default: throw new ArgumentException("Evento desconocido: " + evento);
        }
        // The oldest entries are at the front, so trimming from index 0 keeps the 300 most recent;
        // with 301 entries, one is dropped.
        if (est.Vistos.Count > MaxVistos) est.Vistos.RemoveRange(0, est.Vistos.Count - MaxVistos);
        Guardar(est);
    }

    /// <summary>Saca de la cola lo que sí se entregó (lo que hubo durante el envío se queda).</summary>
    public static void QuitarEnviados(IReadOnlyList<Visto> enviados)
    {
        using Avisos.Candado candado = new();
        EstadoLatido est = Leer();
        // An entry is removed only if every field still equals the copy that was sent; an event
        // added during the send changes the entry, so it stays queued for the next one.
        est.Vistos.RemoveAll(v => enviados.Any(e => e.Igual(v)));
        Guardar(est);
    }

    /// <summary>Apunta la apertura del escritorio, una vez por día.</summary>
    public static void MarcarApertura(DateTime? ahora = null)
    {
        string hoy = (ahora ?? DateTime.Now).ToString("yyyy-MM-dd");
        using Avisos.Candado candado = new();
        EstadoLatido est = Leer();
        if (est.UltimaApertura == hoy) return;
        est.UltimaApertura = hoy;
        Guardar(est);
    }

    /// <summary>La última vuelta de cualquier RFC de este equipo: lo más reciente que haya terminado.</summary>
    public static string UltimaVuelta()
    {
        DateTime? max = null;
        void mirar(string? s)
        {
            DateTime? f = Archivos.Fecha(s);
            if (f != null && (max == null || f > max)) max = f;
        }
        try
        {
            foreach (string rfc in Contribuyentes.ConEFirma())
            {
                JsonNode? nodo = Archivos.LeerNodo(Path.Combine(Rutas.Almacen, rfc, "estado", "ultima_vuelta.json"));
                // A file with a missing or non-text "fin" is skipped instead of aborting the loop
                // over the other RFC.
                try { mirar(nodo?["fin"]?.GetValue<string>()); } catch { }
            }
            mirar(Orquestador.LeerCola()?.Fin);
        }
        catch { }
        return max?.ToString("yyyy-MM-dd") ?? "";
    }

    /// <summary>El cuerpo de la petición de un latido.</summary>
    public static JsonObject Peticion(string equipo, string modo, int rfcs, string ultimaVuelta, string ultimaApertura, bool promos, IEnumerable<Visto> vistos) => new()
    {
        ["equipo"] = equipo,
        ["v"] = Licencia.Version,
        ["modo"] = modo,
        ["rfcs"] = rfcs,
        ["ultima_vuelta"] = ultimaVuelta,
        ["ultima_apertura"] = ultimaApertura,
        ["win"] = Environment.OSVersion.Version.ToString(),
        ["promos"] = promos ? 1 : 0,
        ["vistos"] = new JsonArray(vistos.Select(v => (JsonNode?)new JsonObject
        {
            ["id"] = v.Id, ["rev"] = v.Rev, ["mostrado"] = v.Mostrado,
            ["clic"] = v.Clic, ["descartado"] = v.Descartado, ["abierto"] = v.Abierto
        }).ToArray())
    };

    public static bool Toca(EstadoLatido est, DateTime ahora)
    {
        DateTime? ultimo = Archivos.Fecha(est.Enviado);
        // A send time in the future means the clock moved back; sending right away avoids waiting
        // until that time comes around again.
        if (ultimo == null || ultimo > ahora) return true;       // nunca, o el reloj retrocedió
        // The interval is kept between 20 and 168 hours; for example, SiguienteH = 2 waits 20 h
        // and 500 waits 168 h.
        return ahora - ultimo.Value >= TimeSpan.FromHours(Math.Clamp(est.SiguienteH, HorasMinimas, 168));
    }

    /// <summary>
    /// Si toca —o si `forzar` lo pide—, manda el latido y guarda lo que vino: los avisos
    /// que pasen la verificación y cuándo pide el siguiente. Devuelve si llegó un "ok".
    /// Si no, guarda el error sin tocar la fecha del último envío: así se vuelve a intentar
    /// la próxima vez.
    /// </summary>
    public static async Task<bool> SiTocaAsync(Config cfg, HttpClient http, EstadoLicencia lic,
        DateTime? ahora = null, string? llave = null, bool forzar = false,
        int? rfcs = null,   // null: los RFC del catálogo con e.firma
        CancellationToken ct = default)
    {
        DateTime t = ahora ?? DateTime.Now;
        // With no device id there is nothing to report; no attempt or error is recorded.
        if (string.IsNullOrEmpty(lic.Equipo)) return false;
        EstadoLatido est = Leer();
        if (!forzar && !Toca(est, t)) return false;
        // Copies are sent so the later comparison in QuitarEnviados looks at the values as they
        // were sent, not as they are after events recorded during the request.
        List<Visto> enviados = est.Vistos.Select(v => v.Copia()).ToList();   // los que iban → se entregaron
        string error;
        try
        {
            JsonObject cuerpo = Peticion(lic.Equipo, lic.Modo, rfcs ?? Contribuyentes.ConEFirma().Count, UltimaVuelta(), est.UltimaApertura, cfg.MostrarPromociones, enviados);
            using StringContent contenido = new(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await http.PostAsync(cfg.UrlServicio("latido"), contenido, ct);
            JsonNode? r = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (r?["ok"]?.ToString() == "1")
            {
                List<Aviso> avisos = new();
                if (r["avisos"] is JsonArray arr)
                    foreach (JsonNode? nodo in arr)
                    {
                        string? paquete = null, firma = null;
                        // An entry whose "c" or "f" is not text passes nulls to Verificar instead
                        // of stopping the processing of the other notices.
                        try { paquete = nodo?["c"]?.GetValue<string>(); firma = nodo?["f"]?.GetValue<string>(); } catch { }
                        Aviso? a = Avisos.Verificar(paquete, firma, t, llave);
                        if (a != null) avisos.Add(a);
                    }
                Avisos.Mezclar(avisos, t);
                // The sent queue is cleared only after an "ok", so events survive any failed
                // attempt.
                QuitarEnviados(enviados);
                using (new Avisos.Candado())
                {
                    EstadoLatido e = Leer();
                    // Only a success moves Enviado; a failure records Intento and Error instead,
                    // so Toca keeps returning true.
                    e.Enviado = t.ToString("yyyy-MM-ddTHH:mm:ss");
                    e.Error = "";
                    int h = 24;
                    try { h = r["siguiente_h"]?.GetValue<int>() ?? 24; } catch { }
                    // A requested interval is clamped the same way as in Toca; a missing or
                    // non-integer value becomes 24.
                    e.SiguienteH = Math.Clamp(h, HorasMinimas, 168);
                    Guardar(e);
                }
                return true;
            }
            error = "El portal respondió: " + (r?["error"]?.ToString() ?? "sin ok");
        }
        catch (Exception ex)
        {
            error = "Sin conexión con el portal (" + ex.GetType().Name + ").";
        }
        using (new Avisos.Candado())
        {
            EstadoLatido e = Leer();
            e.Intento = t.ToString("yyyy-MM-ddTHH:mm:ss");
            // The stored error is kept to at most 300 characters.
            e.Error = error[..Math.Min(error.Length, 300)];
            Guardar(e);
        }
        return false;
    }
}

/// <summary>
/// Del mensaje del SAT (o del error de red) a un motivo que se entienda: primero se reconoce
/// el mensaje; si no, se usa el texto del código; y lo desconocido se entrega tal cual.
/// </summary>
public static class Mensajes
{
    /// <summary>Los motivos que ya trae el SAT (o el error crudo): (regex, texto fácil de entender).</summary>
    private static readonly (Regex, string)[] Sat =
    {
        (new Regex(@"No se puede cargar el archivo o ensamblado|Could not load file or assembly", RegexOptions.IgnoreCase),
            "A la carpeta de descargaSAT.exe le falta un archivo (una DLL); la e.firma no tiene problema. Vuelve a copiar descargaSAT completo y pulsa «Actualizar»."),
        (new Regex(@"\b5002\b"), "El SAT ya no acepta repetir esa misma solicitud (5002); se intentará con otro rango de fechas en la siguiente vuelta."),
        (new Regex(@"\b5003\b"), "El SAT dice que el periodo pedido rebasa su tope de CFDI por solicitud (5003); se pedirá en partes más chicas."),
        (new Regex(@"\b5004\b"), "El SAT no tiene CFDI en ese periodo (5004)."),
        (new Regex(@"\b5005\b"), "Ya hay una solicitud igual en proceso en el SAT (5005); se espera a que termine."),
        (new Regex(@"\b5011\b"), "Se alcanzó el límite de descargas de ese paquete en el SAT (5011)."),
        (new Regex(@"\b404\b.*(solicitud|paquete)", RegexOptions.IgnoreCase), "El SAT no encontró la solicitud o el paquete; se volverá a pedir."),
        (new Regex(@"\b30[0-5]\b.*(certificado|firma|sello)", RegexOptions.IgnoreCase), "El SAT rechazó la e.firma. Revisa que esté vigente y vuelve a darla de alta si cambió."),
        (new Regex(@"contrase(ñ|n)a|password|descifrar la llave", RegexOptions.IgnoreCase), "La contraseña guardada no abre la e.firma. Vuelve a darla de alta con la contraseña correcta."),
        (new Regex(@"vencid", RegexOptions.IgnoreCase), "La e.firma está vencida. Renuévala en el SAT y vuelve a darla de alta."),
        (new Regex(@"timeout|tiempo de espera|no respondi|connection|conexi(ó|o)n|EOF|503|502|500", RegexOptions.IgnoreCase), "El SAT no respondió a tiempo. Se reintenta solo en la siguiente vuelta."),
    };

    public static string Explicar(string? mensaje, int? codigo = null)
    {
        string m = (mensaje ?? "").Trim();
        // Order matters: the first match wins, so the missing-DLL and specific SAT codes are
        // checked before the broad network pattern, which also matches "500" or "connection"
        // inside other messages.
        foreach ((Regex re, string fácil) in Sat)
            if (m != "" && re.IsMatch(m)) return fácil;
        // A code of 0 is treated as no code; the raw message is appended, cut to 160 characters,
        // only when there is one.
        if (codigo is int c && c != 0)
            return Contribuyentes.TextoCodigo(c) + (m != "" ? " (" + Recortar(m, 160) + ")" : "");
        // An unrecognised message with no code comes back unchanged; an empty message with no code
        // gives "".
        return m;
    }

    /// <summary>Traduce una línea del diario de satdocs a un paso que se entienda; null si no es un paso conocido.</summary>
    public static string? PasoSatDocs(string linea)
    {
        string t = linea.Trim();
        if (t.StartsWith("→ login.siat")) return "Entrando al SAT con la e.firma…";
        if (t.StartsWith("→ constancia")) return "Consultando tu constancia de situación fiscal en el SAT…";
        if (t.StartsWith("→ buzón tributario: mis comunicados")) return "Revisando tu buzón tributario (comunicados)…";
        if (t.StartsWith("→ buzón tributario: notificaciones")) return "Revisando tu buzón tributario (solo el listado de notificaciones)…";
        if (t.StartsWith("→ opinión")) return "Consultando tu opinión de cumplimiento (32-D)…";
        if (t.StartsWith("→ declaraciones")) return "Consultando tus declaraciones y pagos en el SAT…";
        return null;
    }

    public static string Recortar(string s, int n = 300)
    {
        s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces so the text fits on one line; the ellipsis is added on top of
        // n, so a cut result is n + 1 characters long.
        return s.Length <= n ? s : s[..n] + "…";
    }
}

/// <summary>Un renglón de la cola; <see cref="Estado"/>: pendiente, trabajando, listo o error.</summary>
public sealed class ItemCola
{
    public string Rfc { get; set; } = "";
    public string Estado { get; set; } = "pendiente";
    public string Mensaje { get; set; } = "";       // mensaje tal cual lo dio el SAT (o el error de red)
    public string Explicacion { get; set; } = "";   // misma cosa en palabras sencillas
    public int? Codigo { get; set; }
    public string Detalle { get; set; } = "";
    public string Inicio { get; set; } = "";
    public string Fin { get; set; } = "";
}

/// <summary>La cola del ciclo en curso.</summary>
public sealed class EstadoCola
{
    public string Inicio { get; set; } = "";
    public string Fin { get; set; } = "";
    public int Pid { get; set; }
    public string Fase { get; set; } = "trabajando";
    public bool Forzar { get; set; }
    public string Origen { get; set; } = "";          // "programado" o "manual"
    public List<ItemCola> Items { get; set; } = new();
    public string Sat { get; set; } = "";
    public string SatResultado { get; set; } = "";
    public string Listas { get; set; } = "";
    public int Codigo { get; set; }
    public List<string> Errores { get; set; } = new();
    public string Resumen { get; set; } = "";
    /// <summary>Cuántos RFC están en preparación.</summary>
    public int EnPreparacion { get; set; }
}

public sealed class OpcionesOrquestador
{
    public string Almacen { get; set; } = Rutas.Almacen;
    public string Raiz { get; set; } = Rutas.RaizPredeterminada;
    public string Base { get; set; } = Rutas.Base;
    public string DescargaSat { get; set; } = "";     // carpeta de descargaSAT
    public string SatDocs { get; set; } = "";         // carpeta de satdocs

    /// <summary>RFC que se trabajan al mismo tiempo.</summary>
    public int MaxParalelo { get; set; } = 3;
    public string Priorizar { get; set; } = "";
    public int HistorialAnios { get; set; } = 5;
    public List<ConfigImap> CuentasImap { get; set; } = new();
    public bool Retenciones { get; set; } = true;

    /// <summary>Quién la invoca: "programado" o "manual".</summary>
    public string Origen { get; set; } = "programado";

    /// <summary>
    /// 2.75 hours is 2 h 45 min.
    /// </summary>
    public TimeSpan TiempoVuelta { get; set; } = TimeSpan.FromHours(2.75);
    public bool Diarios { get; set; } = true;
    public TimeSpan EsperaOcupado { get; set; } = TimeSpan.FromSeconds(30);
    public int ReintentosOcupado { get; set; } = 12;
    public TimeSpan IntervaloLlenado { get; set; } = TimeSpan.FromMinutes(10);

    public int MaxEstatusDiario { get; set; }

    public string? SoloRfc { get; set; }
    public bool Forzar { get; set; }
    public bool SoloDescarga { get; set; }
    public DateTime? Hoy { get; set; }
}
