using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Avisos del tablero, calculados en vivo de los datos ya descargados.
///
/// Una alerta nueva se muestra una vez (al cargar), aparece en el timbre
/// y se graba en el historial. Las que siguen apareciendo son
/// recordatorios de lo que sigue pendiente.
/// </summary>
public static class Alertas
{
    /// <summary>Id estable para recordar qué alertas ya se mostraron.</summary>
    private static string Id(params string[] p) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join("|", p)))).Substring(0, 16).ToLowerInvariant();

    /// <summary>
    /// Builds every current alert from files already on disk. Each one gets Desde from
    /// alertas.json, or "" if it was never recorded. Nothing is written here; Nuevas does the
    /// recording.
    /// </summary>
    public static List<Alerta> Calcular(string? almacen = null, string? baseDir = null, DateTime? ahora = null)
    {
        // Parameters left null fall back to the shared paths, so callers can point the calculation
        // at another folder and another "now".
        almacen ??= Rutas.Almacen;
        baseDir ??= Rutas.Base;
        var hoy = ahora ?? DateTime.Now;
        var lista = new List<Alerta>();

        foreach (var c in Contribuyentes.Listar(almacen, hoy))
        {
            var rfc = c.Rfc;

            // e.firma por vencer o vencida
            if (c.EstadoEFirma is "por_vencer" or "vencida")
                lista.Add(new Alerta(Id("efirma", rfc, c.VigenteHasta ?? ""), "efirma", rfc,
                    c.EstadoEFirma == "vencida" ? "rojo" : "amarillo",
                    c.EstadoEFirma == "vencida" ? "e.firma vencida" : $"e.firma vence en {c.DiasRestantes} días",
                    "Vigente hasta " + c.VigenteHasta + ". Renuévala en el SAT y vuelve a darla de alta en descargaSAT.", ""));

            // A missing or unreadable resultados.json gives a null node, and the opinion and
            // mailbox checks are then skipped for that taxpayer.
            var nodo = Archivos.LeerNodo(Path.Combine(baseDir, "datos", rfc, "resultados.json"));

            // Opinión de cumplimiento negativa
            if (nodo is not null)
            {
                var op = nodo["opinion_sat"];
                // Matching ignores case, so "negativo" and "Negativo" also raise the alert.
                if (S(op?["sentido"]).Equals("NEGATIVO", StringComparison.OrdinalIgnoreCase))
                    lista.Add(new Alerta(Id("opinion", rfc, S(op?["folio"])), "opinion", rfc, "rojo",
                        "Opinión de cumplimiento negativa",
                        "Folio " + S(op?["folio"]) + (S(op?["fecha"]) != "" ? ", del " + S(op?["fecha"]) : "") + ". Revisa los motivos en el PDF.", ""));

                // Buzón tributario sin leer
                var buz = nodo["buzon"]?["notificaciones"];
                var pendientes = I(buz?["pendientes"]);
                if (pendientes > 0)
                {
                    // The id depends on the folios, so a new unread notice changes it and the
                    // alert shows as new again. With no list, the count stands in. For example,
                    // "3" keeps the same id while the count stays at 3.
                    var folios = buz?["lista"] is JsonArray arr ? string.Join(",", arr.Select(x => S(x?["folio"]))) : pendientes.ToString();
                    lista.Add(new Alerta(Id("buzon", rfc, folios), "buzon", rfc, "rojo",
                        pendientes == 1 ? "1 notificación pendiente en el buzón tributario" : $"{pendientes} notificaciones pendientes en el buzón tributario",
                        "Ábrela en el buzón del SAT: abrirla cuenta como notificación legal. Si no se abre en 3 días hábiles se tiene por notificada.", ""));
                }
            }

            // CFDI cancelados que te recibieron (últimos 45 días), según la bitácora.
            foreach (var e in Descargas.Bitacora(rfc, limite: 2000, almacen: almacen)
                         .Where(e => S(e["evento"]) == "cfdi_cancelado"))
            {
                var detalle = S(e["detalle"]);
                // The first space-separated token of detalle is taken as the UUID. An empty
                // detalle gives "" and all such entries share one id.
                var uuid = detalle.Split(' ')[0];
                // Entries with an unparseable timestamp are dropped, as are those more than 45
                // days before hoy.
                if (DateTime.TryParse(S(e["ts"]), out var ts) && hoy - ts <= TimeSpan.FromDays(45))
                    lista.Add(new Alerta(Id("cancelado", rfc, uuid), "cancelado", rfc, "amarillo",
                        "CFDI recibido cancelado", detalle.Replace("emisor=", "emisor ").Replace("cancelado=", "cancelado el "), ""));
            }

            // CFDI emitidos cancelados detectados por la validación de estatus (últimos 45 días)
            foreach (var (uuid, e) in Estatus.Leer(Path.Combine(baseDir, "datos", rfc, "analisis", "estatus.json")))
            {
                if (S(e["estatus"]) != "cancelado") continue;
                if (!DateTime.TryParse(S(e["consultado"]), out var cuando)) continue;
                if (hoy - cuando > TimeSpan.FromDays(45)) continue;
                // This uses the same "cancelado" kind and key as the log check above. When both
                // sources report one UUID, the dedup by Id near the end keeps only the first
                // alert.
                lista.Add(new Alerta(Id("cancelado", rfc, uuid), "cancelado", rfc, "amarillo",
                    "CFDI cancelado (validación de estatus)", $"{uuid} emisor {S(e["re"])}, total {S(e["total"])}", ""));
            }

            // 69-B: contraparte CFDI en listados vigentes
            var dir = Path.Combine(baseDir, "datos", rfc, "analisis");
            // Files are walked newest name first, so the first occurrence of an RFC and list pair
            // wins. Older files cannot repeat it.
            var vistos = new HashSet<string>();
            if (Directory.Exists(dir))
                foreach (var f in Directory.EnumerateFiles(dir, "datos-*.json").OrderByDescending(x => x))
                {
                    var datos = Archivos.LeerNodo(f);
                    if (datos?["listados"] is not JsonArray listados) continue;
                    foreach (var l in listados)
                    {
                        var nombre = S(l?["lista"]);
                        var situacion = S(l?["situacion"]);
                        var r = S(l?["rfc"]);
                        // Only 69-B lists count, and the prefix match is case-sensitive.
                        if (!nombre.StartsWith("69-B")) continue;
                        // Situations containing "desvirtu" or "favorable" are treated as resolved
                        // and raise no alert.
                        if (situacion.Contains("desvirtu", StringComparison.OrdinalIgnoreCase) ||
                            situacion.Contains("favorable", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!vistos.Add(r + nombre)) continue;
                        lista.Add(new Alerta(Id("69b", rfc, r, nombre, situacion), "69b", rfc, "rojo",
                            "Contraparte en el listado " + nombre,
                            $"{r} {S(l?["nombre"])}: {situacion}" + (S(l?["fecha_publicacion"]) != "" ? " (publicado " + S(l?["fecha_publicacion"]) + ")" : ""), ""));
                    }
                }
        }

        // Avisos que salen del historial: PPD sin pagar, duplicados, repetidos y diferencias
        try { lista.AddRange(DelHistorial(almacen, hoy)); } catch { }

        // Se quitan repetidas y se les pone desde cuándo aparecen
        lista = lista.GroupBy(a => a.Id).Select(g => g.First()).ToList();
        // Desde is read but not written here. An alert not yet passed to Nuevas gets "".
        var archivo = Path.Combine(baseDir, "alertas.json");
        var vistas = Archivos.LeerJson<Vistas>(archivo) ?? new Vistas();
        return lista.Select(a => a with { Desde = vistas.Primera.TryGetValue(a.Id, out var d) ? d : "" }).ToList();
    }

    /// <summary>
    /// Avisos que salen del índice que ya hizo el visor del historial: PPD con
    /// saldo, XML duplicados, facturas repetidas y XML con diferencias.
    /// </summary>
    private static IEnumerable<Alerta> DelHistorial(string almacen, DateTime hoy)
    {
        // This reads the viewer root from the configuration, not from baseDir. Taxpayers without a
        // folder under that root are skipped.
        var raiz = Config.Cargar().RaizEfectiva;
        foreach (var rfc in Contribuyentes.ConEFirma(almacen))
        {
            if (!Directory.Exists(Path.Combine(raiz, rfc))) continue;
            // The 5-minute span is passed to the viewer index; what it governs is decided there.
            var docs = IndiceVisor.Documentos(raiz, rfc, TimeSpan.FromMinutes(5));
            if (docs.Count == 0) continue;
            var saldos = IndiceVisor.SaldosPpd(docs);

            // An open PPD needs a positive balance and an invariant-parsed date more than 30 days
            // before hoy. Unparseable dates are left out.
            var abiertos = docs.Where(d => saldos.TryGetValue(d.u, out var s) && s > 0 &&
                                           DateTime.TryParse(d.f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fd) &&
                                           (hoy - fd).TotalDays > 30).ToList();
            // The id includes the count, so any change in the number of open PPDs makes the alert
            // new again. The same holds for duplicates, repeats, mismatches and cancelled counts
            // below.
            if (abiertos.Count > 0)
                yield return new Alerta(Id("ppd", rfc, abiertos.Count.ToString()), "ppd", rfc, "amarillo",
                    $"{abiertos.Count} facturas PPD con más de 30 días sin pago o con saldo",
                    $"Saldo insoluto total {abiertos.Sum(d => saldos[d.u]):C2} ({abiertos.Count(d => d.d == "emitido")} emitidas, {abiertos.Count(d => d.d == "recibido")} recibidas).", "");

            var dup = IndiceVisor.Duplicados(docs);
            if (dup.Count > 0)
                yield return new Alerta(Id("duplicados", rfc, dup.Count.ToString()), "duplicados", rfc, "amarillo",
                    $"{dup.Count} XML duplicados", "El mismo UUID está en dos carpetas del equipo.", "");

            var rep = IndiceVisor.Repetidos(docs);
            if (rep.Count > 0)
                yield return new Alerta(Id("repetidos", rfc, rep.Count.ToString()), "repetidos", rfc, "amarillo",
                    $"{rep.Count} CFDI posiblemente repetidos", "Mismo emisor, receptor, total y fecha con distinto UUID: revisa si se facturó dos veces.", "");

            // A document counts as mismatched if it has a nonzero difference or any read error
            // text.
            var dif = docs.Count(d => d.dif != 0 || d.err != "");
            if (dif > 0)
                yield return new Alerta(Id("descuadre", rfc, dif.ToString()), "descuadre", rfc, "amarillo",
                    $"{dif} XML que no cuadran", "Los totales del XML no coinciden con la suma de conceptos e impuestos, o el XML no se pudo leer.", "");

            // CFDI cancelados que te recibieron (índice del visor, últimos 90 días)
            var canceladosRecibidos = docs.Where(d => d.d == "recibido" && d.doc == "cfdi" && d.st == "cancelado" &&
                    DateTime.TryParse(d.fc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fc) && (hoy - fc).TotalDays <= 90).ToList();
            // The kind "cancelados" is plural, unlike the per-UUID "cancelado" alerts, so these
            // never collapse into them by Id.
            if (canceladosRecibidos.Count > 0)
                yield return new Alerta(Id("cancelados", rfc, canceladosRecibidos.Count.ToString()), "cancelados", rfc, "amarillo",
                    $"{canceladosRecibidos.Count} CFDI recibidos cancelados en los últimos 90 días",
                    "El emisor los canceló después de que los recibiste: revisa si ya los deduciste.", "");
        }
    }

    /// <summary>
    /// Alertas que aparecen por primera vez. Aparece en el timbre y se guarda
    /// en el historial. Las que ya estaban y siguen, no, porque si no el
    /// timbre se llenaba de repetidas.
    /// </summary>
    public static List<Alerta> Nuevas(List<Alerta> actuales, string? baseDir = null)
    {
        // Returns the alerts whose Id has no first-seen time and stamps them with the current
        // time. Ids that are no longer current are pruned, so an alert that comes back later
        // counts as new again.
        baseDir ??= Rutas.Base;
        var archivo = Path.Combine(baseDir, "alertas.json");
        var vistas = Archivos.LeerJson<Vistas>(archivo) ?? new Vistas();
        var nuevas = actuales.Where(a => !vistas.Primera.ContainsKey(a.Id)).ToList();

        var ids = actuales.Select(a => a.Id).ToHashSet();
        foreach (var n in nuevas) vistas.Primera[n.Id] = Archivos.Ahora();
        // las que se resolvieron, fuera
        foreach (var k in vistas.Primera.Keys.Where(k => !ids.Contains(k)).ToList())
            vistas.Primera.Remove(k);

        // A write failure is swallowed. The same alerts are then returned as new again on the next
        // call.
        try { Archivos.EscribirJson(archivo, vistas); } catch { }
        return nuevas;
    }

    private sealed class Vistas
    {
        public Dictionary<string, string> Primera { get; set; } = new();
    }

    // El nodo llega como viene de los resultados del SAT: texto o número según haya venido
    private static string S(JsonNode? n)
    {
        if (n is null) return "";
        // Strings come back as they are; numbers and other nodes fall back to their JSON text.
        try { return n.GetValue<string>() ?? ""; } catch { return n.ToString(); }
    }
    private static int I(JsonNode? n)
    {
        if (n is null) return 0;
        // Values that are not ints, such as text or decimals, read as 0.
        try { return n.GetValue<int>(); } catch { return 0; }
    }
}
