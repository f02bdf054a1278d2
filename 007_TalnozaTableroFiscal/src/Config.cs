using System.Security.Cryptography;
using System.Text;

namespace Talnoza.TableroFiscal;

// =========================================================================
// CONFIG - config.json en la carpeta de datos
//
// La fuente del endpoint es la URL del portal donde el cliente genera su
// licencia; la extension (.dkl) se agrega al nombre del servicio.
// La raiz del portal cambia entre ambientes; las aplicaciones no se recompilan.
//
// La contrasena SMTP se guarda PROTEGIDA con DPAPI del USUARIO actual
// (Smtp.ContrasenaDpapi); el archivo de config jamas almacena la contrasena
// en claro.
// =========================================================================
public sealed class ConfigSmtp
{
    public string Servidor { get; set; } = "";
    public int    Puerto   { get; set; } = 587;
    public string Seguridad { get; set; } = "starttls";     // starttls | ssl | ninguna
    public string Usuario  { get; set; } = "";
    public string ContrasenaDpapi { get; set; } = "";       // CurrentUser -> Base64
    public string Remitente       { get; set; } = "";
    public string NombreRemitente { get; set; } = "";
}

public sealed class ConfigUrls
{
    public string Licencias { get; set; } = "https://portal.tablero.example/tablero/v1/";
    public string Extension { get; set; } = ".dkl";
    public string Actualizacion { get; set; } = "https://assets.tablero.example/installer/tablerofiscal.json";
    // los atajos: una URL por destino
    public string Nube            { get; set; } = "https://go.tablero.example/tf-nube";
    public string CfdiExplorer    { get; set; } = "https://go.tablero.example/tf-cfdi-explorer";
    public string Ventas          { get; set; } = "https://go.tablero.example/tf-ventas";
    public string Nia             { get; set; } = "https://go.tablero.example/tf-nia";
    public string PortalCasos     { get; set; } = "https://go.tablero.example/tf-caso-factura";
}

// Una cuenta de correo con la que se respaldan los XML recibidos (v1.0.17).
// La contraseña va protegida con DPAPI de ESTA MÁQUINA: la comparte el equipo
// entero, no solo el usuario que la capturó
public sealed class ConfigImap
{
    /// <summary>
    /// A new 8-hex-character id is made on construction. A value read from the file replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Servidor { get; set; } = "";
    public int Puerto { get; set; } = 993;
    public bool Ssl { get; set; } = true;
    public string Usuario { get; set; } = "";
    public string ContrasenaDpapi { get; set; } = "";   // DataProtectionScope.LocalMachine
    public string Carpeta { get; set; } = "INBOX";
    public bool Activa { get; set; } = true;
}

// La marca que se escribe en el encabezado de los avisos por correo
public sealed class ConfigMarca
{
    public string Nombre { get; set; } = "";
    public string Logo   { get; set; } = "";
}

public sealed class Config
{
    public int    Version { get; set; } = 1;
    public string CarpetaReportes { get; set; } = "";
    // raiz del almacen. Vacio = predeterminado
    public string Raiz { get; set; } = "";
    public string DescargaSat { get; set; } = "";
    // descargas simultáneas, entre 1 y 3
    public int MaxParalelo { get; set; } = 3;

