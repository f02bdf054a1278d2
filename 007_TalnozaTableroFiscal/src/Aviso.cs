/*
 * One notice and the state kept in avisos.json: Avisos.Verificar fills the content fields from a
 * signed package, and each empty-string mark field gets a yyyy-MM-ddTHH:mm:ss time once, when
 * Avisos records that event.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Los avisos que llegan desde el API.
/// </summary>
public sealed class Aviso
{
    public string Tipo { get; set; } = "";
    public int Id { get; set; }
    public int Rev { get; set; }
    public string Titulo { get; set; } = "";
    public string Texto { get; set; } = "";
    public string Liga { get; set; } = "";
    public string Boton { get; set; } = "";
    public bool Urgente { get; set; }

    /// <summary>
    /// 0 never opens the link; DebeAbrir opens it on 2 always, and on 1 only when the window opens.
    /// </summary>
    public int Abrir { get; set; }

    public bool Retirado { get; set; }
    public string Desde { get; set; } = "";
    public string Hasta { get; set; } = "";

    public string Mostrado { get; set; } = "";
    public string Clic { get; set; } = "";
    public string Descartado { get; set; } = "";
    public string Abierto { get; set; } = "";
    public string Notificado { get; set; } = "";
    public string Leido { get; set; } = "";
}

public sealed class EstadoAvisos
{
    public List<Aviso> Avisos { get; set; } = new();
    /// <summary>
    /// Time of the last new promotion Seleccionar let through; the next waits DiasEntrePromos days.
    /// </summary>
    public string UltimaPromo { get; set; } = "";
}
