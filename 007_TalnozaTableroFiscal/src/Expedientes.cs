/*
 * Drives the external satdocs tool for materiality dossiers and bank reconciliation. Each public
 * method builds an argument list from Base or BaseBancos, appends its own options, runs the tool
 * through Satdocs and hands the reply to Ok, which returns the JSON or throws
 * InvalidOperationException. Methods that need invoice data first produce an extraction JSON,
 * through DatosEjercicio or the orchestrator directly, and pass its path with --datos. Methods
 * returning ResultadoReporte turn InvalidOperationException into a failed result; those returning
 * JsonNode let every exception reach the caller.
 */
using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Expedientes de materialidad de operaciones y conciliación bancaria, a través del motor satdocs.
/// Las órdenes de materialidad llevan --raiz, --rfc y --usuario.
/// </summary>
public static class Expedientes
{
    /// <summary>
    /// The tool runs with Rutas.Base as working directory and a 10-minute limit unless t is given.
    /// The result node is whatever Reportes.UltimaLineaJson takes from standard output, while
    /// standard error is kept as plain text for messages.
    /// </summary>
    private static async Task<(int Codigo, JsonNode? Res, string Err)> Satdocs(
        string satdocs, IEnumerable<string> args, TimeSpan? t = null)
    {
        var p = await Procesos.EjecutarAsync(satdocs, args, Rutas.Base, t ?? TimeSpan.FromMinutes(10));
        return (p.Codigo, Reportes.UltimaLineaJson(p.Salida), p.Error);
    }

    private static JsonNode Ok((int Codigo, JsonNode? Res, string Err) r, string que)
    {
        // Success needs both the "ok" field reading true and exit code 0. A zero exit whose "ok"
        // is false or missing still throws, and so does a nonzero exit with "ok" true.
        if (r.Res?["ok"]?.ToString() is "true" or "True" && r.Codigo == 0) return r.Res!;
        // The message prefers the tool's own "error" field and falls back to Reportes.Primera over
        // standard error, prefixed by que, e.g. "No se pudo marcar: <reason>".
        var err = r.Res?["error"]?.ToString();
        throw new InvalidOperationException(que + ": " +
            (string.IsNullOrWhiteSpace(err) ? Reportes.Primera(r.Err) : err));
    }

    /// <summary>
    /// Common prefix for every materialidad subcommand; --usuario is the operating-system login
    /// name of whoever runs the dashboard.
    /// </summary>
    private static List<string> Base(Config cfg, string accion, string rfc) =>
        new() { "materialidad", accion, "--raiz", Reportes.RaizMaterialidad(cfg), "--rfc", rfc,
                "--usuario", Environment.UserName };

    /// <summary>
    /// Extrae los CFDI del ejercicio a un JSON de análisis; si el archivo tiene menos de una hora, se reutiliza.
    /// </summary>
    private static async Task<string> DatosEjercicio(Config cfg, string satdocs, string rfc, int ejercicio, Action<string> paso)
    {
        // One cache file per RFC and year, so analysing two years never reuses the other's data.
        var f = Path.Combine(Rutas.Analisis(rfc), $"datos-{ejercicio}.json");
        // Freshness compares local clock time with the file's last write, so a file written 59
        // minutes ago is reused and one written 61 minutes ago triggers a new extraction.
        if (File.Exists(f) && DateTime.Now - File.GetLastWriteTime(f) < TimeSpan.FromHours(1))
            return f; // fresco: no volver a descargar miles de XML para un clic más
        paso($"Leyendo tus CFDI de {ejercicio}…");
        var orq = new Orquestador(new OpcionesOrquestador { SatDocs = satdocs, Raiz = cfg.RaizEfectiva });
        var r = await orq.ExtraerAsync(rfc, new[] { "--periodo", ejercicio.ToString() }, f, true);
        // The thrown InvalidOperationException becomes a failed result in SugerirAsync but
        // propagates out of CrearAsync.
        if (r.Codigo != 0) throw new InvalidOperationException("No se pudieron leer los CFDI: " + Reportes.Primera(r.Error));
        return f;
    }

