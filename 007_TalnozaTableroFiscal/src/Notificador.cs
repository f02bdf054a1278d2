/*
 * Shows Windows balloon notifications for new alerts or urgent notices. Both summary methods build
 * a title and text and pass them to Mostrar, which creates a tray icon and shows the balloon.
 * Mostrar then disposes of the icon either after blocking for about eight seconds or through a
 * 15-second timer. Clicking the balloon starts the current executable again with "--pantalla" and
 * the name of a screen, and any failure is swallowed so that simply no notification appears.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace Talnoza.TableroFiscal;

/// <summary>Notificaciones de escritorio (globos de Windows); al hacer clic en el globo se abre el tablero.</summary>
internal static class Notificador {
    public static void Alertas(IReadOnlyList<Alerta> nuevas, bool esperar) {
        if (nuevas.Count == 0) {
            return;
        }
        string titulo = nuevas.Count == 1 ? "Tablero Fiscal · " + nuevas[0].Rfc
            : $"Tablero Fiscal · {nuevas.Count} alertas nuevas";
        // With several alerts, at most four "RFC: title" lines are listed, and an ellipsis line is
        // added if more remain; for example, six alerts give four lines and then "…".
        string texto = nuevas.Count == 1 ? nuevas[0].Titulo
            : string.Join("\n", nuevas.Take(4).Select(a => a.Rfc + ": " + a.Titulo)) + (nuevas.Count > 4 ? "\n…" : "");
        // A single alert with level "rojo" is enough to give the whole balloon the warning icon.
        Mostrar(titulo, texto, nuevas.Any(a => a.Nivel == "rojo") ? ToolTipIcon.Warning : ToolTipIcon.Info, esperar);
    }

    public static void Mostrar(string titulo, string texto, ToolTipIcon icono, bool esperar, string pantalla = "alertas") {
        try {
            NotifyIcon ni = new() {
                Visible = true,
                Text = "Tablero Fiscal",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Information,
            };
            ni.BalloonTipClicked += (_, _) => AbrirTablero(pantalla);
            // Only the first 250 characters of the text are shown.
            ni.ShowBalloonTip(10000, titulo, texto.Length > 250 ? texto[..250] : texto, icono);
            if (esperar) {
                // While waiting, messages are pumped with DoEvents so the balloon and its click
                // handler stay responsive even though the caller is blocked.
                DateTime fin = DateTime.Now.AddSeconds(8);
                while (DateTime.Now < fin) {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }
                ni.Visible = false;
                ni.Dispose();
            } else {
                // Without waiting, a WinForms timer disposes of the icon and of itself after 15
                // seconds; its Tick only fires if the calling thread runs a message loop.
                var t = new System.Windows.Forms.Timer { Interval = 15000 };
                t.Tick += (_, _) => { t.Stop(); ni.Visible = false; ni.Dispose(); t.Dispose(); };
                t.Start();
            }
        } catch {
            // sin notificación: no pasa nada
        }
    }

    public static void AvisosUrgentes(IReadOnlyList<Aviso> urgentes, bool esperar) {
        if (urgentes.Count == 0) {
            return;
        }
        string titulo = urgentes.Count == 1 ? "Tablero Fiscal · " + urgentes[0].Titulo
            : $"Tablero Fiscal · {urgentes.Count} avisos fiscales";
        // One notice shows its text with "**" removed; several show up to four titles, with no
        // ellipsis.
        string texto = urgentes.Count == 1 ? urgentes[0].Texto.Replace("**", "")
            : string.Join("\n", urgentes.Take(4).Select(a => a.Titulo));
        Mostrar(titulo, texto, ToolTipIcon.Warning, esperar, "resumen");
    }

    /// <summary>Abre la ventana del tablero en la pantalla indicada ("alertas" o "resumen").</summary>
    private static void AbrirTablero(string pantalla) {
        try {
            string? exe = Environment.ProcessPath;
            if (exe != null) {
                // Opens the screen by starting a separate process of this executable rather than a
                // window inside this one.
                Process.Start(new ProcessStartInfo(exe, "--pantalla " + pantalla) { UseShellExecute = false });
            }
        } catch {
            // sin permiso para abrir: no pasa nada
        }
    }
}
