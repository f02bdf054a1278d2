using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

// =========================================================================
// COBERTURA (v1.0.3)
// "Cada RFC tiene una sola pregunta: ¿lo tengo completo?", y cada mes del
// ejercicio sabe DOS cosas distintas:
//   metadata = cuántos CFDI tiene el SAT en ese mes
//   xml      = cuántos XML tengo yo en el equipo
// Aplana el almacén a una CoberturaRfc: una celda por mes de cada ejercicio
// con sus cifras, el estado y el número de faltantes que se recupera.
// =========================================================================
public static class Cobertura
{
    /// <summary>
    /// Only requests in one of these open states mark a month as being downloaded. Finished or
    /// failed requests are ignored.
    /// </summary>
    private static readonly string[] Abiertos = ["pendiente", "en_curso", "lista", "por_vencer"];

    private static string S(JsonNode? n)
    {
        // A node that is not a JSON string, such as a number, falls back to its text form. A
        // missing node gives "" so comparisons never see null.
        try { return n?.GetValue<string>() ?? ""; }
        catch { return n?.ToString() ?? ""; }
    }
    private static int I(JsonNode? n)
    {
        // Accepts either a JSON number or numeric text. Anything unparsable or missing counts as
        // 0.
        try { return n?.GetValue<int>() ?? 0; }
        catch { return int.TryParse(n?.ToString(), out var v) ? v : 0; }
    }
    private static bool B(JsonNode? n)
    {
        // Anything that is not a real JSON boolean, including the text "true", reads as false.
        try { return n?.GetValue<bool>() ?? false; }
        catch { return false; }
    }

    // Recuperación: UUID -> (mes, estado, intentos), y los meses que ya están
    // PEDIDOS por folio, rango o individualmente: tienen prioridad visible
    // sobre el indicador genérico "descargas en curso"
    private static Dictionary<string, (string mes, string estado, int intentos)> Recuperacion(JsonNode? est)
    {
        // UUID keys are matched case-insensitively. A repeated key keeps the last entry.
        var d = new Dictionary<string, (string, string, int)>(StringComparer.OrdinalIgnoreCase);
        if (est?["recuperacion"] is JsonObject r)
            foreach (var kv in r)
                d[kv.Key] = (S(kv.Value?["mes"]), S(kv.Value?["estado"]), I(kv.Value?["intentos"]));
        return d;
    }
    private static HashSet<string> MesesEnDescarga(JsonNode? est)
    {
        var meses = new HashSet<string>();
        if (est?["solicitudes"] is not JsonArray sol) return meses;
        foreach (var s in sol.OfType<JsonObject>())
        {
            if (!Abiertos.Contains(S(s["estado"]))) continue;
            var clase = S(s["clase"]);
            if (clase is not ("xml" or "rango" or "folio")) continue;
            // una descarga por folio o rango puede abarcar varios meses: sin
            // fechas fiables se marca cada UUID pedido
            var desde = Archivos.Fecha(S(s["desde"])); var hasta = Archivos.Fecha(S(s["hasta"]));
            if (desde is null || hasta is null)
            {
                foreach (var u in s["uuids"] as JsonArray ?? new JsonArray())
                    meses.Add("uuid:" + S(u));
                continue;
            }
            // Starts on day 1, so the month of "desde" is included even for mid-month dates. The
            // month of "hasta" is included too, since its first day is never after "hasta".
            for (var m = new DateTime(desde.Value.Year, desde.Value.Month, 1); m <= hasta.Value; m = m.AddMonths(1))
                meses.Add(m.ToString("yyyy-MM"));
        }
        return meses;
    }

