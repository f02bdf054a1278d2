using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Paquete de soporte para el botón «Enviar datos de diagnóstico». Junta en un .zip lo que está en disco: los
/// resultados de cada vuelta, la bitácora, el estado y los registros del orquestador, la licencia y la configuración
/// (sin contraseñas). Es una foto del momento, generada al pulsar el botón, que se le entrega a soporte.
///
/// PRIVACIDAD: antes de salir del equipo se eliminan (<see cref="Limpiar"/>) las contraseñas (claves SAT, SMTP) y los
/// tokens (BinarySecurityToken, Bearer). Los RFC y la razón social se conservan: documentan el equipo y la cuenta que falla.
/// </summary>
public static class Diagnostico
{
    // Ligar la etiqueta al contenido («contraseña: x») tacha también las claves que un registro arrastre en crudo.
    private static readonly Regex[] Tachar =
    {
        new(@"(?i)(""?(pwd|password|contrase(ñ|n)a|pass|token|access_token|binarysecuritytoken|authorization|secret|clave|contrasenadpapi)""?\s*[:=]\s*)(""[^""]*""|[^\s,;}&]+)"),
        new(@"(?i)(<[^>]*BinarySecurityToken[^>]*>)[^<]*"),
        new(@"(?i)(Bearer\s+)[A-Za-z0-9._\-]+"),
        new(@"TF1-[A-Z2-7-]{20,}"),
    };
    // Archivos sensibles: llave y certificado de la e.firma, contraseñas, comprobantes y licencias.
    private static readonly string[] Excluir = { "e.firma.", ".pwd", ".sol", ".zip", ".xml", ".key", ".cer", ".clave", ".lic", ".pem" };

    /// <summary>
    /// Applies every pattern in Tachar in order, then replaces whole CFDI documents. When a pattern
    /// captured a label in group 1, the label is kept and only the value after it is replaced. A
    /// value that was quoted stays quoted, so JSON output is still valid JSON.
    /// </summary>
    public static string Limpiar(string s)
    {
        // The last group is checked for a quote only when it lies after the label. In the first
        // pattern it is the value; patterns with one group fall back to plain "[tachado]".
        foreach (var rx in Tachar)
            s = rx.Replace(s, m => m.Groups.Count > 1 && m.Groups[1].Success
                ? m.Groups[1].Value + (m.Groups.Count > 2 && m.Groups[^1].Success
                    && m.Groups[^1].Index > m.Groups[1].Index
                    && m.Groups[^1].Value.StartsWith('"') ? "\"[tachado]\"" : "[tachado]")
                : "[tachado]");
        // Los CFDI completos que arrastre un registro no hacen falta para soporte.
        s = Regex.Replace(s, @"<cfdi:Comprobante[\s\S]*?</cfdi:Comprobante>", "[xml omitido]", RegexOptions.IgnoreCase);
        // A string with nothing to match comes back unchanged; the method does not accept null.
        return s;
    }

