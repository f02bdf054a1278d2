using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Talnoza.TableroFiscal;

/// <summary>
/// La consolidación mensual: un archivo por mes y RFC, con una fila por comprobante.
/// </summary>
public sealed class ArchivoIndice
{
    /// <summary>
    /// Lowercase names mirror the JSON keys of the monthly index file.
    /// </summary>
    public int version { get; set; }
    public string rfc { get; set; } = "";
    public string mes { get; set; } = "";
    public string actualizado { get; set; } = "";
    public List<RenglonIndice> cfdi { get; set; } = new();
}

/// <summary>Una fila del índice mensual: los datos de un comprobante.</summary>
public sealed class RenglonIndice
{
    /// <summary>
    /// Rows default to "cfdi" so files written without this field still read as invoices.
    /// </summary>
    public string documento { get; set; } = "cfdi";
    public string uuid { get; set; } = "";
    public string direccion { get; set; } = "";

    public string fecha { get; set; } = "";
    public string rfc_emisor { get; set; } = "";
    public string nombre_emisor { get; set; } = "";
    public string rfc_receptor { get; set; } = "";
    public string nombre_receptor { get; set; } = "";
    public string tipo { get; set; } = "";

    public string estatus { get; set; } = "";
    public string fecha_cancelacion { get; set; } = "";

    public decimal total { get; set; }
    /// <summary>
    /// Marks whether the XML file itself is on disk, as opposed to only metadata.
    /// </summary>
    public bool tiene_xml { get; set; }
}
