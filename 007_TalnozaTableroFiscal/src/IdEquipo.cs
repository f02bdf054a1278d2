using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Talnoza.TableroFiscal;

/// <summary>Hardware del equipo leído por WMI: placa base, procesador y disco del sistema.</summary>
public sealed record HardwareEquipo(string PlacaBase, string Procesador, string Disco);

/// <summary>
/// Huella del equipo: SHA-256 de "TF-EQUIPO/1" + placa base + procesador + disco del
/// sistema (capturados por WMI), truncada a 10 bytes y escrita como
/// TF-XXXX-XXXX-XXXX-XXXX, normalizada a mayúsculas.
/// </summary>
public static class IdEquipo
{
    private static readonly Regex ReFormato = new("^TF-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}$");

    /// <summary>Valores genéricos que algunas placas devuelven como "número de serie":
    /// se tratan igual que si estuviera vacío.</summary>
    private static readonly string[] Rellenos =
        { "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM", "DEFAULT STRING", "NONE", "NOT APPLICABLE",
          "N/A", "NA", "SYSTEM SERIAL NUMBER", "BASE BOARD SERIAL NUMBER", "SERIAL NUMBER",
          "0", "00000000", "0000000000000000", "123456789", "OEM", "INVALID", "UNKNOWN", "XXXXXXXXXX" };

    public static bool FormatoValido(string? id) => id is not null && ReFormato.IsMatch(id);

    /// <summary>Mayúsculas, se colapsan espacios y se quitan puntos, espacios y nulos de los extremos.</summary>
    public static string Limpiar(string? v)
    {
        // Case and inner whitespace are normalised so small WMI formatting differences do not
        // change the hash.
        string s = Regex.Replace((v ?? "").Trim().ToUpperInvariant(), @"\s+", " ");
        s = s.Trim(' ', '.', '\0');
        // Filler values compare with their dots and spaces stripped, matching the already trimmed
        // s, so "TO BE FILLED BY O.E.M." matches too.
        return Rellenos.Any(r => r.Trim(' ', '.') == s) ? "" : s;
    }

    /// <summary>SHA-256 de "TF-EQUIPO/1\n" + placa base + "\n" + procesador + "\n" + disco,
    /// 10 bytes (truncado), Base32 y agrupado. El disco es el del sistema
    /// (letra de la carpeta donde está instalado Windows), no "el primer disco".</summary>
    public static string Calcular(HardwareEquipo hw)
    {
        // Changing the "TF-EQUIPO/1" prefix, the separators or the field order changes every
        // identifier and invalidates issued keys.
        string cadena = "TF-EQUIPO/1\n" + Limpiar(hw.PlacaBase) + "\n" + Limpiar(hw.Procesador)
                      + "\n" + Limpiar(hw.Disco);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(cadena));
        // 10 bytes is 80 bits, which makes exactly 16 Base32 characters with no padding.
        return Formatear(hash.AsSpan(0, 10));
    }

    /// <summary>Formatea 10 bytes como TF-XXXX-XXXX-XXXX-XXXX con Base32 RFC 4648
    /// (mayúsculas y sin padding).</summary>
    public static string Formatear(ReadOnlySpan<byte> diezBytes)
    {
        if (diezBytes.Length != 10) throw new ArgumentException("se esperan 10 bytes");
        string raw = Base32.Codificar(diezBytes); // 16 caracteres exactos (80 bits / 5)
        return $"TF-{raw[..4]}-{raw[4..8]}-{raw[8..12]}-{raw[12..]}";
    }

    private static string? _cache;

    /// <summary>Id del equipo (cacheada). En Windows se lee el hardware por WMI.
    /// La variable de entorno TABLERO_EQUIPO, si tiene formato válido, tiene prioridad.</summary>
    public static string Actual()
    {
        // The first result is reused for the rest of the process, so later changes to the
        // environment or hardware have no effect.
        if (_cache is not null) return _cache!;
        string? ev = Environment.GetEnvironmentVariable("TABLERO_EQUIPO");
        // An override without a valid format is ignored and the hardware is read instead.
        if (FormatoValido(ev)) return _cache = ev!;
        // Outside Windows every machine gets the same fixed identifier.
        if (!OperatingSystem.IsWindows()) return _cache = Calcular(new HardwareEquipo("PRUEBA", "PRUEBA", "PRUEBA"));
        return _cache = Calcular(LeerHardware());
    }

    /// <summary>Lee placa base, procesador y disco (el del sistema) por WMI.
    /// Si falla alguna consulta, su componente va vacío; si no se lee ninguno,
    /// se lanza una excepción.</summary>
    [SupportedOSPlatform("windows")]
    public static HardwareEquipo LeerHardware()
    {
        string placaBase = Unir(Wmi("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard",
                                     "Manufacturer", "Product", "SerialNumber"));
        string procesador = Unir(Wmi("SELECT ProcessorId, Name FROM Win32_Processor", "ProcessorId", "Name"));
        string disco = DiscoDelSistema();

        // Each component is checked after cleaning, so filler serials alone also count as
        // unreadable.
        if (Limpiar(placaBase) == "" && Limpiar(procesador) == "" && Limpiar(disco) == "")
            throw new InvalidOperationException(
                "No se pudo leer el hardware del equipo (WMI). Ejecuta el Diagnóstico y revisa " +
                "que el servicio «Instrumental de administración de Windows» esté activo.");
        return new HardwareEquipo(placaBase, procesador, disco);
    }

    /// <summary>
    /// Empty parts keep their slot, so "A||C" stays different from "A|C".
    /// </summary>
    private static string Unir(IEnumerable<string?> partes) => string.Join("|", partes.Select(Limpiar));

    [SupportedOSPlatform("windows")]
    private static IEnumerable<string?> Wmi(string consulta, params string[] props)
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(consulta);
            foreach (System.Management.ManagementBaseObject o in s.Get())
            {
                // Only the first WMI object is read; on multi-processor machines only the first
                // processor counts.
                var valores = props.Select(p => o[p]?.ToString() ?? "").ToList();
                o.Dispose();
                return valores;
            }
        }
        catch { }
        // On failure or no results, one empty string is returned per property, so Unir still keeps
        // the separators.
        return props.Select(_ => "");
    }

    [SupportedOSPlatform("windows")]
    private static string DiscoDelSistema()
    {
        try
        {
            // De la unidad del sistema a «C:».
            string sistema = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
            using var s = new System.Management.ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + sistema + "'} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (System.Management.ManagementBaseObject part in s.Get())
            using (var s2 = new System.Management.ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{part["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
            foreach (System.Management.ManagementBaseObject dd in s2.Get())
            {
                string serie = Limpiar(dd["SerialNumber"]?.ToString());
                // Without a usable serial, model and size are used instead, so identical disks of
                // the same model can produce the same value.
                return serie != "" ? serie : Limpiar(dd["Model"]?.ToString()) + "|" + Limpiar(dd["Size"]?.ToString());
            }
        }
        catch { }
        // A failure here gives an empty disk component rather than an error, and LeerHardware
        // throws only if all components are empty.
        return "";
    }
}
