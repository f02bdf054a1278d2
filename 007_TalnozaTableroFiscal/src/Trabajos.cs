/*
 * Keeps a process-wide, in-memory list of recent report jobs, newest first and capped at 20, with
 * every access under one lock. Iniciar refuses to start while a job is "corriendo", then runs the
 * work on the thread pool and copies its result into the job when it ends. Lista hands out copies
 * for display, while EsperarAsync polls the live job through Buscar.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>Un reporte/análisis en curso o terminado (se guarda lo reciente).</summary>
public sealed class Trabajo {
    public int Id { get; set; }
    public string Tipo { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Rfc { get; set; } = "";
    public string Estado { get; set; } = "corriendo"; // corriendo | ok | error
    public string Paso { get; set; } = "";
    public string Inicio { get; set; } = "";
    public string Fin { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public string Carpeta { get; set; } = "";
    public List<string> Archivos { get; set; } = new();
    public string Principal { get; set; } = "";
    public JsonNode? Extra { get; set; }
}

public static class Trabajos {
    private static readonly object _lk = new();
    private static readonly List<Trabajo> _lista = new();
    private static int _sig = 1;

    public static Trabajo? EnCurso { get { lock (_lk) return _lista.FirstOrDefault(t => t.Estado == "corriendo"); } }

    public static List<Trabajo> Lista() {
        lock (_lk) {
            // Copies the file list and Extra too, so callers can read them outside the lock while
            // the background task keeps writing.
            return _lista.Select(t => new Trabajo {
                Id = t.Id, Tipo = t.Tipo, Titulo = t.Titulo, Rfc = t.Rfc, Estado = t.Estado, Paso = t.Paso,
                Inicio = t.Inicio, Fin = t.Fin, Mensaje = t.Mensaje, Carpeta = t.Carpeta,
                Archivos = t.Archivos.ToList(), Principal = t.Principal, Extra = t.Extra?.DeepClone(),
            }).ToList();
        }
    }

    /// <summary>
    /// Returns the shared instance, not a copy.
    /// </summary>
    public static Trabajo? Buscar(int id) { lock (_lk) return _lista.FirstOrDefault(t => t.Id == id); }

    /// <summary>
    /// `f` recibe el avance (Paso), que se guarda en el Trabajo. Sólo corre un trabajo a la vez.
    /// </summary>
    public static Trabajo Iniciar(string tipo, string titulo, string rfc, Func<Action<string>, Task<ResultadoReporte>> f) {
        Trabajo t;
        lock (_lk) {
            var en = _lista.FirstOrDefault(x => x.Estado == "corriendo");
            // The check and the insert share one lock, so two concurrent calls cannot both start a
            // job.
            if (en != null) throw new InvalidOperationException($"Ya se está generando «{en.Titulo}». Espera a que termine.");
            t = new Trabajo { Id = _sig++, Tipo = tipo, Titulo = titulo, Rfc = rfc, Inicio = Archivos.Ahora(), Paso = "Preparando…" };
            // The newest job goes first, so trimming from the end drops the oldest; the 21st job
            // pushes out the last one.
            _lista.Insert(0, t);
            while (_lista.Count > 20) _lista.RemoveAt(_lista.Count - 1);
        }
        Task.Run(async () => {
            ResultadoReporte r;
            try { r = await f(p => { lock (_lk) { t.Paso = p; } }); }
            catch (Exception ex) { r = new(false, "", new(), "Error inesperado: " + ex.Message); }
            lock (_lk) {
                t.Estado = r.Ok ? "ok" : "error";
                t.Mensaje = r.Mensaje;
                t.Carpeta = r.Carpeta;
                t.Archivos = r.Archivos;
                // For example, with files a.pdf and b.xlsx and no Principal, the main file is
                // b.xlsx.
                t.Principal = r.Principal ?? r.Archivos.FirstOrDefault(a => a.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                    ?? r.Archivos.FirstOrDefault() ?? "";
                t.Extra = r.Extra;
                t.Paso = "";
                t.Fin = Archivos.Ahora();
            }
        });
        // Returned while the work is still running.
        return t;
    }

    /// <summary>Espera a que un trabajo termine.</summary>
    public static async Task<Trabajo?> EsperarAsync(int id, TimeSpan? max = null) {
        // The default wait is two minutes, polling every 50 ms. An unknown id returns null at
        // once.
        DateTime fin = DateTime.Now + (max ?? TimeSpan.FromMinutes(2));
        while (DateTime.Now < fin) {
            var t = Buscar(id);
            if (t == null || t.Estado != "corriendo") return t;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }
}
