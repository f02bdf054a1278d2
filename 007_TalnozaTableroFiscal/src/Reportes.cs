/*
 * Builds each report from CFDI that were already downloaded, and saves the closing and simulator
 * form data for later runs. GenerarAsync checks the RFC, the report type and the period shape,
 * then has the orchestrator extract the CFDI into a JSON data file. It collects the satdocs
 * arguments for the chosen type and runs satdocs with a 30-minute limit. The result comes from the
 * exit code, the last JSON line of the output and the files in the output folder. The simulator
 * and closing reports read captura.json, which GuardarCaptura writes and LeerCaptura reads back
 * for the form. Both use resultados.json for the tax-status regimes and the filed returns.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Genera los reportes con lo que ya se descargó por descargas masivas. Arma los
/// datos con el orquestador y le pide a <c>satdocs</c> el Excel, la carátula, el
/// PDF o el archivo de cada reporte. No calcula nada propio: reparte los datos
/// entre sus herramientas.
/// </summary>
public static class Reportes
{
    /// <summary>Raíz de los reportes de materialidad dentro de la carpeta de
    /// reportes.</summary>
    public static string RaizMaterialidad(Config cfg)
        => Path.Combine(cfg.CarpetaReportesEfectiva, "materialidad");

    /// <summary>
    /// Holds the tax-status data under "csf" and the filed returns under "declaraciones". It is
    /// read here and also passed to satdocs as a file.
    /// </summary>
    private static string Resultados(string rfc) => Path.Combine(Rutas.Datos, rfc, "resultados.json");
    /// <summary>
    /// Written by GuardarCaptura and passed to satdocs for the closing and simulation reports.
    /// </summary>
    private static string Captura(string rfc) => Path.Combine(Rutas.Datos, rfc, "captura.json");

    /// <summary>Reportes que ofrece la pestaña Reportes.</summary>
    public static readonly string[] Tipos = { "reporte", "diot", "conciliar", "cierre", "simular", "calendario" };

    /// <summary>Genera el reporte. <paramref name="opciones"/> trae la captura del
    /// cierre o del simulador. <paramref name="periodo"/> es AAAA-MM para DIOT,
    /// conciliación y simulación; AAAA para el cierre y el calendario; el reporte
    /// acepta AAAA-MM, AAAA o AAAAMMDD-AAAAMMDD.</summary>
    public static async Task<ResultadoReporte> GenerarAsync(
        Config cfg, string satdocs, string rfc, string tipo, string periodo,
        JsonObject? opciones = null, Action<string>? paso = null, CancellationToken ct = default)
    {
        // Defaults let the rest of the method call paso and read opciones without null checks.
        paso ??= _ => { };
        opciones ??= new JsonObject();
        // Upper-casing before validation keeps folder and file names the same whatever case the
        // caller used.
        rfc = rfc.ToUpperInvariant();
        if (!Rutas.EsRfc(rfc)) return new(false, "", new(), "RFC inválido", null, null);
        if (!Tipos.Contains(tipo)) return new(false, "", new(), "Tipo de reporte desconocido", null, null);
        // These checks only test the shape of the period; the month digits are not range-checked
        // here.
        bool mesOk = Regex.IsMatch(periodo, @"^\d{4}-\d{2}$"), anioOk = Regex.IsMatch(periodo, @"^\d{4}$");
        bool rangoOk = Regex.IsMatch(periodo, @"^\d{8}-\d{8}$");   // AAAAMMDD-AAAAMMDD
        // Cada reporte trabaja con un periodo distinto.
        if (tipo is "diot" or "conciliar" or "simular" && !mesOk) return new(false, "", new(), "Este reporte es por mes (AAAA-MM).", null, null);
        if (tipo is "cierre" or "calendario" && !anioOk) return new(false, "", new(), "Este reporte es por ejercicio (AAAA).", null, null);
        // The general report accepts any of the three shapes, for example "20240101-20240331" for
        // a date range.
        if (tipo == "reporte" && !(mesOk || anioOk || rangoOk))
            return new(false, "", new(), "Periodo: AAAA-MM, AAAA o AAAAMMDD-AAAAMMDD.", null, null);

        string raiz = cfg.RaizEfectiva;
        // Each type and period gets its own folder, for example diot-2024-05, so a rerun writes
        // into the same folder as the earlier run.
        string carpeta = Path.Combine(cfg.CarpetaReportesEfectiva, rfc, $"{tipo}-{periodo}");
        Directory.CreateDirectory(carpeta);
        var o = new Orquestador(new OpcionesOrquestador { SatDocs = satdocs, Raiz = raiz });
        // Argument list for the single satdocs run; the subcommand goes first and the optional
        // flags are appended after it.
        var a = new List<string>();
        string resultados = Resultados(rfc);
        string pdfDir = Path.Combine(Rutas.Datos, rfc, "declaraciones");
        // Main file to open for the user; several cases set it inline, inside the argument list.
        string? principal = null;

        // Extrae los datos de los CFDI descargados al archivo indicado.
        async Task<string> ArmarDatos(IEnumerable<string> per, string nombre)
        {
            paso("Leyendo tus CFDI descargados…");
            string datos = Path.Combine(Rutas.Analisis(rfc), nombre);
            // A nonzero code turns into InvalidOperationException, which the catch below returns
            // as a failed result that still points at the folder.
            var c = await o.ExtraerAsync(rfc, per, datos, true, ct);
            if (c.Codigo != 0) throw new InvalidOperationException("No se pudieron leer los CFDI: " + Primera(c.Error));
            return datos;
        }

        // Agrega la marca (nombre y logo) configurada; algunos reportes sólo aceptan logo PNG.
        void AgregarMarca(bool soloPng)
        {
            // The brand name is added whenever it is set. The logo is added only if the file
            // exists and, when soloPng is true, its name ends in .png.
            if (!string.IsNullOrWhiteSpace(cfg.Marca.Nombre)) a.AddRange(["--marca-nombre", cfg.Marca.Nombre]);
            if (!string.IsNullOrWhiteSpace(cfg.Marca.Logo) && File.Exists(cfg.Marca.Logo)
                && (!soloPng || cfg.Marca.Logo.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
                a.AddRange(["--marca-logo", cfg.Marca.Logo]);
        }

        // Only InvalidOperationException is turned into a result; any other exception reaches the
        // caller.
        try
        {
            switch (tipo)
            {
                case "reporte":
                {
                    string datos = await ArmarDatos(["--periodo", periodo], $"datos-{periodo}.json");
                    // No main file is set here; after the run it falls back to the first .xlsx
                    // found in the folder.
                    a.AddRange(["reporte", "--datos", datos, "--out", carpeta, "--xml-dir", raiz, "--pdf"]);
                    AgregarMarca(false);
                    paso("Armando el Excel, la carátula y el PDF…");
                    break;
                }
                case "diot":
                {
                    string datos = await ArmarDatos(["--periodo", periodo], $"datos-{periodo}.json");
                    // The DIOT text file name is not known in advance, so it is looked up in the
                    // folder after the run.
                    a.AddRange(["diot", "--datos", datos, "--periodo", periodo, "--out", carpeta, "--xml-dir", raiz]);
                    paso("Armando el archivo de carga de la DIOT…");
                    break;
                }
                case "conciliar":
                {
                    string datos = await ArmarDatos(["--periodo", periodo], $"datos-{periodo}.json");
                    a.AddRange(["conciliar", "--datos", datos, "--periodo", periodo, "--xml-dir", raiz,
                        "--xlsx", principal = Path.Combine(carpeta, $"conciliacion-{rfc}-{periodo}.xlsx")]);
                    // Filed returns and the PDF folder are passed only when they exist on disk, so
                    // satdocs runs without them otherwise.
                    if (File.Exists(resultados)) a.AddRange(["--declaraciones", resultados]);
                    if (Directory.Exists(pdfDir)) a.AddRange(["--pdf-dir", pdfDir]);
                    AgregarMarca(true);
                    paso("Comparando lo declarado contra tus CFDI…");
                    break;
                }
                case "cierre":
                {
                    // The form is saved only when options were sent; otherwise the captura.json
                    // from an earlier save is reused, if one exists.
                    if (opciones.Count > 0) GuardarCaptura(rfc, opciones, periodo);
                    string datos = await ArmarDatos(["--periodo", periodo], $"datos-{periodo}.json");
                    a.AddRange(["cierre", "--datos", datos, "--ejercicio", periodo, "--xml-dir", raiz,
                        "--xlsx", principal = Path.Combine(carpeta, $"cierre-{rfc}-{periodo}.xlsx")]);
                    if (File.Exists(resultados)) a.AddRange(["--declaraciones", resultados]);
                    if (Directory.Exists(pdfDir)) a.AddRange(["--pdf-dir", pdfDir]);
                    if (File.Exists(Captura(rfc))) a.AddRange(["--captura", Captura(rfc)]);
                    // Any value other than the two recognised criteria is left out, so satdocs
                    // applies its own default.
                    string criterio = S(opciones, "criterio");
                    if (criterio is "devengado" or "flujo") a.AddRange(["--criterio", criterio]);
                    AgregarMarca(true);
                    paso("Armando los papeles de cierre del ejercicio…");
                    break;
                }
                case "simular":
                {
                    // Always saved, even when empty, because --captura is passed below without
                    // checking and this call creates the file.
                    GuardarCaptura(rfc, opciones, periodo);
                    // Last day of the month: for "2024-02", 2024-02-01 plus one month is
                    // 2024-03-01, minus one day gives 2024-02-29. The data then covers 1 January
                    // through that day.
                    var fin = DateTime.ParseExact(periodo + "-01", "yyyy-MM-dd", Inv).AddMonths(1).AddDays(-1);
                    string datos = await ArmarDatos(["--desde", periodo[..4] + "-01-01", "--hasta", fin.ToString("yyyy-MM-dd")],
                        $"datos-simular-{periodo}.json");
                    a.AddRange(["simular", "--datos", datos, "--captura", Captura(rfc), "--rfc", rfc, "--periodo", periodo,
                        "--out", Path.Combine(carpeta, "simulacion.json"),
                        "--xlsx", principal = Path.Combine(carpeta, $"simulacion-{rfc}-{periodo}.xlsx"),
                        "--pdf", Path.Combine(carpeta, $"simulacion-{rfc}-{periodo}.pdf"),
                        "--xml-dir", raiz]);
                    // Null when there are no filed returns, in which case the flag is skipped.
                    string? declaradas = Declaradas(rfc);
                    if (declaradas != null) a.AddRange(["--declaradas", declaradas]);
                    if (Directory.Exists(pdfDir)) a.AddRange(["--pdf-dir", pdfDir]);
                    AgregarMarca(true);
                    paso("Calculando el pago provisional sugerido…");
                    break;
                }
                case "calendario":
                {
                    // The calendar needs resultados.json; without it the method returns a failure
                    // with an empty folder.
                    if (!File.Exists(resultados))
                        return new(false, carpeta, new(), "Todavía no hay constancia de situación fiscal de este RFC. Pulsa «Actualizar» para consultarla en el SAT y vuelve a intentar.", null, null);
                    // Covers the whole year, from 1 January to 31 December.
                    a.AddRange(["calendario", "--csf", resultados, "--rfc", rfc, "--desde", periodo + "-01-01", "--hasta", periodo + "-12-31",
                        "--ics", principal = Path.Combine(carpeta, $"calendario-{rfc}-{periodo}.ics"),
                        "--alarmas", "--nombre", "Obligaciones fiscales " + rfc,
                        "--out", Path.Combine(carpeta, "calendario.json")]);
                    paso("Armando el calendario de obligaciones…");
                    break;
                }
            }
        }
        catch (InvalidOperationException ex) { return new(false, carpeta, new(), ex.Message, null, null); }

        // El código 10 también se cuenta como éxito.
        var r = await Procesos.EjecutarAsync(satdocs, a, Rutas.Base, TimeSpan.FromMinutes(30), ct: ct);
        // The same JSON line supplies the error text on failure and the extra data returned on
        // success.
        JsonNode? extra = UltimaLineaJson(r.Salida);
        string detalle = "";
        // The error text prefers the "error" field from the JSON and falls back to stderr. Files
        // already in the folder are still listed.
        if (r.Codigo is not (0 or 10))
        {
            string? error = extra?["error"]?.ToString();
            return new(false, carpeta, Listar(carpeta), "No se pudo generar: " + Primera(!string.IsNullOrEmpty(error) ? error : r.Error), null, null);
        }

        // Uses the newest .txt file and skips the validation report left by an earlier run.
        if (tipo == "diot")                            // la DIOT se valida en el acto
        {
            // Se deja fuera el archivo con el resultado de la validación.
            string? txt = Directory.EnumerateFiles(carpeta, "*.txt")
                .Where(x => !x.EndsWith("diot-validacion.txt"))
                .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            if (txt != null)
            {
                principal = txt;
                paso("Validando el archivo de la DIOT…");
                // The validation output is written whatever the exit code; only code 0 counts as a
                // valid DIOT.
                var v = await Procesos.EjecutarAsync(satdocs, ["diot-validar", txt], Rutas.Base, TimeSpan.FromMinutes(5), ct: ct);
                string vp = Path.Combine(carpeta, "diot-validacion.txt");
                File.WriteAllText(vp, v.Salida + v.Error);
                detalle = v.Codigo == 0 ? "DIOT lista y válida para cargar en el SAT. "
                                        : "La DIOT tiene errores de formato: revisa " + Path.GetFileName(vp) + ". ";
            }
            else detalle = "No hubo operaciones con proveedores para la DIOT de ese mes. ";
        }
        else if (tipo == "simular" && extra != null)
        {
            // Each ISR key is printed with its amount formatted by Pesos; for example {"k":"1500"}
            // gives "ISR a pagar: k $1,500.00.".
            string? iva = extra["iva_a_pagar"]?.ToString();
            var isr = extra["isr_a_pagar"] as JsonObject;
            detalle = "Cálculo preliminar sugerido con base en tus CFDI; revísalo antes de presentar. "
                + (iva != null ? $"IVA a pagar: {Pesos(iva)}. " : "")
                + (isr is { Count: > 0 } ? "ISR a pagar: " + string.Join(", ", isr.Select(k => k.Key + " " + Pesos(k.Value?.ToString()))) + ". " : "");
        }
        else if (tipo == "calendario") detalle = "Abre el archivo .ics para agregar las fechas a tu calendario (Outlook, Google, etc.). ";

        // An empty folder counts as a failure even when satdocs reported success.
        var archivos = Listar(carpeta);
        if (archivos.Count == 0) return new(false, carpeta, archivos, "No se generó ningún archivo.", null, null);
        // Keeps any main file set earlier; otherwise takes the first .xlsx in path order.
        principal ??= archivos.FirstOrDefault(f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase));
        return new(true, carpeta, archivos, detalle + $"{archivos.Count} archivos en {carpeta}", principal, extra);
    }

    /// <summary>"68472.51" → "$68,472.51". Falla en mudo: si no entiende el
    /// número, lo deja tal cual.</summary>
    private static string Pesos(string? v)
        => double.TryParse(v, NumberStyles.Float, Inv, out var d) ? d.ToString("C2", new CultureInfo("es-MX")) : v ?? "";

    /// <summary>
    /// Every file under the folder, subfolders included, sorted by full path so the order is
    /// repeatable.
    /// </summary>
    private static List<string> Listar(string carpeta)
        => !Directory.Exists(carpeta) ? new()
         : Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories).OrderBy(f => f).ToList();

    /// <summary>El ISR de la simulación compara contra lo que ya declaraste en el
    /// ejercicio. Se lo damos en archivo aparte para no alargar la línea de mandos.
    /// Devuelve null si no hay declaraciones guardadas.</summary>
    private static string? Declaradas(string rfc)
    {
        // Takes only the "declaraciones" node out of resultados.json and writes it to its own
        // file.
        var d = Archivos.LeerNodo(Resultados(rfc))?["declaraciones"];
        if (d == null) return null;
        string p = Path.Combine(Rutas.Analisis(rfc), "declaradas.json");
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        Archivos.EscribirTexto(p, d.ToJsonString());
        return p;
    }

    /// <summary>Lee la captura guardada del RFC para el formulario, junto con los
    /// regímenes de su constancia de situación fiscal.</summary>
    public static JsonObject LeerCaptura(string rfc)
    {
        // Same upper-casing as GenerarAsync, so both read the same folder.
        rfc = rfc.ToUpperInvariant();
        var c = Archivos.LeerNodo(Captura(rfc)) as JsonObject;
        var csf = Archivos.LeerNodo(Resultados(rfc));
        // Keeps only the non-blank descriptions from the tax-status regimes; with no data the list
        // is empty.
        var regs = (csf?["csf"]?["regimenes"] as JsonArray)?.Select(r => r?["descripcion"]?.ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
        string ej = DateTime.Now.Year.ToString();
        // Uses the current year's data and falls back to the previous year; in 2025 with no "2025"
        // entry, the "2024" entry is used.
        var dat = c?["datos_ejercicio"]?[ej] ?? c?["datos_ejercicio"]?[(DateTime.Now.Year - 1).ToString()];
        return new JsonObject
        {
            ["regimenes"] = string.Join(",", (c?["regimenes"] as JsonArray)?.Select(x => x?.ToString()) ?? []),
            ["regimenes_csf"] = string.Join(" | ", regs),
            ["coeficiente_utilidad"] = dat?["coeficiente_utilidad"]?.DeepClone(),
            ["perdidas"] = dat?["perdidas_fiscales"]?["*"]?.DeepClone(),
        };
    }

    /// <summary>Guarda la captura del cierre/simulador en su archivo: los datos del
    /// ejercicio y, si el periodo es un mes, los de ese mes.</summary>
    public static void GuardarCaptura(string rfc, JsonObject f, string mes)
    {
        string p = Captura(rfc);
        // The existing capture is loaded and updated in place, so other years and months stay as
        // they were.
        var c = Archivos.LeerNodo(p) as JsonObject ?? new JsonObject();
        c["schema"] = "satdocs-simulador-captura/1";
        c["rfc"] = rfc;
        // Splits on commas, spaces or semicolons and keeps only three-digit codes; "601, 605;abc"
        // gives ["601","605"].
        var regs = S(f, "regimenes").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => Regex.IsMatch(x, @"^\d{3}$")).ToList();
        c["regimenes"] = new JsonArray(regs.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        // Regímenes del SAT recibidos en la situación fiscal, como referencia.
        if (Archivos.LeerNodo(Resultados(rfc))?["csf"]?["regimenes"] is JsonArray del)
        {
            var descs = del.Select(r => r?["descripcion"]?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x));
            // descs is a Select result and never null, so the descriptions are stored whenever the
            // array is present.
            if (descs != null) c["regimenes_csf"] = string.Join(" | ", descs);
        }
        // The first four characters are the year for both AAAA and AAAA-MM.
        string ej = mes[..4];
        var ejercicio = c["datos_ejercicio"] as JsonObject ?? (JsonObject)(c["datos_ejercicio"] = new JsonObject());
        var dato = ejercicio[ej] as JsonObject ?? (JsonObject)(ejercicio[ej] = new JsonObject());
        // A blank or unreadable coefficient removes the stored one, so an old value is not carried
        // over.
        if (N(f, "coeficiente_utilidad") is double cu) dato["coeficiente_utilidad"] = cu; else dato.Remove("coeficiente_utilidad");
        // Losses are always rewritten under "*"; a blank value is stored as 0.
        dato["perdidas_fiscales"] = new JsonObject { ["*"] = N(f, "perdidas") ?? 0 };
        // Only AAAA-MM has seven characters; the closing report passes AAAA, so only the year data
        // is saved.
        if (mes.Length == 7)                       // AAAA-MM
        {
            var meses = c["meses"] as JsonObject ?? (JsonObject)(c["meses"] = new JsonObject());
            var mm = meses[mes] as JsonObject ?? (JsonObject)(meses[mes] = new JsonObject());
            // A blank value is stored as JSON null rather than removed.
            mm["iva_saldo_favor_anterior"] = N(f, "iva_saldo_favor");
            // Los pagos previos se guardan por régimen cuando hay uno solo (o ninguno).
            double? pagos = N(f, "pagos_previos");
            // With more than one regime and a value, the existing entry is left unchanged; a blank
            // value removes it.
            if (pagos is double pp && regs.Count <= 1)
                mm["pagos_provisionales_previos"] = new JsonObject { [regs.FirstOrDefault() ?? "*"] = pp };
            else if (pagos == null)
                mm.Remove("pagos_provisionales_previos");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        Archivos.EscribirTexto(p, c.ToJsonString(Archivos.Json));
    }

    /// <summary>
    /// A missing key, or a value that cannot be read, gives "". The text is trimmed.
    /// </summary>
    private static string S(JsonObject a, string k) { try { return a[k]?.ToString()?.Trim() ?? ""; } catch { return ""; } }
    /// <summary>
    /// "$" and "," are removed before parsing in invariant culture, so "$1,234.50" gives 1234.5;
    /// blank gives null.
    /// </summary>
    private static double? N(JsonObject a, string k) => double.TryParse(S(a, k).Replace("$", "").Replace(",", ""), NumberStyles.Float, Inv, out double d) ? d : null;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static JsonNode? UltimaLineaJson(string salida)
    {
        // Scans from the last line upward and returns the first line starting with "{" that
        // parses. Lines that fail to parse are skipped, and null is returned when none parse.
        foreach (string l in salida.Split('\n').Reverse())
        {
            string t = l.Trim(); if (!t.StartsWith("{")) continue;
            try { return JsonNode.Parse(t); } catch { }
        }
        return null;
    }

    /// <summary>Los archivos de reportes del RFC, del más reciente al más antiguo
    /// (hasta 300).</summary>
    public static List<string> Listar(Config cfg, string rfc)
    {
        // Sorted by last write time, newest first, and cut to 300 files.
        string carpeta = Path.Combine(cfg.CarpetaReportesEfectiva, rfc.ToUpperInvariant());
        if (!Directory.Exists(carpeta)) return new();
        return Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTime).Take(300).ToList();
    }

    /// <summary>Una sola línea de un mensaje para el renglón de estado.</summary>
    public static string Primera(string s)
    {
        // Se juntan las últimas tres líneas no vacías, que suelen traer la causa.
        var l = s.Split('\n').Select(x => x.Trim()).Where(x => x != "").ToList();
        // With five non-blank lines, the last three are joined with spaces and then cut to 400
        // characters.
        string r = string.Join(" ", l.TakeLast(3));
        return r.Length > 400 ? r[..400] : r;
    }
}
