using System.Text.RegularExpressions;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Rutas de la máquina (compartidas por TODOS los usuarios): datos del equipo y el
/// almacén canónico del RFC. Y, por usuario:
///   %LOCALAPPDATA%\Talnoza\TableroFiscal\
///       config.json     ajustes del usuario
///       cola.json       trabajos de descarga (orquestador)
///       datos\          datos del usuario
///       listados\       listados generados
/// </summary>
public static class Rutas {
    /// <summary>
    /// Las rutas se calculan EN CADA USO: las variables de entorno y las carpetas especiales
    /// se leen cada vez, sin caché.
    /// </summary>
    private static string Env(string n) => Environment.GetEnvironmentVariable(n) ?? "";

    /// <summary>
    /// Each level falls back in order: the TABLERO_PROGRAMDATA variable, then the common
    /// application data folder, then a "programdata" folder under the temp path when the system
    /// returns an empty string.
    /// </summary>
    private static string ProgramData
    {
        get
        {
            string env = Env("TABLERO_PROGRAMDATA");
            if (env != "") return env;
            string real = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return real != "" ? real : Path.Combine(Path.GetTempPath(), "programdata");
        }
    }

    /// <summary>Datos de la máquina, compartidos entre usuarios.</summary>
    public static string Machine => Path.Combine(ProgramData, "talnoza", "machine");

    /// <summary>Almacén canónico del RFC, en la máquina.</summary>
    public static string Almacen => Env("TABLERO_ALMACEN") is { Length: > 0 } e ? e : Path.Combine(Machine, "rfc");

    /// <summary>Datos por MÁQUINA de la licencia.</summary>
    public static string LicenciaDir
    {
        // This path uses "Talnoza" with a capital L, while Machine uses "talnoza". On Windows
        // these are the same folder, but on a case-sensitive file system they would be two.
        get { string env = Env("TABLERO_LICENCIA_DIR"); return env is { Length: > 0 } ? env : Path.Combine(ProgramData, "Talnoza", "TableroFiscal"); }
    }

    /// <summary>
    /// This is the per-user root. It goes under local application data unless TABLERO_BASE points
    /// elsewhere, and falls back to the temp path when the folder is empty.
    /// </summary>
    public static string Base
    {
        get
        {
            string env = Env("TABLERO_BASE");
            if (env != "") return env;
            string real = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (real == "") real = Path.Combine(Path.GetTempPath(), "localappdata");
            return Path.Combine(real, "Talnoza", "TableroFiscal");
        }
    }

    /// <summary>
    /// TABLERO_RAIZ overrides this root. Otherwise it is a folder under Documents, or under the
    /// temp path if Documents can't be found.
    /// </summary>
    public static string RaizPredeterminada
    {
        get
        {
            string env = Env("TABLERO_RAIZ");
            if (env != "") return env;
            string real = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (real == "") real = Path.Combine(Path.GetTempPath(), "documentos");
            return Path.Combine(real, "Mis CFDIs [SAT México]");
        }
    }

    /// <summary>
    /// Unlike the other roots, no environment variable overrides this one.
    /// </summary>
    public static string CarpetaReportesPredeterminada
    {
        get
        {
            string real = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (real == "") real = Path.Combine(Path.GetTempPath(), "documentos");
            return Path.Combine(real, "Tablero Fiscal", "Reportes");
        }
    }

    /// <summary>Datos del usuario.</summary>
    public static string Datos => Path.Combine(Base, "datos");
    public static string Listados => Path.Combine(Base, "listados");
    public static string Config => Path.Combine(Base, "config.json");
    public static string Cola => Path.Combine(Base, "cola.json");
    public static string BitacoraOrquestador => Path.Combine(Base, "orquestador.log");

    /// <summary>
    /// The RFC is upper-cased so that "abc…" and "ABC…" map to the same folder. The RFC itself is
    /// not checked, so callers should validate it with EsRfc first.
    /// </summary>
    public static string Analisis(string rfc) => Path.Combine(Datos, rfc.ToUpperInvariant(), "analisis");

    /// <summary>
    /// Ruta candidata segura: «raiz» + partes, y SÓLO si queda DENTRO de «raiz» (si no,
    /// null).
    /// </summary>
    public static string? Dentro(string raiz, params string[] partes)
    {
        // Both paths are made full before comparing, so ".." segments in the parts are resolved.
        // For example, raiz "C:\r" with part "..\x" gives "C:\x", which returns null.
        string b = Path.GetFullPath(raiz);
        string c = Path.GetFullPath(Path.Combine(new[] { b }.Concat(partes).ToArray()));
        // The trailing separator stops a sibling such as "C:\rfc2" from counting as inside
        // "C:\rfc". The comparison ignores case to match Windows paths.
        string dirBase = b.EndsWith(Path.DirectorySeparatorChar) ? b : b + Path.DirectorySeparatorChar;
        return c.Equals(b, StringComparison.OrdinalIgnoreCase) || c.StartsWith(dirBase, StringComparison.OrdinalIgnoreCase) ? c : null;
    }

    /// <summary>
    /// The regex allows 3 or 4 letters (Ñ and &amp; included), then 6 digits, then 3 alphanumerics.
    /// That is 12 or 13 characters in total, and only upper case matches.
    /// </summary>
    public static bool EsRfc(string? s) => !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"^[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}$");
}
