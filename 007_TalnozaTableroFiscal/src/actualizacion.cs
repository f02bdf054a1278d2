/*
 * Checks for newer versions through a notice signed with ECDSA P-256, and only reports what it
 * finds. RevisarAsync reuses the cached state when possible. Otherwise it fetches the notice,
 * validates it with Verificar, compares versions with EsMayor and saves a new state. Verificar
 * rebuilds the signed bytes by cutting off the trailing signature field, so the notice must keep
 * exactly that layout.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Aviso de versión nueva, firmado con ECDSA P-256. Solo se verifica y se avisa.
/// </summary>
public sealed record AvisoActualizacion(string Version, string Fecha, string Sha256, string Url, string Notas);

/// <summary>
/// Saved result of the last check. Nueva stays null when no newer signed notice was found, and
/// Error holds the last failure text.
/// </summary>
public sealed class EstadoActualizacion
{
    public AvisoActualizacion? Nueva { get; set; }
    public string Revisado { get; set; } = "";
    public string VersionActual { get; set; } = "";
    public string Error { get; set; } = "";
}

public static class Actualizacion
{
    /// <summary>
    /// A notice whose url lacks this prefix is rejected even when its signature is valid.
    /// </summary>
    public const string PrefijoUrl = "https://descargas.example/";

    /// <summary>Verifica el aviso: JSON que termina en <c>,"firma":"…"}</c>, firma
    /// ECDSA IEEE-P1363 sobre el documento sin ese campo. Devuelve null si algo
    /// no cuadra.</summary>
    public static AvisoActualizacion? Verificar(byte[] archivo, string llavePublicaSpkiB64)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(llavePublicaSpkiB64)) return null;
            var json = archivo.AsSpan();
            // A leading UTF-8 byte order mark and any trailing whitespace are stripped so that the
            // closing "}" sits at the very end.
            if (json.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) json = json[3..];
            while (json is [.., (byte)'\r' or (byte)'\n' or (byte)' ' or (byte)'\t'])
                json = json[..^1];
            ReadOnlySpan<byte> marca = ",\"firma\":\""u8;
            if (!json.EndsWith("\"}"u8)) return null;
            var ifa = json.LastIndexOf(marca);
            if (ifa < 0) return null;
            var firma = Convert.FromBase64String(Encoding.ASCII.GetString(json[(ifa + marca.Length)..^2]));
            // A P-256 signature in IEEE P1363 form is r and s of 32 bytes each, so any other
            // length is rejected before verification.
            if (firma.Length != 64) return null;

            // The signed content is everything before the signature field with a closing brace put
            // back, for example {"version":"1.2",…,"notas":"x"}.
            var firmado = new byte[ifa + 1];
            json[..ifa].CopyTo(firmado);
            firmado[ifa] = (byte)'}';
            if (!firmado.AsSpan().StartsWith("{\"version\":\""u8)) return null;

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(llavePublicaSpkiB64), out _);
            if (!ecdsa.VerifyData(firmado, firma,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;

            // Only the verified bytes are parsed, so every returned field comes from signed
            // content, and each of the five must be a string.
            using var doc = JsonDocument.Parse(firmado);
            var raiz = doc.RootElement;
            var campos = new Dictionary<string, string>();
            foreach (var nombre in new[] { "version", "fecha", "sha256", "url", "notas" })
            {
                if (!raiz.TryGetProperty(nombre, out var valor)
                    || valor.ValueKind != JsonValueKind.String) return null;
                campos[nombre] = valor.GetString()!;
            }
            if (!campos["url"].StartsWith(PrefijoUrl, StringComparison.Ordinal)) return null;
            return new AvisoActualizacion(campos["version"], campos["fecha"], campos["sha256"],
                campos["url"], campos["notas"]);
        }
        catch { return null; }
    }

    /// <summary>Versión de conveniencia para someter el borde en pruebas.</summary>
    public static AvisoActualizacion? Verificar(string json, string llave)
        => Verificar(System.Text.Encoding.UTF8.GetBytes(json), llave);

    /// <summary>¿Es <paramref name="nueva"/> mayor que <paramref name="actual"/>?
    /// Compara hasta cuatro segmentos.</summary>
    public static bool EsMayor(string nueva, string actual)
    {
        // Normalizar antes de comparar: Version conserva -1 en los componentes ausentes.
        System.Version N(System.Version v) => new(v.Major, Math.Max(v.Minor, 0),
            Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        // If either string fails to parse, the result is false. Missing components count as zero,
        // so 1.2 equals 1.2.0.0.
        var n = Parsear(nueva); var a = Parsear(actual);
        return n is not null && a is not null && N(n) > N(a);
    }

    internal static System.Version? Parsear(string s)
    {
        s = (s ?? "").Trim().TrimStart('v', 'V');
        var corte = s.IndexOfAny(['-', '+', ' ']);
        if (corte >= 0) s = s.Substring(0, corte);
        // Version.TryParse needs at least two parts, so a bare major version gets ".0" appended;
        // for example, "v2-beta" becomes "2" and then "2.0".
        return Version.TryParse(s.Contains('.') ? s : s + ".0", out var v) ? v : null;
    }

    private static string ArchivoEstado => Path.Combine(Rutas.Base, "actualizacion.json");

    public static EstadoActualizacion? Leer() => Archivos.LeerJson<EstadoActualizacion>(ArchivoEstado);

    /// <summary>Revisa a lo sumo una vez cada 20 horas, salvo con
    /// <paramref name="forzar"/> o al cambiar la versión instalada. Un aviso sin
    /// firma válida se ignora.</summary>
    public static async Task<EstadoActualizacion> RevisarAsync(
        Config cfg, HttpClient http, bool forzar = false,
        string? llave = null,
        CancellationToken ct = default)
    {
        var est = Leer() ?? new EstadoActualizacion();
        var actual = Licencia.Version;
        // The cache is reused without network access when the last check was under 20 hours ago
        // for the same installed version; for example, a check 10 hours ago keeps its result.
        if (!forzar && Archivos.Fecha(est.Revisado) is { } vista
            && DateTime.Now - vista < TimeSpan.FromHours(20) && est.VersionActual == actual)
            return est;
        est = new EstadoActualizacion { Revisado = Archivos.Ahora(), VersionActual = actual };
        try
        {
            var aviso = Verificar(await http.GetByteArrayAsync(cfg.Urls.Actualizacion, ct),
                llave ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiz3K5h5le9kPNHVHE55S1NshW1GfZ8ox6vafqcHHL7goTnLwiEuKp70Q+5qu0gkGZONZO/PzEktvknsLlT/Vxg==");
            if (aviso is null)
                est.Error = "El aviso de actualización no tiene una firma válida; se ignora.";
            else if (EsMayor(aviso.Version, actual))
                est.Nueva = aviso;
        }
        catch (Exception ex)
        {
            est.Error = "Sin conexión al aviso de actualización (" + ex.GetType().Name + ").";
        }
        // The state is saved even after a failure, so the 20-hour wait also applies after errors.
        // A failed write is ignored and the state is still returned.
        try { Archivos.EscribirJson(ArchivoEstado, est); } catch { }
        return est;
    }
}
