/*
 * Decides whether the dashboard may run on this machine and keeps the files that decision needs.
 * Revisar tries a current CFDI Explorer license first, then keys from licencia.clave, then a
 * per-machine trial in prueba.json, and returns an EstadoLicencia with mode, end date, days left
 * and messages. Both files live in the two folders from Carpetas: reads merge keys or pick the
 * earliest trial, and writes go to the first folder that accepts them. Activar stores a checked
 * key, and the async methods call the remote service to register the trial, fetch a paid order's
 * key and cache the price.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Talnoza.TableroFiscal;

/// <summary>Licencia del Tablero Fiscal.</summary>
/// <remarks>
/// Si el equipo tiene vigente la licencia de CFDI Explorer, el Tablero Fiscal ya está incluido.
/// Si no, se usan las claves propias (licencia.clave) o la prueba gratuita del equipo.
/// </remarks>
public static class Licencia
{
    /// <summary>
    /// Trial length, counted inclusively from the start day.
    /// </summary>
    public const int DiasPrueba = 15;
    /// <summary>
    /// A key-based license raises the renewal warning once this many days or fewer remain.
    /// </summary>
    public const int DiasAviso = 15;

    /// <summary>
    /// Last price response and its fetch time, shared by all PrecioAsync calls and reused for one
    /// hour.
    /// </summary>
    private static JsonNode _precio;
    private static DateTime _precioCuando;

    /// <summary>Versión del Tablero Fiscal (último componente ignorado).</summary>
    public static string Version => typeof(Licencia).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private static string ArchivoClaves(string dir) => Path.Combine(dir, "licencia.clave");

    private static string ArchivoPrueba(string dir) => Path.Combine(dir, "prueba.json");

    /// <summary>
    /// The first folder is preferred for writes; LeerPrueba keeps its record when two trials share
    /// the same start.
    /// </summary>
    private static IEnumerable<string> Carpetas()
    {
        yield return Rutas.LicenciaDir;
        yield return Path.Combine(Rutas.Base, "licencia");
    }

    /// <summary>
    /// Each optional argument replaces a default (clock, machine id, verification value, CFDI
    /// Explorer check), so callers can fix them.
    /// </summary>
    public static EstadoLicencia Revisar(DateTime? ahora = null, string equipo = null, string llave = null, Func<InfoCfdiExplorer> cfdiExplorer = null)
    {
        var hoy = ahora ?? DateTime.Now;
        llave ??= "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiz3K5h5le9kPNHVHE55S1NshW1GfZ8ox6vafqcHHL7goTnLwiEuKp70Q+5qu0gkGZONZO/PzEktvknsLlT/Vxg==";

        string eq;
        try
        {
            eq = equipo ?? IdEquipo.Actual();
        }
        catch (Exception ex)
        {
            // Without a machine id nothing can be verified, so the result is expired with an empty
            // id and the exception text.
            return new EstadoLicencia("vencida", false, "", null, null, false, "No se pudo calcular el id del equipo.", null, ex.Message, null);
        }

        var obtenerCfdi = cfdiExplorer ?? (() => LicenciaCfdiExplorer.Revisar(null, null, null));
        var cfdi = obtenerCfdi();
        if (cfdi.Vigente)
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(cfdi.Producto))
                partes.Add(cfdi.Producto);
            if (!string.IsNullOrWhiteSpace(cfdi.Cliente))
                partes.Add("a nombre de " + cfdi.Cliente);
            if (!string.IsNullOrWhiteSpace(cfdi.Expiracion))
                partes.Add("vigente hasta " + cfdi.Expiracion);
            return new EstadoLicencia("cfdiexplorer", true, eq, cfdi.Expiracion, null, false,
                "Incluido en tu licencia de CFDI Explorer.", null, null,
                "Licencia de CFDI Explorer de este equipo"
                + (partes.Count > 0 ? " (" + string.Join(", ", partes) + ")" : "")
                + ": " + Path.Combine(Rutas.Machine, LicenciaCfdiExplorer.ApplicationId + ".lic")
                + ". No necesitas comprar el Tablero Fiscal por separado.");
        }

        // Every stored key is checked against this machine id and today's date.
        var resultados = LeerClaves().Select(c => ClaveLicencia.Verificar(c, eq, llave, hoy)).ToList();
        var validas = resultados.Where(r => r.Ok).ToList();
        var futuras = resultados.Where(r => r.Estado == EstadoClave.AunNoVigente).ToList();
        if (validas.Count > 0)
        {
            // Keys not yet in force count toward the end date, so a renewal stored early extends
            // it; the reported Tipo and Pedido come only from currently valid keys.
            var hasta = validas.Concat(futuras).Max(r => r.Datos.Hasta);
            var datos = validas.OrderByDescending(r => r.Datos.Hasta).First().Datos;
            // Inclusive count: today 10 Jun and end 12 Jun give 2 + 1 = 3 days.
            int dias = (int)(hasta.Date - hoy.Date).TotalDays + 1;
            // No warning when a future key is already queued to take over.
            bool avisar = futuras.Count == 0 && dias <= DiasAviso;
            return new EstadoLicencia("clave", true, eq, hasta.ToString("yyyy-MM-dd"), Math.Max(dias, 0), avisar,
                avisar ? $"Tu licencia vence el {hasta:dd/MM/yyyy}. Renueva para no perder el acceso." : $"Licencia vigente hasta el {hasta:dd/MM/yyyy}.",
                datos.Tipo, null, "Clave propia del Tablero Fiscal (licencia.clave), pedido " + datos.Pedido);
        }

        // Any expired key blocks the trial, both starting a new one and continuing one within its
        // days.
        bool vencida = resultados.Any(r => r.Estado == EstadoClave.Vencida);
        var prueba = LeerPrueba();
        // A trial record that is missing or belongs to another machine id is replaced by a new
        // trial starting now, unless an expired key exists.
        if (prueba == null || !string.Equals(prueba.Equipo, eq, StringComparison.OrdinalIgnoreCase))
        {
            if (vencida)
                return new EstadoLicencia("vencida", false, eq, null, 0, false, "Tu licencia del Tablero Fiscal venció. Renuévala para seguir usándolo.", null, null, null);
            prueba = new DatosPrueba
            {
                Equipo = eq,
                Inicio = hoy.ToString("yyyy-MM-ddTHH:mm:ss"),
                UltimoVisto = hoy.ToString("yyyy-MM-ddTHH:mm:ss"),
                Version = Version
            };
            GuardarPrueba(prueba);
        }

        var inicio = Archivos.Fecha(prueba.Inicio) ?? hoy;
        var visto = Archivos.Fecha(prueba.UltimoVisto) ?? hoy;
        // Time never goes backwards: if the clock is earlier than the last seen moment, that
        // moment is used, so moving the clock back does not add days.
        var actual = hoy < visto ? visto : hoy;
        // The record is rewritten only when time has moved more than 30 minutes past the stored
        // value.
        if (actual > visto.AddMinutes(30))
        {
            prueba.UltimoVisto = actual.ToString("yyyy-MM-ddTHH:mm:ss");
            GuardarPrueba(prueba);
        }

        // Start 1 Mar gives fin 15 Mar; on 15 Mar quedan is 1 (last day), on 16 Mar it is 0 and
        // the trial ends.
        var fin = inicio.Date.AddDays(DiasPrueba - 1);
        int quedan = (int)(fin - actual.Date).TotalDays + 1;
        if (quedan > 0 && !vencida)
        {
            return new EstadoLicencia("prueba", true, eq, fin.ToString("yyyy-MM-dd"), quedan, true,
                quedan == 1 ? "Hoy es el último día de tu prueba." : $"Prueba gratuita: te quedan {quedan} días.",
                null, null, "Prueba de 15 días de este equipo (empezó el " + inicio.ToString("dd/MM/yyyy") + ")");
        }

        return new EstadoLicencia("vencida", false, eq, fin.ToString("yyyy-MM-dd"), 0, false,
            vencida ? "Tu licencia del Tablero Fiscal venció. Renuévala para seguir usándolo." : "Terminó tu prueba de 15 días. Compra tu licencia para seguir usando el Tablero Fiscal; tus archivos siguen en el equipo.",
            null, null, null);
    }

    /// <summary>
    /// Keys are normalized, kept only with the TF1- prefix, deduplicated in order of first
    /// appearance; unreadable files are skipped silently.
    /// </summary>
    public static List<string> LeerClaves()
    {
        var claves = new List<string>();
        foreach (var dir in Carpetas())
        {
            try
            {
                var archivo = ArchivoClaves(dir);
                if (!File.Exists(archivo))
                    continue;
                foreach (var linea in File.ReadAllLines(archivo))
                {
                    var clave = ClaveLicencia.Normalizar(linea);
                    if (clave.StartsWith("TF1-") && !claves.Contains(clave))
                        claves.Add(clave);
                }
            }
            catch
            {
            }
        }
        return claves;
    }

    /// <summary>
    /// Unlike Revisar, a failure computing the machine id propagates to the caller here.
    /// </summary>
    public static ResultadoClave Activar(string clave, DateTime? ahora = null, string equipo = null, string llave = null)
    {
        var hoy = ahora ?? DateTime.Now;
        string eq = equipo ?? IdEquipo.Actual();
        llave ??= "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiz3K5h5le9kPNHVHE55S1NshW1GfZ8ox6vafqcHHL7goTnLwiEuKp70Q+5qu0gkGZONZO/PzEktvknsLlT/Vxg==";

        string c = ClaveLicencia.Normalizar(clave);
        var resultado = ClaveLicencia.Verificar(c, eq, llave, hoy);
        // A key not yet in force is accepted and stored; any other failure is returned without
        // writing.
        if (!resultado.Ok && resultado.Estado != EstadoClave.AunNoVigente)
            return resultado;

        // The rewritten file keeps other keys that are valid or not yet in force, drops expired or
        // invalid ones, and puts the new key last.
        var claves = LeerClaves()
            .Where(x => x != c)
            .Where(x =>
            {
                var estado = ClaveLicencia.Verificar(x, eq, llave, hoy).Estado;
                return estado == EstadoClave.Valida || estado == EstadoClave.AunNoVigente;
            })
            .Append(c)
            .ToList();

        Exception ultimo = null;
        // The whole list goes to the first folder that can be written; IOException with the last
        // error is thrown only if every folder fails.
        foreach (var dir in Carpetas())
        {
            try
            {
                Archivos.EscribirTexto(ArchivoClaves(dir), string.Join("\r\n", claves) + "\r\n");
                return resultado;
            }
            catch (Exception ex)
            {
                ultimo = ex;
            }
        }
        throw new IOException("No se pudo guardar la licencia: " + ultimo?.Message);
    }

    /// <summary>
    /// Among readable records the earliest Inicio wins; an unparsable Inicio counts as
    /// DateTime.MaxValue, so it loses to any dated record.
    /// </summary>
    public static DatosPrueba LeerPrueba()
    {
        DatosPrueba mejor = null;
        foreach (var dir in Carpetas())
        {
            var p = Archivos.LeerJson<DatosPrueba>(ArchivoPrueba(dir));
            if (p == null)
                continue;
            if (mejor != null)
            {
                var inicio = Archivos.Fecha(p.Inicio) ?? DateTime.MaxValue;
                var inicioMejor = Archivos.Fecha(mejor.Inicio) ?? DateTime.MaxValue;
                if (!(inicio < inicioMejor))
                    continue;
            }
            mejor = p;
        }
        return mejor;
    }

    /// <summary>
    /// Write failures in every folder are swallowed, so the trial may stay unsaved and be recreated
    /// on the next check.
    /// </summary>
    private static void GuardarPrueba(DatosPrueba p)
    {
        foreach (var dir in Carpetas())
        {
            try
            {
                Archivos.EscribirJson(ArchivoPrueba(dir), p);
                return;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Any failure is ignored and Registrada stays false, so the next call retries.
    /// </summary>
    public static async Task RegistrarPruebaAsync(Config cfg, HttpClient http, CancellationToken ct = default)
    {
        var p = LeerPrueba();
        if (p == null || p.Registrada)
            return;
        try
        {
            using var resp = await http.PostAsJsonAsync(cfg.UrlServicio("prueba"), new { equipo = p.Equipo, version = Version }, ct);
            var j = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (j == null || j["ok"]?.GetValue<int>() != 1)
                return;
            var remoto = Archivos.Fecha(j["inicio"]?.GetValue<string>());
            var local = Archivos.Fecha(p.Inicio);
            // A server start earlier than the local one replaces it, which can shorten the
            // remaining trial; a later one is ignored.
            if (remoto.HasValue && (!local.HasValue || remoto.Value < local.Value))
                p.Inicio = remoto.Value.ToString("yyyy-MM-ddTHH:mm:ss");
            p.Registrada = true;
            GuardarPrueba(p);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns a key only when ok is 1 and estado is "pagado"; network and parse errors are not
    /// caught and reach the caller.
    /// </summary>
    public static async Task<string> ClaveDePedidoAsync(Config cfg, HttpClient http, string pedido, string equipo, CancellationToken ct = default)
    {
        string url = cfg.UrlServicio("pedido-estado") + "?pedido=" + Uri.EscapeDataString(pedido) + "&equipo=" + Uri.EscapeDataString(equipo);
        var j = JsonNode.Parse(await http.GetStringAsync(url, ct));
        if (j?["ok"]?.GetValue<int>() != 1 || j["estado"]?.GetValue<string>() != "pagado")
            return null;
        return j["clave"]?.GetValue<string>();
    }

    public static async Task<JsonNode> PrecioAsync(Config cfg, HttpClient http, string equipo, CancellationToken ct = default)
    {
        // Callers get a deep copy, so changing the returned node cannot alter the cached one.
        if (_precio != null && DateTime.Now - _precioCuando < TimeSpan.FromHours(1))
            return _precio.DeepClone();
        try
        {
            string url = cfg.UrlServicio("precio") + "?equipo=" + Uri.EscapeDataString(equipo) + "&v=" + Uri.EscapeDataString(Version);
            var j = JsonNode.Parse(await http.GetStringAsync(url, ct));
            // Comparing through ToString accepts ok as either the number 1 or the string "1"; a
            // rejected or failed response leaves the cache unchanged.
            if (j?["ok"]?.ToString() != "1")
                return null;
            _precio = j;
            _precioCuando = DateTime.Now;
            return j.DeepClone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same query shape as the price request: machine id plus the three-part version.
    /// </summary>
    public static string UrlComprar(Config cfg, string equipo) =>
        cfg.UrlServicio("comprar") + "?equipo=" + Uri.EscapeDataString(equipo) + "&v=" + Uri.EscapeDataString(Version);
}

/// <summary>
/// Result of the CFDI Explorer check; Revisar reads Vigente, Producto, Cliente and Expiracion, and
/// Mensaje is not used here.
/// </summary>
public sealed record InfoCfdiExplorer(bool Vigente, string Mensaje, string Expiracion = null, string Cliente = null, string Producto = null);
