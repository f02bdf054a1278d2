using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Lo que deja un reporte o proceso de satdocs: si salió, su carpeta, los archivos, el mensaje
/// para el cliente, el archivo principal (si lo hay) y la respuesta de satdocs.
/// </summary>
public sealed record ResultadoReporte(bool Ok, string Carpeta, List<string> Archivos, string Mensaje,
    string? Principal = null, JsonNode? Extra = null);