    public ConfigSmtp Smtp { get; set; } = new();
    public ConfigUrls Urls { get; set; } = new();
    public ConfigMarca Marca { get; set; } = new();
    // sin distinguir mayúsculas en la llave
    public Dictionary<string, string> Destinatarios { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    // cuántos ejercicios de historial: 2, 3 o 6
    public int HistorialEjercicios { get; set; } = 6;
    // por omisión SÍ se descargan los XML de Retenciones
    public bool DescargarRetenciones { get; set; } = true;

    // la lista de categorias; se puede editar
    public List<string> Categorias { get; set; } = [..Notas.CategoriasPredeterminadas];

    // cuentas de correo por IMAP, cada una con su contraseña protegida
    public List<ConfigImap> CuentasImap { get; set; } = [];

    // las columnas activas del Visor, por KEY, en su orden
    // de izquierda a derecha. Vacío = las visibles por defecto
    public List<string> ColumnasVisor { get; set; } = [];
    public bool MostrarPromociones { get; set; } = true;

    public bool BienvenidaVista { get; set; }
    public int MaxEstatusDiario { get; set; }


    // La raiz que de verdad se usa: la guardada o
    // la predeterminada
    public string RaizEfectiva => string.IsNullOrWhiteSpace(Raiz) ? Rutas.RaizPredeterminada : Raiz;
    // Dónde caen los reportes: el override guardado, o el default.
    public string CarpetaReportesEfectiva => string.IsNullOrWhiteSpace(CarpetaReportes) ? Rutas.CarpetaReportesPredeterminada : CarpetaReportes;

    // La URL de un servicio: la raiz del portal, el nombre y la extension
    // fija en Urls.Extension
    public string UrlServicio(string nombre) =>
        (Urls.Licencias.EndsWith('/') ? Urls.Licencias : Urls.Licencias + "/") + nombre + Urls.Extension;

    private static readonly object _lock = new();

    public static Config Cargar()
    {
        // The lock serializes loads and saves within this process only.
        lock (_lock)
        {
            var c = Archivos.LeerJson<Config>(Rutas.Config) ?? new Config();
            // Rebuilt so the keys stay case-insensitive after reading from the file, and so a null
            // from the file becomes an empty dictionary.
            c.Destinatarios = new Dictionary<string, string>(c.Destinatarios ?? [], StringComparer.OrdinalIgnoreCase);
            c.Smtp ??= new ConfigSmtp();
            c.Urls ??= new ConfigUrls();
            c.Marca ??= new ConfigMarca();
            c.Categorias ??= [..Notas.CategoriasPredeterminadas];
            // An empty saved list is also reset to the defaults, so the category list is never
            // empty.
            if (c.Categorias.Count == 0) c.Categorias = [..Notas.CategoriasPredeterminadas];
            c.CuentasImap ??= [];
            // [] = las columnas por defecto
            c.ColumnasVisor ??= [];
            // solo se admiten 2, 3 o 6 ejercicios
            if (c.HistorialEjercicios is not (2 or 3 or 6)) c.HistorialEjercicios = 6;
            // Out-of-range values fall back to the upper limit of 3 rather than being clamped to
            // the nearest bound.
            if (c.MaxParalelo is < 1 or > 3) c.MaxParalelo = 3;
            return c;
        }
    }

    public void Guardar()
    {
        lock (_lock) Archivos.EscribirJson(Rutas.Config, this);
    }

    /// <summary>
    /// The SMTP and IMAP values use different entropy. A value protected by one pair of methods
    /// cannot be unprotected by the other pair.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Talnoza.TableroFiscal.smtp");
    private static readonly byte[] EntropiaImap = Encoding.UTF8.GetBytes("Talnoza.TableroFiscal.imap");

    public static string Proteger(string claro)
    {
        // An empty password stays empty and is never passed to DPAPI, so "" round-trips unchanged.
        if (string.IsNullOrEmpty(claro)) return "";
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI solo existe en Windows");
        // Only the same Windows user can unprotect this value. Another account fails in Unprotect.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(claro), Entropia, DataProtectionScope.CurrentUser));
    }

    // La contraseña IMAP es del EQUIPO: queda disponible para todos sus usuarios
    public static string ProtegerEquipo(string claro)
    {
        if (string.IsNullOrEmpty(claro)) return "";
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI solo existe en Windows");
        // Any process on this machine can unprotect this value, and moving the config to another
        // machine makes it unreadable.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(claro), EntropiaImap, DataProtectionScope.LocalMachine));
    }

    public static string DesprotegerEquipo(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return "";
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI solo existe en Windows");
        // Text that is not valid Base64, or was protected elsewhere, throws. Callers must handle
        // the exception.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), EntropiaImap, DataProtectionScope.LocalMachine));
    }

    public static string? Desproteger(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return "";
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI solo existe en Windows");
        // Exceptions from Base64 or DPAPI are not caught here. The method never returns null
        // despite its nullable signature.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), Entropia, DataProtectionScope.CurrentUser));
    }
}