    public static CoberturaRfc Calcular(string raiz, string rfc, List<DocVisor> docs, int anios = 5, DateTime? ahora = null, string? almacen = null)
    {
        almacen ??= Rutas.Almacen;
        var hoy = ahora ?? DateTime.Now;
        var est = Archivos.LeerNodo(Path.Combine(almacen, rfc, "estado", "solicitudes.json"));
        var hist = Archivos.LeerNodo(Path.Combine(almacen, rfc, "estado", "ultima_vuelta.json"));
        var reco = Recuperacion(est);
        var enDescarga = MesesEnDescarga(est);

        var cob = new CoberturaRfc { rfc = rfc };
        // Yields anios + 1 years, newest first. With the year 2025 and anios 5, that is 2025 down
        // to 2020.
        for (var a = hoy.Year; a >= hoy.Year - anios; a--) cob.anios.Add(a);

        var porMes = docs.GroupBy(d => d.mes).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var a in cob.anios)
        {
            for (var m = 1; m <= 12; m++)
            {
                var mes = $"{a}-{m:00}";
                var celda = new CeldaMes { mes = mes };
                // The comparison uses the first of the month, so the current month is counted and
                // only later months are "futuro". Future cells add nothing to the totals.
                if (new DateTime(a, m, 1) > hoy) { celda.estado = "futuro"; cob.meses[mes] = celda; continue; }

                var lista = porMes.GetValueOrDefault(mes) ?? [];
                celda.emitidos   = lista.Count(d => d.doc == "cfdi" && d.d == "emitido");
                celda.recibidos  = lista.Count(d => d.doc == "cfdi" && d.d == "recibido");
                celda.retenciones = lista.Count(d => d.doc == "retencion");
                celda.metadata   = lista.Count(d => d.st != "");   // los que el SAT listó con estatus
                celda.xml        = lista.Count(d => d.x);
                // los cancelados no entran al faltante: el SAT no da XML de los cancelados
                celda.cancelados = lista.Count(d => d.st == "cancelado");
                // Only "vigente" without a local XML counts as missing. Documents with an empty or
                // other status never do.
                var faltantes = lista.Where(d => d.st == "vigente" && !d.x).ToList();
                celda.faltan     = faltantes.Count;
                // el faltante se reclasifica por lo que el SAT ya dijo sobre
                // cada UUID: "no disponible" no se reintenta y no
                // cuenta como pendiente; un folio o día específico SÍ está en
                // recuperación
                foreach (var d in faltantes)
                {
                    if (!reco.TryGetValue(d.u, out var rv)) continue;
                    if (rv.estado == "no_disponible") celda.no_disponibles++;
                    else if (rv.estado == "solicitada" || (rv.estado == "" && rv.intentos > 0)) celda.en_recuperacion++;
                }
                // "hay un pedido al SAT en este mes" inicia en la solicitud, no cuando el SAT prepara,
                // si casa por mes o por uuid de un folio/rango
                celda.en_descarga = enDescarga.Contains(mes) || faltantes.Any(f => enDescarga.Contains("uuid:" + f.u));
                var totalVigentes = lista.Count(d => d.st == "vigente");
                // With no vigentes, a month that has documents shows 100 and an empty month shows
                // 0. Example: 40 vigentes with 3 missing gives floor(100 * 37 / 40) = 92.
                celda.porcentaje = totalVigentes == 0 ? (lista.Count > 0 ? 100 : 0)
                    : (int)Math.Floor(100.0 * (totalVigentes - celda.faltan) / totalVigentes);

                // The month has documents but none of them has a status from the listing, so
                // nothing could be checked against it.
                var sinMeta = lista.Count > 0 && celda.metadata == 0;
                if (lista.Count == 0) celda.estado = celda.en_descarga ? "en_descarga" : "sin_datos";
                else if (celda.faltan == 0 && !sinMeta) celda.estado = "completo";
                // todo confirmado en el equipo pero SIN listado de metadata:
                // "completo" sería mentira, porque faltantes, cancelados y
                // vigencia no se han comprobado
                else if (celda.faltan == 0) celda.estado = celda.en_descarga ? "en_descarga" : "faltan";
                else if (celda.en_descarga) celda.estado = "en_descarga";   // peticiones en curso ganan
                else if (celda.en_recuperacion > 0) celda.estado = "en_recuperacion";
                else if (celda.no_disponibles == celda.faltan) celda.estado = "no_disponible";
                else celda.estado = "faltan";
                celda.detalle = celda.estado switch
                {
                    "completo" => $"{celda.xml} XML; todo lo vigente está en el equipo",
                    "faltan" when sinMeta && celda.faltan == 0 => $"{celda.xml} XML en el equipo; falta la metadata del SAT para confirmar que están todos",
                    "faltan" => $"Faltan {celda.faltan} XML de {totalVigentes} vigentes",
                    "en_descarga" when lista.Count == 0 => "Pedido al SAT; el SAT lo está preparando",
                    "en_descarga" => $"Faltan {celda.faltan}; hay una solicitud al SAT en curso",
                    "en_recuperacion" => $"Faltan {celda.faltan}; {celda.en_recuperacion} en recuperación por folio o por día",
                    "no_disponible" => $"El SAT no entregó {celda.faltan} XML después de varios intentos",
                    _ => "Sin datos todavía",
                };

                cob.meses[mes] = celda;
                cob.faltan += celda.faltan;
            }
        }

        // ejercicio completo: las jornadas del ejercicio quedaron completas o,
        // sin jornadas, cada mes transcurrido está completo o no disponible
        var jornadas = hist?["historial"] as JsonArray;
        cob.ejercicios = cob.anios.Count;
        foreach (var a in cob.anios)
        {
            var tjor = jornadas?.OfType<JsonObject>().Where(x => I(x["anio"]) == a && S(x["tdc"]) == "CFDI").ToList() ?? [];
            // Recorded CFDI rounds decide the year. Only without rounds do the month states decide
            // it, and future months are skipped, so a current year can close early.
            bool cerrado = tjor.Count > 0 ? tjor.All(x => B(x["completo"]))
                : cob.meses.Where(kv => kv.Key.StartsWith(a + "-") && kv.Value.estado != "futuro")
                    .All(kv => kv.Value.estado is "completo" or "no_disponible");
            if (cerrado) cob.ejercicios_completos++;
        }