    public static async Task<ResultadoReporte> SugerirAsync(Config cfg, string satdocs, string rfc,
        int ejercicio, Action<string> paso)
    {
        try
        {
            var datos = await DatosEjercicio(cfg, satdocs, rfc, ejercicio, paso);
            paso("Buscando proveedores que conviene documentar…");
            var a = Base(cfg, "sugerir", rfc);
            a.AddRange(new[] { "--datos", datos, "--xml-dir", cfg.RaizEfectiva });
            var res = Ok(await Satdocs(satdocs, a), "No se pudieron calcular las sugerencias");
            // A missing or non-array "sugerencias" counts as 0 and selects the no-suggestions
            // message.
            var n = (res["resultado"]?["sugerencias"] as JsonArray)?.Count ?? 0;
            return new ResultadoReporte(true, Path.Combine(Reportes.RaizMaterialidad(cfg), rfc), new(),
                n == 0 ? $"Sin proveedores que rebasen el umbral ni con alertas en {ejercicio}."
                       : $"{n} proveedores sugeridos para documentar en {ejercicio}.", "", res["resultado"]);
        }
        catch (InvalidOperationException ex)
        {
            return new ResultadoReporte(false, "", new(), ex.Message);
        }
    }

    public static async Task<JsonNode> CrearAsync(Config cfg, string satdocs, string rfc, string tipo,
        string proveedor, string nombre, int ejercicio, string titulo)
    {
        // The type is checked before any extraction, so an unknown type fails without launching
        // either tool.
        if (!TiposMaterialidad.Contains(tipo)) throw new ArgumentException("Tipo de operación desconocido.");
        var datos = await DatosEjercicio(cfg, satdocs, rfc, ejercicio, _ => { });
        var a = Base(cfg, "crear", rfc);
        a.AddRange(new[] { "--tipo", tipo, "--ejercicio", ejercicio.ToString(), "--datos", datos });
        // --proveedor is sent only when the upper-cased text passes Rutas.EsRfc; a free-text
        // provider reaches the tool only through --proveedor-nombre.
        if (Rutas.EsRfc(proveedor.ToUpperInvariant()))
            a.AddRange(new[] { "--proveedor", proveedor.ToUpperInvariant(), "--origen", "sugerencia" });
        if (nombre != "") a.AddRange(new[] { "--proveedor-nombre", nombre });
        if (titulo != "") a.AddRange(new[] { "--titulo", titulo });
        return Ok(await Satdocs(satdocs, a), "No se pudo crear el expediente");
    }

    public static async Task<JsonNode> EstadoAsync(Config cfg, string satdocs, string rfc, string id)
    {
        var a = Base(cfg, "estado", rfc);
        if (!string.IsNullOrEmpty(id)) a.AddRange(new[] { "--id", id });
        return Ok(await Satdocs(satdocs, a), "No se pudo leer el expediente");
    }

    public static async Task<JsonNode> MarcarAsync(Config cfg, string satdocs, string rfc, string id,
        string casilla, string estado)
    {
        // Only these three states are accepted, and the check runs before the tool is launched.
        if (estado is not ("cumple" or "pendiente" or "no_aplica"))
            throw new ArgumentException("Estado inválido.");
        var a = Base(cfg, "marcar", rfc);
        a.AddRange(new[] { "--id", id, "--casilla", casilla, "--estado", estado });
        return Ok(await Satdocs(satdocs, a), "No se pudo marcar");
    }

