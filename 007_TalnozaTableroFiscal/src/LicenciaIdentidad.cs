using System.Net.Http;
using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>
/// The numeric values are explicit and should be kept as they are.
/// </summary>
public enum EstadoClave {
    Valida = 0,
    Malformada = 1,
    FirmaInvalida = 2,
    OtroEquipo = 3,
    AunNoVigente = 4,
    Vencida = 5,
}

/// <summary>
/// Llave pública del licenciamiento, embebida en el ejecutable.
/// </summary>
public static class LlavePublica {
    /// <summary>
    /// This is a Base64-encoded SubjectPublicKeyInfo for an EC key, used to check licence
    /// signatures.
    /// </summary>
    public const string SpkiB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiz3K5h5le9kPNHVHE55S1NshW1GfZ8ox6vafqcHHL7goTnLwiEuKp70Q+5qu0gkGZONZO/PzEktvknsLlT/Vxg==";
}
