namespace Talnoza.TableroFiscal;

/// <summary>
/// Un renglón del visor: un CFDI o una retención de un RFC, armado del indice.json del mes y
/// de su XML. Los nombres son cortos porque viajan así a la portada y al caché del mes.
/// </summary>
public sealed class DocVisor
{
    public string u { get; set; } = "";          // UUID en mayúsculas
    public string mes { get; set; } = "";        // yyyy-MM de la carpeta
    public string d { get; set; } = "";          // emitido | recibido
    public string doc { get; set; } = "cfdi";    // cfdi | retencion
    public string ver { get; set; } = "";
    public string f { get; set; } = "";          // fecha de emisión
    public string ser { get; set; } = "";
    public string fol { get; set; } = "";
    public string t { get; set; } = "";          // I, E, T, N, P o RET
    public string re { get; set; } = "";
    public string ne { get; set; } = "";
    public string rr { get; set; } = "";
    public string nr { get; set; } = "";
    public string uso { get; set; } = "";
    public string met { get; set; } = "";
    public string fp { get; set; } = "";
    public string mon { get; set; } = "";
    public decimal tc { get; set; }
    public decimal sub { get; set; }
    public decimal des { get; set; }
    public decimal iva { get; set; }
    public decimal ret { get; set; }
    public decimal tot { get; set; }
    public decimal dif { get; set; }             // descuadre del total
    public string st { get; set; } = "";         // vigente | cancelado | "" (sin metadata)
    public string fc { get; set; } = "";         // fecha de cancelación
    public bool x { get; set; }                  // hay XML en el equipo
    public string ruta { get; set; } = "";       // ruta del XML, relativa a la raíz
    public string err { get; set; } = "";
    public List<string> cpl { get; set; } = new();   // complementos
    public List<string> rel { get; set; } = new();   // CFDI relacionados
    public NominaDoc? nom { get; set; }
    public List<PagoDoc>? pag { get; set; }
}

/// <summary>
/// La pregunta del visor, como la manda la portada: pestaña, filtros, orden y página.
/// Un campo vacío no filtra.
/// </summary>
public sealed class FiltroVisor
{
    public string rfc { get; set; } = "";
    public string pestana { get; set; } = "cfdi";    // cfdi | nomina | pagos | retenciones
    public string desde { get; set; } = "";          // yyyy-MM
    public string hasta { get; set; } = "";
    public string direccion { get; set; } = "";
    public string estado { get; set; } = "";         // vigente | cancelado
    public string tipo { get; set; } = "";
    public string metodo { get; set; } = "";
    public string forma { get; set; } = "";
    public string uso { get; set; } = "";
    public string complemento { get; set; } = "";
    public string xml { get; set; } = "";            // si | no
    public string categoria { get; set; } = "";
    public string trabajador { get; set; } = "";
    public string alerta { get; set; } = "";
    public decimal? min { get; set; }
    public decimal? max { get; set; }
    public string q { get; set; } = "";
    public string orden { get; set; } = "f";
    public bool desc { get; set; } = true;
    public int desdeFila { get; set; }
    public int filas { get; set; } = 200;
    public bool todos { get; set; }
}