    public static async Task<JsonNode> AgregarAsync(Config cfg, string satdocs, string rfc, string id,
        string archivo, string casilla)
    {
        var a = Base(cfg, "agregar", rfc);
        // --nombre is just the file-name part of the path, e.g. C:\docs\contrato.pdf gives
        // contrato.pdf.
        a.AddRange(new[] { "--id", id, "--archivo", archivo, "--nombre", Path.GetFileName(archivo) });
        if (casilla != "") a.AddRange(new[] { "--casilla", casilla });
        return Ok(await Satdocs(satdocs, a), "No se pudo agregar la evidencia");
    }

    public static async Task<ResultadoReporte> ZipAsync(Config cfg, string satdocs, string rfc,
        string id, Action<string> paso)
    {
        var carpeta = Path.Combine(cfg.CarpetaReportesEfectiva, rfc, "materialidad");
        Directory.CreateDirectory(carpeta);
        // The timestamp has minute resolution, so two exports of the same dossier within one
        // minute target the same path.
        var zip = Path.Combine(carpeta, $"expediente-{id}-{DateTime.Now:yyyyMMdd-HHmm}.zip");
        paso("Armando el expediente en ZIP…");
        var a = Base(cfg, "zip", rfc);
        a.AddRange(new[] { "--id", id, "--out", zip });
        if (!string.IsNullOrWhiteSpace(cfg.Marca.Nombre)) a.AddRange(new[] { "--marca-nombre", cfg.Marca.Nombre });
        // Solo se pasa el logo si es PNG.
        if (cfg.Marca.Logo.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(cfg.Marca.Logo))
            a.AddRange(new[] { "--marca-logo", cfg.Marca.Logo });
        try
        {
            // The timeout doubles to 20 minutes here. Ok's return value is discarded, and on
            // success the zip path is reported without checking that the file exists.
            Ok(await Satdocs(satdocs, a, TimeSpan.FromMinutes(20)), "No se pudo armar el ZIP");
            return new ResultadoReporte(true, carpeta, new() { zip }, "Expediente listo: " + zip, zip);
        }
        catch (InvalidOperationException ex) { return new ResultadoReporte(false, carpeta, new(), ex.Message); }
    }

    /// <summary>
    /// Bank subcommands take --base instead of --raiz and send no --usuario.
    /// </summary>
    private static List<string> BaseBancos(Config cfg, string sub, string rfc) => new()
    {
        "bancos", sub, "--base", Reportes.RaizMaterialidad(cfg), "--rfc", rfc };

    /// <summary>Importa un CSV/TXT del banco al libro del RFC activo. Sin plantilla guardada, el motor responde
    /// falta_plantilla y esa respuesta se devuelve tal cual.</summary>
    public static async Task<JsonNode> ImportarAsync(Config cfg, string satdocs, string rfc, string archivo,
        string banco, string cuenta, JsonObject? cols)
    {
        if (!File.Exists(archivo)) throw new FileNotFoundException("No se encontró el archivo del estado de cuenta.");
        // The account needs four digits anywhere in the text, and non-digits are then stripped,
        // e.g. "**** 1234" is sent as 1234.
        if (string.IsNullOrWhiteSpace(banco) || cuenta.Count(char.IsDigit) < 4)
            throw new ArgumentException("Escribe el banco y al menos los últimos 4 dígitos de la cuenta.");
        var a = BaseBancos(cfg, "importar", rfc);
        a.AddRange(new[] { "--archivo", archivo, "--banco", banco.Trim(),
                           "--cuenta", new string(cuenta.Where(char.IsDigit).ToArray()) });
        foreach (var kv in cols ?? new JsonObject())
        {
            var v = kv.Value?.ToString();
            // Only whitelisted column keys with a non-empty value are forwarded, e.g.
            // {"fecha":"3"} becomes --col fecha=3, while unknown keys and empty values are
            // dropped.
            if (v is { Length: > 0 } && kv.Key is "fecha" or "cargo" or "abono" or "saldo" or "concepto" or "referencia" or "importe" or "rfc")
                a.AddRange(new[] { "--col", kv.Key + "=" + v });
        }
        var r = await Satdocs(satdocs, a);
        // Checking this before Ok returns the response whatever its "ok" field or exit code, so a
        // missing template is never turned into an exception.
        if (r.Res?["falta_plantilla"]?.ToString() is "true" or "True") return r.Res!;
        return Ok(r, "No se pudo importar el estado de cuenta");
    }

