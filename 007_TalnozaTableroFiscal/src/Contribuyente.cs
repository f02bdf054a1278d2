/*
 * Scans the store folder for subfolders named as RFCs and describes each taxpayer: whether all
 * three e.firma files exist, the certificate's holder name and expiry, the outcome of the last run
 * read from estado/ultima_vuelta.json, and whether a recent .lock marks it busy. ConEFirma returns
 * only the sorted names of folders that have a complete e.firma, while Listar builds the full
 * records. TextoCodigo turns a run code, such as CodigoUltimaVuelta, into a sentence.
 */
namespace Talnoza.TableroFiscal;

/// <summary>Una carpeta de la caja (C:\descargaSAT\&lt;RFC&gt;) con su e.firma y lo que descargó.</summary>
public sealed record Contribuyente(
    string Rfc, string Nombre, bool TieneEFirma, string? VigenteHasta, int? DiasRestantes,
    string EstadoEFirma, string? UltimaVuelta, int? CodigoUltimaVuelta, string MensajeUltimaVuelta,
    bool Ocupado);

/// <summary>Lee la caja: las carpetas de RFC y el resultado de cada vuelta.</summary>
public static class Contribuyentes
{
    /// <summary>
    /// Nombres de las carpetas de RFC que tienen la e.firma completa.
    /// </summary>
    public static List<string> ConEFirma(string? almacen = null)
    {
        almacen ??= Rutas.Almacen;
        // A missing store folder yields an empty list rather than an exception.
        if (!Directory.Exists(almacen))
            return new List<string>();

        // Folder names are uppercased before the RFC check and in the output, so a folder
        // "abc010101xyz" is listed as "ABC010101XYZ", and the ordinal sort runs on those
        // uppercased names.
        return Directory.EnumerateDirectories(almacen)
            .Where(d => Rutas.EsRfc(Path.GetFileName(d).ToUpperInvariant()) && TieneEFirma(d))
            .Select(d => Path.GetFileName(d).ToUpperInvariant())
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Only the presence of the .cer, .key and .pwd files is checked, not their contents; if any
    /// one is missing, the folder counts as having no e.firma.
    /// </summary>
    private static bool TieneEFirma(string dir) =>
        File.Exists(Path.Combine(dir, "e.firma.cer")) &&
        File.Exists(Path.Combine(dir, "e.firma.key")) &&
        File.Exists(Path.Combine(dir, "e.firma.pwd"));

    /// <summary>Las carpetas de la caja con su e.firma y su última vuelta.</summary>
    public static List<Contribuyente> Listar(string? almacen = null, DateTime? ahora = null)
    {
        almacen ??= Rutas.Almacen;
        var hoy = ahora ?? DateTime.Now;
        var resultado = new List<Contribuyente>();
        if (!Directory.Exists(almacen)) return resultado;

        // Case-insensitive ordering keeps the listing stable regardless of how folders were
        // capitalised; folders whose names are not RFCs are skipped.
        foreach (var dir in Directory.EnumerateDirectories(almacen).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var rfc = Path.GetFileName(dir).ToUpperInvariant();
            if (!Rutas.EsRfc(rfc)) continue;

            var nombre = "";
            var estado = "sin_efirma";
            string? hasta = null;
            int? dias = null;
            var tieneEf = TieneEFirma(dir);
            if (tieneEf)
            {
                // If the certificate cannot be read or parsed, the state becomes "ilegible" and
                // the fields not yet filled stay empty.
                try
                {
                    using var cer = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        File.ReadAllBytes(Path.Combine(dir, "e.firma.cer")));
                    nombre = cer.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) ?? "";
                    hasta = cer.NotAfter.ToString("yyyy-MM-dd");
                    // Whole days are rounded down. If expiry is 10.25 days away, this gives 10 and
                    // "por_vencer"; if it passed 12 hours ago, -0.5 becomes -1 and "vencida"; more
                    // than 30 days left gives "vigente".
                    dias = (int)Math.Floor((cer.NotAfter - hoy).TotalDays);
                    estado = dias < 0 ? "vencida" : dias <= 30 ? "por_vencer" : "vigente";
                }
                catch { estado = "ilegible"; }
            }

            // The node may be null, in which case the run fields end up null, or "" for the
            // message.
            var vuelta = Archivos.LeerNodo(Path.Combine(dir, "estado", "ultima_vuelta.json"));
            var lockp = Path.Combine(dir, ".lock");
            // A .lock counts only if it was written less than 3 hours ago; an older lock leaves
            // the taxpayer marked as not busy.
            var ocupado = File.Exists(lockp) && DateTime.Now - File.GetLastWriteTime(lockp) < TimeSpan.FromHours(3);

            // This also covers an unreadable certificate or one whose name came back empty.
            if (nombre == "")   // si no hay e.firma, el nombre del resultados.json
                nombre = NombreDeResultados(rfc);

            resultado.Add(new Contribuyente(
                Rfc: rfc, Nombre: nombre, TieneEFirma: tieneEf, VigenteHasta: hasta, DiasRestantes: dias,
                EstadoEFirma: estado,
                UltimaVuelta: vuelta?["fin"]?.GetValue<string>(),
                CodigoUltimaVuelta: Int(vuelta?["codigo"]),
                MensajeUltimaVuelta: vuelta?["mensaje"]?.GetValue<string>() ?? "",
                Ocupado: ocupado));
        }
        return resultado;
    }

    /// <summary>
    /// A missing or non-integer "codigo" gives null instead of throwing.
    /// </summary>
    private static int? Int(System.Text.Json.Nodes.JsonNode? n)
    {
        try { return n?.GetValue<int>(); } catch { return null; }
    }

    private static string NombreDeResultados(string rfc)
    {
        var d = Archivos.LeerNodo(Path.Combine(Rutas.Datos, rfc, "resultados.json"));
        try
        {
            // "nombre" is preferred over "razon_social"; a value of the wrong type falls to the
            // catch and gives "".
            return d?["csf"]?["nombre"]?.GetValue<string>()
                ?? d?["csf"]?["razon_social"]?.GetValue<string>() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>El código de la última vuelta en una oración.</summary>
    public static string TextoCodigo(int? c) => c switch
    {
        0 => "Bien",
        10 => "Parcial: el SAT rechazó algo o un paquete falló; se reintenta en la próxima vuelta",
        15 => "Ocupado: otro proceso (o descargaSAT abierto) estaba trabajando con el RFC",
        20 => "e.firma: falta, venció o la contraseña guardada no abre la llave. Vuelve a darla de alta",
        30 => "El SAT no respondió. Se reintenta solo en la próxima vuelta",
        40 => "Datos: RFC inválido o sin carpeta",
        50 => "Error inesperado. Genera el Diagnóstico",
        null => "Sin vueltas todavía",
        _ => "Código " + c
    };
}
