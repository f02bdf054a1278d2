using System.Collections.Generic;

namespace Talnoza.TableroFiscal;

/// <summary>Foto del estado de descarga de una celda (RFC/año/mes): cuántos hay del SAT, cuántos
/// bajaron, cuántos faltan, no disponibles y en recuperación.</summary>
public sealed class CeldaMes
{
    /// <summary>
    /// The key format is year and month, as in "2026-07".
    /// </summary>
    public string mes { get; set; } = "";                 // "2026-07"
    public int    emitidos { get; set; }
    public int    recibidos { get; set; }
    public int    retenciones { get; set; }
    public int    metadata { get; set; }
    public int    xml { get; set; }
    /// <summary>
    /// Counts still waiting to be downloaded.
    /// </summary>
    public int    faltan { get; set; }                    // pendientes de bajar
    public int    cancelados { get; set; }
    public int    no_disponibles { get; set; }
    public int    en_recuperacion { get; set; }
    /// <summary>
    /// True while this cell is being downloaded.
    /// </summary>
    public bool   en_descarga { get; set; }
    public int    porcentaje { get; set; }
    /// <summary>
    /// The default "sin_datos" covers a cell that has never been counted.
    /// </summary>
    public string estado { get; set; } = "sin_datos";
    public string detalle { get; set; } = "";            // letrero del estado
}

/// <summary>Conteos de un día del mes.</summary>
public sealed class DiaCobertura
{
    /// <summary>
    /// The day in "2026-07-15" form.
    /// </summary>
    public string dia { get; set; } = "";         // "2026-07-15"
    public int    metadata { get; set; }          // del SAT
    /// <summary>
    /// XML files already downloaded for that day, compared against the metadata count above.
    /// </summary>
    public int    xml { get; set; }               // bajados
    public int    faltan { get; set; }
    public int    cancelados { get; set; }
    public int    porcentaje { get; set; }
}

/// <summary>Foto de cobertura de un RFC: sus ejercicios, sus meses y el ritmo de descarga.</summary>
public sealed class CoberturaRfc
{
    public string rfc { get; set; } = "";
    public int ejercicios { get; set; }
    public int ejercicios_completos { get; set; }
    /// <summary>
    /// The sum of pending items across all years in the range.
    /// </summary>
    public int faltan { get; set; }              // pendientes de bajar en todo el rango
    /// <summary>
    /// A long, because the total size of every XML for one taxpayer can go past the range of an
    /// int.
    /// </summary>
    public long bytes_xml { get; set; }           // tamaño de todos los XML de este RFC en disco
    public int archivos_xml { get; set; }         // cuántos XML hay
    public bool llenado { get; set; }
    public int solicitudes_hoy { get; set; }
    public int cupo_dia { get; set; }
    public int abiertas { get; set; }
    public List<int> anios { get; set; } = new();
    /// <summary>Las celdas de este RFC, por mes.</summary>
    public Dictionary<string, CeldaMes> meses { get; set; } = new();
    public string estimado { get; set; } = "";
    public string freno { get; set; } = "";
    public string ultima_vuelta { get; set; } = "";
}