    public static async Task<JsonNode> ResumenBancosAsync(Config cfg, string satdocs, string rfc) =>
        Ok(await Satdocs(satdocs, BaseBancos(cfg, "resumen", rfc)), "No se pudo leer la conciliación bancaria");

    /// <summary>Empareja los movimientos bancarios importados del mes con los CFDI.</summary>
    public static async Task<ResultadoReporte> ConciliarAsync(Config cfg, string satdocs, string rfc,
        string mes, Action<string> paso)
    {
        try
        {
            // mes must have the form yyyy-MM; appending "-01" gives the first day of that month as
            // ini.
            var ini = DateTime.ParseExact(mes + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            paso("Leyendo tus CFDI del mes…");
            var datos = Path.Combine(Rutas.Analisis(rfc), "datos-bancos-" + mes + ".json");
            // The extraction window runs from day 20 of the previous month (ini minus one month
            // plus 19 days) to day 10 of the next (ini plus one month plus 9 days). Its output
            // goes to a per-month file that, unlike DatosEjercicio's, is rebuilt on every call.
            var orq = new Orquestador(new OpcionesOrquestador { SatDocs = satdocs, Raiz = cfg.RaizEfectiva });
            // Margen de unos días antes y después del mes.
            var r = await orq.ExtraerAsync(rfc, new[] { "--desde", ini.AddMonths(-1).AddDays(19).ToString("yyyy-MM-dd"),
                                                        "--hasta", ini.AddMonths(1).AddDays(9).ToString("yyyy-MM-dd") }, datos, false);
            // An extraction failure is returned directly as a failed result instead of going
            // through the catch.
            if (r.Codigo != 0) return new ResultadoReporte(false, "", new(), "No se pudieron leer los CFDI: " + Reportes.Primera(r.Error));

            paso("Emparejando los movimientos del banco con tus CFDI…");
            var a = BaseBancos(cfg, "conciliar", rfc);
            a.AddRange(new[] { "--datos", datos, "--mes", mes, "--excel" });
            var j = Ok(await Satdocs(satdocs, a), "No se pudo conciliar");
            var carpeta = Path.Combine(Reportes.RaizMaterialidad(cfg), rfc, "bancos", "conciliacion");
            // The spreadsheet is only offered if the tool actually wrote it at this expected path;
            // otherwise the file list is empty and the open path is null.
            var xlsx = Path.Combine(carpeta, mes + ".xlsx");
            // Totals come from the first month entry, or else from a top-level "totals" field;
            // without either the summary falls back to a generic message.
            var t = j["meses"]?[0]?["totales"] ?? j["totales"];
            var msg = t != null
                ? $"Conciliados: {t["conciliados"]}, por revisar: {t["por_revisar"]}, movimientos sin CFDI: {t["movimientos_sin_cfdi"]}, CFDI sin movimiento: {t["cfdi_sin_movimiento"]}."
                : "Conciliación lista.";
            return new ResultadoReporte(true, carpeta, File.Exists(xlsx) ? new() { xlsx } : new(), msg,
                File.Exists(xlsx) ? xlsx : null, j);
        }
        catch (InvalidOperationException ex) { return new ResultadoReporte(false, "", new(), ex.Message); }
    }

    /// <summary>
    /// Closed list of operation types accepted by CrearAsync, which rejects any other value before
    /// calling the tool.
    /// </summary>
    public static readonly string[] TiposMaterialidad =
        { "servicios", "bienes", "arrendamiento", "servicios_profesionales", "subcontratacion" };
}
