/*
 * Plain data holders with no logic: a payment with the related documents it settles, and a payroll
 * receipt's amounts, dates and identifiers.
 */
namespace Talnoza.TableroFiscal;

/// <summary>Un pago del complemento de pagos, con los documentos que liquida.</summary>
public sealed class PagoDoc
{
    public decimal monto { get; set; }
    public string fecha { get; set; } = "";
    public string forma { get; set; } = "";
    public string moneda { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a payment with no related documents enumerates as empty, not
    /// null.
    /// </summary>
    public List<DoctoPago> docs { get; set; } = new();
}

/// <summary>Un documento relacionado dentro de un pago.</summary>
public sealed class DoctoPago
{
    public int parcialidad { get; set; }
    public decimal anterior { get; set; }
    public decimal pagado { get; set; }
    public decimal insoluto { get; set; }
    public string uuid { get; set; } = "";
}

/// <summary>Datos del recibo de nómina.</summary>
public sealed class NominaDoc
{
    /// <summary>
    /// Exportar reads payroll columns under these same names after "nom.", and writes dias through
    /// neto as numeric cells.
    /// </summary>
    public decimal dias { get; set; }
    public decimal percepciones { get; set; }
    public decimal deducciones { get; set; }
    public decimal otros { get; set; }
    public decimal isr { get; set; }
    public decimal neto { get; set; }
    public bool incapacidad { get; set; }
    public string curp { get; set; } = "";
    public string numero { get; set; } = "";
    public string fecha_pago { get; set; } = "";
    public string desde { get; set; } = "";
    public string hasta { get; set; } = "";
}
