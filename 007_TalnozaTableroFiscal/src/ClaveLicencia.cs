/*
 * Checks an offline licence key written as "TF1-" plus Base32 text, whose last 103 characters are
 * a 64-byte ECDSA signature over the bytes decoded from the rest. Verificar rejects malformed text
 * first, then verifies the signature with the given SPKI public key, and only after that lets
 * LeerPayload parse the payload as JSON and validate its fields. The data is then matched against
 * the machine id and the validity dates, widened by ToleranciaDias, giving one EstadoClave plus
 * the data whenever it was readable.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Verificación offline de la clave de licencia y de la tolerancia de fechas.
/// </summary>
public static class ClaveLicencia
{
    /// <summary>Tolerancia de ±3 días en las fechas de vigencia.</summary>
    public const int ToleranciaDias = 3;

    private static readonly Regex ReProducto = new("^[A-Z0-9-]+$");
    /// <summary>
    /// Same shape as the ids that IdEquipo.Formatear builds, so a key can only name a well-formed
    /// machine id.
    /// </summary>
    private static readonly Regex ReEquipo = new("^TF-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}$");
    private static readonly Regex ReFecha = new(@"^\d{4}-\d{2}-\d{2}$");
    private static readonly Regex RePedido = new(@"^\d+$");
    private const int LargoFirmaB32 = 103; // ceil(64*8/5): firma de 64 bytes en Base32 sin relleno

    /// <summary>Mayúsculas y se quita cualquier espacio: las claves se guardan en
    /// una sola línea, pero se toleran saltos de línea colados al copiar.</summary>
    public static string Normalizar(string clave)
        => new string((clave ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();

    /// <summary>Verifica firma, decodificación, equipo y vigencia de la clave, con la
    /// tolerancia de ±3 días sobre las fechas.</summary>
    public static ResultadoClave Verificar(string clave, string equipo, string llavePublicaSpkiB64, DateTime hoy)
    {
        string sin = Normalizar(clave);
        if (!sin.StartsWith("TF1-")) return new ResultadoClave(EstadoClave.Malformada, null);
        // Dashes only group the text, so they are removed before the split and the 103-character
        // signature count covers data characters only.
        sin = sin[4..].Replace("-", "");
        // At least one payload character must remain; for example, 150 characters leave 47 for the
        // payload and 103 for the signature.
        if (sin.Length <= LargoFirmaB32) return new ResultadoClave(EstadoClave.Malformada, null);

        byte[] payload, firma;
        DatosClave? datos;
        DateTime dia;
        try
        {
            payload = Base32.Decodificar(sin[..^LargoFirmaB32]);
            firma = Base32.Decodificar(sin[^LargoFirmaB32..]);
        }
        catch (FormatException)
        {
            return new ResultadoClave(EstadoClave.Malformada, null);
        }
        // Any other length cannot be the fixed-size r||s signature that VerifyData expects below.
        if (firma.Length != 64) return new ResultadoClave(EstadoClave.Malformada, null);
        // A missing key is reported as an invalid signature, because the key text itself has
        // already passed every format check.
        if (string.IsNullOrWhiteSpace(llavePublicaSpkiB64)) return new ResultadoClave(EstadoClave.FirmaInvalida, null);

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(llavePublicaSpkiB64), out _);
            // The signature covers the raw payload bytes and is checked before any JSON parsing.
            // Bad Base64 or an unusable key also counts as FirmaInvalida.
            if (!ecdsa.VerifyData(payload, firma, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return new ResultadoClave(EstadoClave.FirmaInvalida, null);
        }
        catch (CryptographicException) { return new ResultadoClave(EstadoClave.FirmaInvalida, null); }
        catch (FormatException) { return new ResultadoClave(EstadoClave.FirmaInvalida, null); }

        datos = LeerPayload(payload);
        if (datos is null) return new ResultadoClave(EstadoClave.Malformada, null);
        // The data is still returned so the caller can show which machine the key belongs to.
        if (!string.Equals(datos.Equipo, equipo, StringComparison.OrdinalIgnoreCase))
            return new ResultadoClave(EstadoClave.OtroEquipo, datos);
        dia = hoy.Date;
        // Only the date counts, not the time of day. With Desde on day D, day D-3 is still
        // accepted and D-4 is AunNoVigente; Hasta on day H is accepted through H+3.
        if (dia < datos.Desde.AddDays(-ToleranciaDias)) return new ResultadoClave(EstadoClave.AunNoVigente, datos);
        if (dia > datos.Hasta.AddDays(ToleranciaDias)) return new ResultadoClave(EstadoClave.Vencida, datos);
        return new ResultadoClave(EstadoClave.Valida, datos);
    }

    private static DatosClave? LeerPayload(byte[] payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            // A missing or non-string property becomes "", which every pattern below rejects and
            // which is not one of the allowed types.
            string S(string nombre) => r.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            string p = S("p"), e = S("e"), d = S("d"), h = S("h"), t = S("t"), n = S("n");
            if (!ReProducto.IsMatch(p) || !ReEquipo.IsMatch(e)
                || !ReFecha.IsMatch(d) || !ReFecha.IsMatch(h) || !RePedido.IsMatch(n)) return null;
            if (t != "compra" && t != "promo" && t != "renovacion") return null;
            // The pattern only checks digit shape, so an impossible date such as month 13 throws
            // here and the catch turns it into null.
            var desde = DateTime.ParseExact(d, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var hasta = DateTime.ParseExact(h, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A range that starts and ends on the same day is allowed.
            if (hasta < desde) return null;
            return new DatosClave(p, e, desde, hasta, t, n);
        }
        catch { return null; }
    }
}
