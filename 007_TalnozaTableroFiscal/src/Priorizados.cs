namespace Talnoza.TableroFiscal;

/// <summary>
/// Los meses que el cliente pidió al frente de la cola («Actualizar» del visor), por RFC, en
/// priorizados.json de la carpeta base. Llaves como «CFDI-R-2024-03» o «CR-E-2024-03»: la
/// siguiente vuelta de descargaSAT del RFC las recibe en «priorizar=» y se quitan cuando las
/// atiende.
/// </summary>
public static class Priorizados
{
    private static readonly object _lk = new();

    private static string Archivo(string baseDir) => Path.Combine(baseDir, "priorizados.json");

    private static Dictionary<string, List<string>> Leer(string baseDir) =>
        new(Archivos.LeerJson<Dictionary<string, List<string>>>(Archivo(baseDir)) ?? new(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Los pendientes del RFC, el más reciente primero.</summary>
    public static List<string> Pendientes(string baseDir, string rfc)
    {
        lock (_lk) return Leer(baseDir).TryGetValue(rfc, out var l) ? l.ToList() : new List<string>();
    }

    /// <summary>Pone la llave al frente de la cola del RFC (si ya estaba, sube).</summary>
    public static void Agregar(string baseDir, string rfc, string llave)
    {
        lock (_lk)
        {
            var todo = Leer(baseDir);
            if (!todo.TryGetValue(rfc, out var l)) todo[rfc.ToUpperInvariant()] = l = new List<string>();
            l.RemoveAll(x => x.Equals(llave, StringComparison.OrdinalIgnoreCase));
            l.Insert(0, llave);
            Archivos.EscribirJson(Archivo(baseDir), todo);
        }
    }

    /// <summary>Quita de la cola del RFC las llaves ya atendidas.</summary>
    public static void Quitar(string baseDir, string rfc, IEnumerable<string> atendidas)
    {
        lock (_lk)
        {
            var todo = Leer(baseDir);
            if (!todo.TryGetValue(rfc, out var l)) return;
            var fuera = new HashSet<string>(atendidas, StringComparer.OrdinalIgnoreCase);
            if (l.RemoveAll(fuera.Contains) == 0) return;
            if (l.Count == 0) todo.Remove(rfc);
            Archivos.EscribirJson(Archivo(baseDir), todo);
        }
    }
}
