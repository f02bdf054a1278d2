using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Cosas para leer y escribir archivos sin pisarse cuando hay varias aplicaciones a la vez.
///
/// Dos problemas que arregla:
///  - Escribir el archivo entero de un jalón. Si se va la luz a la mitad, el archivo
///    queda cortado y nadie lo vuelve a poder leer. Ahora se escribe a un temporal y
///    después se cambia de nombre, que es algo que sí es de un jalón.
///  - Leerlo mientras otra aplicación lo está escribiendo. Sin acceso compartido,
///    Windows no lo deja abrir. Ahora se lee con acceso compartido.
///
/// Con esto se puede abrir descargaSAT, la aplicación del escritorio y el Tablero a la
/// vez sobre los mismos archivos.
/// </summary>
public static class Archivos
{
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static void EscribirTexto(string ruta, string texto)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(ruta))!;
        Directory.CreateDirectory(dir);
        // The temp file sits in the same folder, so the Move is a rename on the same volume. The
        // process id and random suffix keep concurrent writers off each other's temp files.
        var tmp = Path.Combine(dir, "." + Path.GetFileName(ruta) + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        // UTF-8 is written without a BOM.
        File.WriteAllText(tmp, texto, new System.Text.UTF8Encoding(false));
        File.Move(tmp, ruta, overwrite: true);   // el cambio de nombre completo casi no se interrumpe
    }

    public static void EscribirJson<T>(string ruta, T obj) => EscribirTexto(ruta, JsonSerializer.Serialize(obj, Json));

    public static void EscribirBytes(string ruta, byte[] datos)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(ruta))!;
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, "." + Path.GetFileName(ruta) + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        File.WriteAllBytes(tmp, datos);
        File.Move(tmp, ruta, overwrite: true);
    }

    /// <summary>
    /// Returns null on a missing file, bad JSON or any read error. Callers cannot tell these cases
    /// apart.
    /// </summary>
    public static T? LeerJson<T>(string ruta) where T : class
    {
        try
        {
            if (!File.Exists(ruta)) return null;
            var texto = LeerCompartido(ruta);
            return JsonSerializer.Deserialize<T>(texto, Json);
        }
        catch { return null; }
    }

    /// <summary>Como LeerJson, pero sin amarrarse a un tipo: para archivos cuya
    /// forma cambia según venga del SAT (los resultados, por ejemplo).</summary>
    public static JsonNode? LeerNodo(string ruta)
    {
        try
        {
            return File.Exists(ruta) ? JsonNode.Parse(LeerCompartido(ruta)) : null;
        }
        catch { return null; }
    }

    public static string LeerCompartido(string ruta)
    {
        // Sharing ReadWrite and Delete lets another process keep writing, or rename over the file,
        // while this read is open.
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Últimas líneas de un archivo que otra aplicación está escribiendo a la vez
    /// (la bitácora, por ejemplo) sin trabarlo.
    /// </summary>
    public static List<string> Cola(string ruta, int maxLineas, long maxBytes = 2 * 1024 * 1024)
    {
        var lista = new List<string>();
        if (!File.Exists(ruta)) return lista;
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Only the last maxBytes are read. With the 2 MB default, a 5 MB file is read from byte
        // 3,145,728.
        var inicio = Math.Max(0, fs.Length - maxBytes);
        fs.Seek(inicio, SeekOrigin.Begin);
        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
        var txt = sr.ReadToEnd();
        var partes = txt.Split('\n');
        for (int i = inicio > 0 ? 1 : 0; i < partes.Length; i++)   // la primera línea puede venir cortada
        {
            var linea = partes[i].TrimEnd('\r');
            if (linea.Length > 0) lista.Add(linea);
        }
        // Keeps the last maxLineas lines, dropping the oldest ones from the front.
        if (lista.Count > maxLineas) lista.RemoveRange(0, lista.Count - maxLineas);
        return lista;
    }

    /// <summary>
    /// Local time with no offset, in the first format Fecha accepts.
    /// </summary>
    public static string Ahora() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>
    /// Exact formats are tried first, then a general invariant parse. Times without a zone are
    /// taken as local, and blank or unparseable text gives null.
    /// </summary>
    public static DateTime? Fecha(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null :
        DateTime.TryParseExact(s.Trim(), ["yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var d) ? d :
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out d) ? d : null;
}
