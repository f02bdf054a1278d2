using System.IO;
using System.Text.Json.Serialization;

namespace Talnoza.TableroFiscal;

/// <summary>Una nota que el usuario le escribió a un CFDI, y la categoría con la que lo clasificó.</summary>
public sealed class NotaCfdi
{
    public string nota { get; set; } = "";
    public string categoria { get; set; } = "";
    public string fecha { get; set; } = "";   // cuándo se escribió o se cambió
}

/// <summary>
/// Notas y categorías que el usuario le pone a sus CFDI. Viven en el almacén, en la carpeta
/// de cada RFC. Se identifican por el UUID del CFDI.
/// </summary>
public sealed class Notas
{
    public int version { get; set; } = 1;
    public List<string> categorias { get; set; } = new(CategoriasPredeterminadas);
    public Dictionary<string, NotaCfdi> notas { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A dónde se guarda; cada RFC tiene el suyo, dentro de su propia carpeta del almacén.</summary>
    [JsonIgnore] public string Ruta { get; private set; } = "";

    public static readonly List<string> CategoriasPredeterminadas =
        ["Deducible", "No deducible", "Revisar", "Activo fijo", "Personal"];

    /// <summary>Dónde vive el de un RFC: en el almacén, en la carpeta del RFC.</summary>
    public static string RutaDe(string raiz, string rfc) => Path.Combine(raiz, rfc, "notas.json");

    public static Notas Cargar(string raiz, string rfc)
    {
        string ruta = RutaDe(raiz, rfc);
        Notas n = Archivos.LeerJson<Notas>(ruta) ?? new();
        // The dictionary is rebuilt because the deserializer creates it with the default
        // case-sensitive comparer; without this, a lookup by lowercase UUID would miss an entry
        // saved in uppercase.
        n.notas = new Dictionary<string, NotaCfdi>(n.notas ?? new Dictionary<string, NotaCfdi>(), StringComparer.OrdinalIgnoreCase);
        // An empty or missing list in the file falls back to a fresh copy of the defaults, so
        // editing this instance never alters the shared static list.
        if (n.categorias == null || n.categorias.Count == 0) n.categorias = [.. CategoriasPredeterminadas];
        n.Ruta = ruta;
        return n;
    }

    /// <summary>Notas y categorías de varios RFC juntos.</summary>
    public static Notas Juntar(IEnumerable<Notas> varias)
    {
        Notas todas = new();
        foreach (Notas n in varias)
        {
            // When two RFC share a UUID, the entry from the later one in the sequence wins. The
            // merged result has no path, so Guardar on it throws.
            foreach (KeyValuePair<string, NotaCfdi> p in n.notas) todas.notas[p.Key] = p.Value;
            foreach (string c in n.categorias)
                if (!todas.categorias.Contains(c)) todas.categorias.Add(c);
        }
        return todas;
    }

    public void Guardar()
    {
        // Only instances from Cargar have a path; one built with new() or by Juntar must not be
        // saved.
        if (Ruta == "") throw new InvalidOperationException("Notas sin ruta");
        Archivos.EscribirJson(Ruta, this);
    }

    /// <summary>Lo que hay de un CFDI en específico, o null si no tiene nota ni categoría.</summary>
    public NotaCfdi? De(string uuid) => notas.TryGetValue(uuid, out NotaCfdi? n) ? n : null;

    public string Categoria(string uuid) => De(uuid)?.categoria ?? "";
    public string Texto(string uuid) => De(uuid)?.nota ?? "";

    /// <summary>Guarda nota y categoría de un CFDI. Si los dos quedan vacíos, quita la entrada.</summary>
    public void Poner(string uuid, string nota, string categoria)
    {
        // Keys are stored uppercase; lookups still match any case because of the comparer set in
        // Cargar.
        uuid = uuid.ToUpperInvariant();
        nota = (nota ?? "").Trim();
        categoria = (categoria ?? "").Trim();
        if (nota == "" && categoria == "") { notas.Remove(uuid); return; }
        // The note is cut to 2000 characters; the category is not limited.
        notas[uuid] = new NotaCfdi { nota = nota.Length > 2000 ? nota[..2000] : nota, categoria = categoria, fecha = Archivos.Ahora() };
        // A new category joins the list and stays there even after every note that used it is
        // removed.
        if (categoria != "" && !categorias.Contains(categoria)) categorias.Add(categoria);
    }
}
