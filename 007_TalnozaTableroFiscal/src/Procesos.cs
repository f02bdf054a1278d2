using System.Diagnostics;
using System.Text;

namespace Talnoza.TableroFiscal;

/// <summary>Lo que dejó un proceso: su código, su salida, su error y si se pasó del tiempo.</summary>
public sealed class SalidaProceso
{
    /// <summary>El código de salida; -1 si no se pudo arrancar o se detuvo por tiempo.</summary>
    public int Codigo { get; set; }
    public string Salida { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>Se pasó del tiempo máximo y se detuvo.</summary>
    public bool Tiempo { get; set; }
}

/// <summary>
/// Corre los programas de apoyo (descargaSAT, satdocs) con un tiempo máximo: cada línea de su
/// salida se entrega a quien la pidió mientras corre, y se detiene si se cancela.
/// </summary>
public static class Procesos
{
    public static async Task<SalidaProceso> EjecutarAsync(string exe, IEnumerable<string> args, string? directorio,
        TimeSpan tiempoMaximo, Action<string>? onSalida = null, CancellationToken ct = default)
    {
        var r = new SalidaProceso();
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
            WorkingDirectory = directorio ?? "",
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process p;
        try { p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo arrancar " + exe); }
        catch (Exception ex) { r.Codigo = -1; r.Error = ex.Message; return r; }
        using (p)
        {
            var salida = new StringBuilder();
            var error = new StringBuilder();
            Task leerSalida = Task.Run(async () =>
            {
                string? l;
                while ((l = await p.StandardOutput.ReadLineAsync()) != null)
                {
                    lock (salida) salida.Append(l).Append('\n');
                    try { onSalida?.Invoke(l); } catch { }
                }
            });
            Task leerError = Task.Run(() => error.Append(p.StandardError.ReadToEnd()));
            Task fin = Task.Run(() => p.WaitForExit());
            Task espera = Task.Delay(tiempoMaximo, ct);
            if (await Task.WhenAny(fin, espera) != fin)
            {
                try { p.Kill(); } catch { }
                ct.ThrowIfCancellationRequested();
                r.Tiempo = true;
            }
            await fin;
            await Task.WhenAll(leerSalida, leerError);
            r.Salida = salida.ToString();
            r.Error = error.ToString();
            r.Codigo = r.Tiempo ? -1 : p.ExitCode;
            return r;
        }
    }
}
