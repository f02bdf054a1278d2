namespace Talnoza.TableroFiscal;

/// <summary>Estado de licencia resuelto para el equipo.</summary>
public sealed record EstadoLicencia(
    string Modo, bool Permitido, string Equipo, string? Hasta, int? DiasRestantes, bool AvisoRenovacion,
    string Mensaje, string? Tipo = null, string? Error = null, string? Origen = null);

/// <summary>
/// Datos del periodo de prueba.
/// </summary>
public sealed class DatosPrueba
{
    public bool Registrada { get; set; }
    public string Equipo { get; set; } = "";
    /// <summary>
    /// Inicio and UltimoVisto are stored as text; their format is not enforced here.
    /// </summary>
    public string Inicio { get; set; } = "";
    public string UltimoVisto { get; set; } = "";
    public string Version { get; set; } = "";
}
