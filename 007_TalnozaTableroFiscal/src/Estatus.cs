using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>
/// El estatus ante el SAT de los CFDI ya consultados de un RFC (analisis\estatus.json): un
/// objeto por UUID con lo que respondió la última consulta (estatus, consultado, re, rr,
/// total…). Cada consulta nueva de satdocs («estatus --out») se mezcla aquí.
/// </summary>
public static class Estatus
{
    /// <summary>Lo guardado, por UUID (sin distinguir mayúsculas). Sin archivo, vacío.</summary>
    public static Dictionary<string, JsonNode> Leer(string ruta)
    {
        var d = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
        if (Archivos.LeerNodo(ruta) is JsonObject o)
            foreach (var kv in o)
                if (kv.Value is JsonObject e) d[kv.Key] = e;
        return d;
    }

    /// <summary>
    /// Mezcla en <paramref name="ruta"/> los «resultados» de una consulta de satdocs: cada UUID
    /// consultado reemplaza lo que había de él; los demás se quedan.
    /// </summary>
    public static void Mezclar(string ruta, string nuevo)
    {
        var base0 = Archivos.LeerNodo(ruta) as JsonObject ?? new JsonObject();
        if (Archivos.LeerNodo(nuevo)?["resultados"] is not JsonArray res) return;
        foreach (var r in res.OfType<JsonObject>())
        {
            var uuid = r["uuid"]?.ToString().ToUpperInvariant() ?? "";
            if (uuid == "") continue;
            base0[uuid] = r.DeepClone();
        }
        Archivos.EscribirTexto(ruta, base0.ToJsonString(Archivos.Json));
    }
}