    /// <param name="destinoZip">Dónde escribir el .zip.</param>
    /// <param name="lic">Estado de la licencia; puede ser null si no se pudo leer.</param>
    /// <param name="almacen">Por omisión, el del equipo. Los campos de prueba evitan tocar lo real.</param>
    public static string Generar(string destinoZip, EstadoLicencia? lic, string? almacen = null,
        string? baseDir = null, int lineasBitacora = 500)
    {
        // Null parameters fall back to the machine's real folders; tests pass their own so they
        // never touch them.
        almacen ??= Rutas.Almacen;
        baseDir ??= Rutas.Base;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinoZip))!);
        // Mode Create cannot open an existing file, so a zip left by an earlier press is deleted
        // first.
        if (File.Exists(destinoZip)) File.Delete(destinoZip);
        using var zip = ZipFile.Open(destinoZip, ZipArchiveMode.Create);

        // ---------------------------------------------------------------- diagnóstico: lo que el menú muestra.
        var dx = new JsonObject
        {
            ["generado"] = Archivos.Ahora(),
            ["version"] = Licencia.Version,
            ["so"] = Environment.OSVersion.VersionString,
            ["x64"] = Environment.Is64BitOperatingSystem,
            ["equipo"] = lic?.Equipo,
            ["licencia"] = lic == null ? null : new JsonObject
            {
                ["modo"] = lic.Modo,
                ["permitido"] = lic.Permitido,
                ["hasta"] = lic.Hasta,
                ["dias_restantes"] = lic.DiasRestantes,
                ["mensaje"] = lic.Mensaje,
            },
            ["almacen"] = almacen,
            ["base"] = baseDir,
            ["orquestador_corriendo"] = Orquestador.Corriendo(baseDir),
        };
        // If config.json is missing or is not an object, cfg is null and "config" is written as
        // null.
        var cfg = Archivos.LeerNodo(Path.Combine(baseDir, "config.json")) as JsonObject;
        // Mostrar que hay credencial guardada, nunca cuál.
        if (cfg?["Smtp"] is JsonObject smtp)
        {
            // The secret becomes a marker: an empty string means nothing was saved, "[guardada]"
            // means something was, and the value never leaves the machine.
            smtp["ContrasenaDpapi"] = string.IsNullOrEmpty(smtp["ContrasenaDpapi"]?.ToString()) ? "" : "[guardada]";
            smtp["Usuario"] = string.IsNullOrEmpty(smtp["Usuario"]?.ToString()) ? "" : "[capturado]";
        }
        // Los destinatarios son correos de terceros: no salen del equipo.
        if (cfg != null) cfg["Destinatarios"] = new JsonObject();
        // The clone must be taken after masking so that the diagnostic carries the masked values.
        dx["config"] = cfg?.DeepClone(); // JsonNode de un padre no se reubica: clon para el diagnóstico

        // Every entry goes through Entrada, so Limpiar runs once more on the whole JSON as a
        // second pass.
        Entrada("diagnostico.json", dx.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), zip);

        // Full copies with no trimming; a missing file simply adds no entry.
        foreach (var n in new[] { "cola.json", "diario.json", "actualizacion.json", "alertas.json" })
            Copiar(n, Path.Combine(baseDir, n), null, zip);
        // Logs del orquestador y de la tarea programada: recortados a la cola; son lo primero que se le
        // presta a soporte cuando el clic del tablero no dio lo que se esperaba.
        foreach (var n in new[] { "orquestador.log", "programado.log", "ultimo.log" })
            Copiar(n, Path.Combine(baseDir, n), 1000, zip);

        // --------------------------------------------------------------- por contribuyente.
        if (Directory.Exists(almacen))
            foreach (var dir in Directory.EnumerateDirectories(almacen))
            {
                // The folder name is used as the RFC and becomes the path prefix inside the zip.
                var rfc = Path.GetFileName(dir);
                Copiar($"rfc/{rfc}/ultima_vuelta.json", Path.Combine(dir, "estado", "ultima_vuelta.json"), null, zip);
                Copiar($"rfc/{rfc}/solicitudes.json", Path.Combine(dir, "estado", "solicitudes.json"), null, zip);
                // lineasBitacora limits the log to its last lines (500 by default), and the read
                // is capped at 2 MiB.
                Copiar($"rfc/{rfc}/bitacora.jsonl", Path.Combine(dir, "bitacora.jsonl"), lineasBitacora, zip);

                // El listado muestra lo que hay: tamaños y fechas, no contenido.
                var sb = new System.Text.StringBuilder();
                try
                {
                    // Depth 2 and IgnoreInaccessible keep the listing short and stop a locked
                    // folder from ending the loop. Any other error still goes into the text in
                    // place of the list.
                    foreach (var f in Directory.EnumerateFiles(dir, "*",
                        new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true }))
                    {
                        var fi = new FileInfo(f);
                        var rel = Path.GetRelativePath(dir, f);
                        // The e.firma file name is replaced, so the listing shows only that it
                        // exists.
                        if (rel.StartsWith("e.firma.", StringComparison.OrdinalIgnoreCase)) rel = "e.firma.* (presente)";
                        sb.AppendLine($"{fi.LastWriteTime:yyyy-MM-dd HH:mm}\t{fi.Length}\t{rel}");
                    }
                }
                catch (Exception e) { sb.AppendLine(e.Message); }
                Entrada($"rfc/{rfc}/archivos.txt", sb.ToString(), zip);

                // El resumen por bloque en una línea cada uno: lo que sigue a una vuelta, sin abrir el JSON entero.
                var res = Path.Combine(baseDir, "datos", rfc, "resultados.json");
                if (File.Exists(res))
                {
                    var r = Archivos.LeerNodo(res);
                    var resumen = new JsonObject
                    {
                        ["corrida"] = r?["corrida"]?.DeepClone(),
                        ["errores"] = r?["errores"]?.DeepClone(),
                        ["csf"] = r?["csf"]?["estado"]?.DeepClone(),
                        ["opinion"] = r?["opinion_sat"]?["estado"]?.DeepClone(),
                        ["buzon"] = r?["buzon"]?["estado"]?.DeepClone(),
                        ["declaraciones"] = r?["declaraciones"]?["estado"]?.DeepClone(),
                        ["declaraciones_consultado"] = r?["declaraciones"]?["consultado"]?.DeepClone(),
                    };
                    // Missing fields in resultados.json become null instead of an error.
                    Entrada($"rfc/{rfc}/resultados-estado.json",
                        resumen.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), zip);
                }
                Copiar($"rfc/{rfc}/intentos.json", Path.Combine(baseDir, "datos", rfc, "intentos.json"), null, zip);
            }
        _ = Excluir;
        return destinoZip;
    }

    /// <summary>Texto dentro del zip, pasado antes por <see cref="Limpiar"/>.</summary>
    private static void Entrada(string nombre, string contenido, ZipArchive zip)
    {
        // Writes UTF-8 without a BOM. The using disposes the writer and flushes the entry before
        // the next CreateEntry; Create mode allows only one entry open at a time.
        using var w = new StreamWriter(zip.CreateEntry(nombre, CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false));
        w.Write(Limpiar(contenido));
    }

    /// <summary>Copia un archivo al zip —leído a través del lector compartido: el .zip se arma mientras el orquestador
    /// puede estar escribiendo. Ausente, no es que fallara: no había nada que copiar.</summary>
    private static void Copiar(string nombre, string ruta, int? cola, ZipArchive zip)
    {
        try
        {
            if (!File.Exists(ruta)) return;
            // Tail mode keeps the last cola lines, read from at most 2 MiB, and joins them with
            // '\n'. Otherwise the whole file is read.
            var txt = cola != null ? string.Join('\n', Archivos.Cola(ruta, cola.Value, 2 * 1024 * 1024))
                : Archivos.LeerCompartido(ruta);
            Entrada(nombre, txt, zip);
        }
        catch (Exception e) { Entrada(nombre + ".error.txt", e.Message, zip); }
    }
}
