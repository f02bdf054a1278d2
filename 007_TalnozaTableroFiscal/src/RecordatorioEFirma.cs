namespace Talnoza.TableroFiscal;

/// <summary>
/// Mientras ningún contribuyente tenga su e.firma en este equipo, se le recuerda al cliente
/// una vez al día. Abrir el tablero cuenta como recordatorio del día.
/// </summary>
public static class RecordatorioEFirma
{
    private sealed class Estado
    {
        public string Ultimo { get; set; } = "";   // yyyy-MM-dd del último recordatorio
    }

    private static string Archivo => Path.Combine(Rutas.Base, "recordatorio_efirma.json");

    /// <summary>¿Toca recordarlo hoy? Si toca, queda apuntado el día.</summary>
    public static bool Revisar()
    {
        if (Contribuyentes.ConEFirma().Count > 0) return false;
        string hoy = DateTime.Now.ToString("yyyy-MM-dd");
        var est = Archivos.LeerJson<Estado>(Archivo) ?? new Estado();
        if (est.Ultimo == hoy) return false;
        est.Ultimo = hoy;
        try { Archivos.EscribirJson(Archivo, est); } catch { }
        return true;
    }
}