        cob.llenado       = B(hist?["llenado"]);
        // The brake applies only when its stored date equals today in yyyy-MM-dd. A brake from any
        // earlier day is ignored.
        cob.freno = S(hist?["freno_llenado"]) == hoy.ToString("yyyy-MM-dd")
            ? "El SAT frenó el llenado por hoy; sigue mañana" : "";
        cob.solicitudes_hoy = I(hist?["solicitudes_hoy"]);
        cob.cupo_dia        = I(hist?["cupo_dia"]);
        cob.abiertas        = I(hist?["abiertas"]);
        cob.ultima_vuelta = S(hist?["fin"]);
        cob.estimado = Estimado(cob, jornadas, hoy);

        // tamaño de los XML que ya están en el equipo
        try
        {
            var cfdi = Path.Combine(raiz, rfc);
            if (Directory.Exists(cfdi))
                foreach (var f in Directory.EnumerateFiles(cfdi, "*.xml", new EnumerationOptions
                    { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive }))
                { cob.bytes_xml += new FileInfo(f).Length; cob.archivos_xml++; }
        }
        catch { }
        return cob;
    }

    // Cuántos CFDI tiene cada día de un mes, para ofrecer "Traer el día".
    // Solo lo vigente sin XML cuenta en el faltante
    public static List<DiaCobertura> Dias(List<DocVisor> docs, string mes) =>
        docs.Where(d => d.mes == mes && d.f.Length >= 10)
            .GroupBy(d => d.f[..10]).OrderBy(g => g.Key)
            .Select(g =>
            {
                var vigentes = g.Count(d => d.st == "vigente");
                var falt = g.Count(d => d.st == "vigente" && !d.x);
                return new DiaCobertura
                {
                    dia = g.Key,
                    metadata = g.Count(d => d.st != ""),
                    xml = g.Count(d => d.x),
                    faltan = falt,
                    cancelados = g.Count(d => d.st == "cancelado"),
                    porcentaje = vigentes == 0 ? 100 : (int)Math.Floor(100.0 * (vigentes - falt) / vigentes),
                };
            }).ToList();

    // Si un mes ya tiene su metadata completa, pedirlo de nuevo solo pierde
    // cupo
    public static (bool ok, string por_que) PuedePriorizar(CoberturaRfc c, string mes)
    {
        // A month counts as done only with metadata present and nothing missing. A month not yet
        // computed passes this check.
        if (c.meses.TryGetValue(mes, out var cel) && cel.metadata > 0 && cel.faltan == 0)
            return (false, "Este mes ya está completo");
        // además aplica el cupo diario, que sí se acaba
        if (c.solicitudes_hoy >= (c.cupo_dia == 0 ? 24 : c.cupo_dia))
            return (false, "Ya se usó el cupo de solicitudes de hoy; se pide mañana a partir de las 00:05");
        return (true, "");
    }

    // Cuándo terminaría con lo que falta. Honesto: si el SAT frenó hoy, no
    // promete "hoy en la tarde"
    private static string Estimado(CoberturaRfc c, JsonArray? hist, DateTime hoy)
    {
        // While a fill is running, the estimate is computed even if nothing is missing.
        if (!c.llenado && c.faltan == 0) return "completo";
        // solicitudes que aún faltan por pedir: por cada jornada sin metadata,
        // o con faltantes cuyo XML no se ha pedido, más los meses con faltantes
        var pedir = 0;
        foreach (var j in hist?.OfType<JsonObject>() ?? [])
            if (!B(j["metadata"])) pedir += 2;
            else if (!B(j["xml_pedido"]) && I(j["faltan"]) > 0) pedir += S(j["xml"]) == "mensual" ? 6 : 1;
        pedir += c.meses.Values.Count(m => m.estado == "faltan");
        // cupo del día y lo que queda de él hoy
        int cupo = Math.Max(1, c.cupo_dia == 0 ? 60 : c.cupo_dia);
        int cupoHoy = Math.Max(0, cupo - c.solicitudes_hoy);
        static int Dias(int solicitudes, int cupo) => (int)Math.Ceiling(Math.Max(0, solicitudes) / (double)Math.Max(1, cupo));
        if (c.freno != "")   // el SAT frenó hoy
            return pedir > cupo ? $"en {Dias(pedir, cupo) + 1} días" : "mañana";
        if (pedir <= cupoHoy)
            return hoy.Hour >= 20 ? "mañana temprano" : hoy.Hour >= 14 ? "hoy en la noche" : "hoy en la tarde";
        // Example: a quota of 60 with 50 used leaves cupoHoy 10. 25 pending leaves 15, which gives
        // ceil(15/60) = 1 day, shown as "mañana".
        int rest = Dias(pedir - cupoHoy, cupo);
        return rest > 1 ? $"en {rest} días" : "mañana";
    }
}
