using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Modo programado: la misma EXE corre como tarea de Windows con la bandera
/// «--programado» e invoca al MISMO Orquestador que el botón manual. Después revisa
/// alertas, actualizaciones, latido y avisos.
/// </summary>
internal static class Programado {
    public const string NombreTarea = @"Talnoza\Tablero Fiscal";

    /// <summary>La UI de WinForms se inicializa una sola vez por proceso.</summary>
    private static bool _ui;

    /// <summary>
    /// Return codes: 3 means the licence was refused (only the heartbeat and notices run), 50 means
    /// an unexpected exception, and 15 means an aborted run. Any other code comes from the
    /// Orquestador.
    /// </summary>
    public static int Ejecutar(bool forzar, string? rfc, string origen, string priorizar = "", bool soloDescarga = false) {
        EstadoLicencia lic = Licencia.Revisar();
        Config cfg = Config.Cargar();
        // Even without a licence the heartbeat still goes out. It is passed permitido=false, so
        // the eFirma reminder is skipped.
        if (!lic.Permitido) { LatidoYAvisos(cfg, lic, false); return 3; }
        int codigo;
        try {
            var opc = Orquestador.Opciones(cfg, forzar, origen, rfc, priorizar, soloDescarga);
            codigo = new Orquestador(opc).EjecutarAsync().GetAwaiter().GetResult();
        } catch (Exception ex) {
            // Se registra en la bitácora: la tarea nunca muere en silencio.
            try { System.IO.File.AppendAllText(Rutas.BitacoraOrquestador, $"{DateTime.Now:s} error: {ex.GetType().Name}: {ex.Message}\r\n"); } catch { }
            codigo = 50;
        }
        // Corrida abortada: no hay alertas, avisos ni latido.
        if (codigo == Orquestador.CodigoYaCorre) return codigo;
        // Alertas nuevas, si las hay.
        try {
            var alertas = Alertas.Nuevas(Alertas.Calcular());
            if (alertas.Count > 0) { IniciarUi(); Notificador.Alertas(alertas, true); }
        } catch { }
        // In "cfdiexplorer" mode the trial registration and the update check are both skipped.
        if (lic.Modo != "cfdiexplorer") {
            // Registro de prueba y auto-actualización. Mejor esfuerzo, igual que el latido.
            try {
                using var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(15) };
                if (lic.Modo == "prueba") Licencia.RegistrarPruebaAsync(cfg, http).GetAwaiter().GetResult();
                Actualizacion.RevisarAsync(cfg, http, false).GetAwaiter().GetResult();
            } catch { }
        }
        LatidoYAvisos(cfg, lic, true);
        return codigo;
    }

    /// <summary>WinForms (Notificador) se inicializa una sola vez, al primer aviso.</summary>
    private static void IniciarUi() {
        // A static flag with no lock. This assumes it is only ever called from the single thread
        // of the scheduled run.
        if (_ui) return;
        _ui = true;
        // La corrida programada no tiene ciclo de mensajes: las tareas que espera después de un aviso
        // no deben continuar en el contexto de WinForms (en Mono el globo crea una forma y lo instala).
        WindowsFormsSynchronizationContext.AutoInstall = false;
        ApplicationConfiguration.Initialize();
    }

    private static void LatidoYAvisos(Config cfg, EstadoLicencia lic, bool permitido) {
        // Latido al servidor. Mejor esfuerzo.
        try {
            using var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(15) };
            Latido.SiTocaAsync(cfg, http, lic).GetAwaiter().GetResult();
        } catch { }
        // Aviso pendiente por abrir en el navegador, sólo en una sesión interactiva sin la
        // ventana del programa abierta y sólo si la liga está permitida.
        try {
            // Session 0 is the non-interactive services session, so nothing is opened in the
            // browser there.
            if (SesionInteractiva() && !VentanaAbierta()) {
                string? url = Avisos.PorAbrir(null, cfg.MostrarPromociones);
                if (url != null && Avisos.LigaPermitida(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        } catch { }
        try {
            var urgentes = Avisos.PorNotificar();
            // Recordatorio de eFirma, sólo con licencia permitida.
            bool sinEfirma = permitido && RecordatorioEFirma.Revisar();
            // If there is nothing to show, WinForms is never initialised.
            if (urgentes.Count == 0 && !sinEfirma) return;
            IniciarUi();
            if (urgentes.Count > 0) Notificador.AvisosUrgentes(urgentes, true);
            if (sinEfirma) Notificador.Mostrar("Tablero Fiscal",
                "Aun no configuras ningún contribuyente con su eFirma en el Tablero Fiscal",
                ToolTipIcon.Info, true, "rfc");
        } catch { /* el aviso es complemento: nunca tira la tarea */ }
    }

    private static bool SesionInteractiva() {
        // If the process can't be queried, the session is treated as non-interactive so that
        // nothing is shown.
        try { return Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0; }
        catch { return false; }
    }

    /// <summary>¿Hay otra instancia de la misma EXE, de ESTA sesión, con ventana?</summary>
    private static bool VentanaAbierta() {
        try {
            var yo = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(yo.ProcessName))
                if (p.Id != yo.Id && p.SessionId == yo.SessionId && p.MainWindowHandle != IntPtr.Zero) return true;
            return false;
        } catch { return false; }
    }

    /// <summary>
    /// Registra la tarea: si ya existe, la deja como está; si no, la crea para correr
    /// cada hora con «--programado».
    /// </summary>
    public static void Registrar() {
        // Any failure here is ignored, so startup does not depend on schtasks.
        try {
            string exe = Environment.ProcessPath ?? Application.ExecutablePath;
            // An exit code of 0 from /Query means the task already exists. Its schedule and path
            // are left as they are.
            if (Correr("schtasks.exe", $@"/Query /TN ""{NombreTarea}""") == 0) return;
            // The executable path is wrapped in escaped quotes so that a path with spaces works
            // inside /TR.
            Correr("schtasks.exe", $@"/Create /SC HOURLY /TN ""{NombreTarea}"" /TR ""\""{exe}\"" --programado"" /F");
        } catch { /* sin tarea: queda el botón manual */ }
    }

    private static int Correr(string exe, string args) {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // The wait is at most 15 s. If the process hasn't exited by then, this returns -1, which
        // counts as "does not exist" on /Query.
        p.WaitForExit(15_000);
        return p.HasExited ? p.ExitCode : -1;
    }
}
