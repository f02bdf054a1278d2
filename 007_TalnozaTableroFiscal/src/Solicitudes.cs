/*
 * Data classes that hold the download requests of one RFC and their progress, with
 * EstadoSolicitudes wrapping the list together with a version and an update stamp. With
 * System.Text.Json's default options, each property maps to a JSON key spelled exactly like it.
 */
using System.Text.Json.Serialization;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Una solicitud de descarga con su estado ante el SAT, sus paquetes y lo que se procesó.
/// </summary>
public sealed class SolicitudVuelta
{
    /// <summary>
    /// When a JSON key is absent, deserialization keeps these initial values, so strings stay ""
    /// and lists stay empty; only an explicit JSON null leaves them null.
    /// </summary>
    public string id { get; set; } = "";

    public string clase { get; set; } = "";
    public string tipo { get; set; } = "";
    public string desde { get; set; } = "";
    public string hasta { get; set; } = "";
    public string folio { get; set; } = "";
    public string llave { get; set; } = "";
    public List<string> uuids { get; set; } = new();
    public string origen { get; set; } = "";

    public string estado { get; set; } = "";
    /// <summary>
    /// Timestamps are kept as strings, so any ordering or comparison depends on how callers format
    /// them.
    /// </summary>
    public string creada { get; set; } = "";
    public string enviada { get; set; } = "";
    public string verificada { get; set; } = "";
    public int verificaciones { get; set; }
    public string proxima { get; set; } = "";

    public string cod_sat { get; set; } = "";
    public string cod_estado { get; set; } = "";
    public string mensaje { get; set; } = "";
    public int edo_sat { get; set; }
    public int numero_cfdi { get; set; }

    /// <summary>
    /// Both lists hold plain strings and start empty, so nothing here ties an entry in one to an
    /// entry in the other.
    /// </summary>
    public List<string> paquetes { get; set; } = new();
    public List<string> procesados { get; set; } = new();
    public int nuevos { get; set; }
    public string cerrada { get; set; } = "";
    public string tipodoc { get; set; } = "";
    public string nota { get; set; } = "";
}

public sealed class EstadoSolicitudes
{
    public int version { get; set; }
    public string rfc { get; set; } = "";
    public string actualizado { get; set; } = "";
    public List<SolicitudVuelta> solicitudes { get; set; } = new();
}
