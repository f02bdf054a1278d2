using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Talnoza.TableroFiscal.CoreLib;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Tablero integrado del ejecutable: WebView2 sobre los archivos incrustados y
/// CoreLib en vivo.
/// </summary>
public sealed partial class FormTablero : Form
{
    // Equipo virtual bajo el que WebView2 publica la portada. No existe en
    // ninguna red: WebView2 mapea esta dirección a una carpeta del equipo.
    internal const string Host = "tablero.local";

	// Aplicación de la portada, servida desde los recursos incrustados con su
	// propio origen.
	internal const string HostApp = "app.tablero.local";

    /// <summary>
    /// The browser control fills the whole form; the page is the only interface, so nothing else is
    /// added to Controls.
    /// </summary>
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly string _exeDir = AppContext.BaseDirectory;
    private readonly string _baseDir = Rutas.Base;

    /// <summary>
    /// One client is shared by licensing, update checks, heartbeat and recovery calls; 15 seconds
    /// bounds each request, and it is disposed only when the form closes.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// The watcher ticks every 30,000 ms (30 s) on the UI thread, so its handler must push slow
    /// work to Task.Run.
    /// </summary>
    private readonly System.Windows.Forms.Timer _vigia = new() { Interval = 30000 };
    /// <summary>
    /// MinValue makes the first LlenadoSiToca check pass at once, because now minus MinValue is
    /// always more than 10 minutes.
    /// </summary>
    private DateTime _ultimoLlenado = DateTime.MinValue;

    private readonly string _rfcInicial;
    private readonly string _pantallaInicial;

	// Operaciones permitidas sin licencia vigente: la pantalla que muestra el
	// estado, activar, comprar, avisos y diagnóstico. El resto queda cerrado.
	private static readonly HashSet<string> PermitidasSinLicencia =
		["estado", "licencia_activar", "comprar", "recuperar", "abrir_url", "diagnostico",
			"licencia_pedido", "precio", "progreso", "avisos", "aviso_evento", "aviso_abrir"];

    /// <summary>
    /// Replaced on every watcher tick and after activation or purchase; every licence gate in this
    /// class reads this field.
    /// </summary>
    private EstadoLicencia _lic;
    /// <summary>
    /// Remembers whether the orchestrator was running on the previous tick, so a running-to-stopped
    /// change can be detected.
    /// </summary>
    private bool _corriaAntes;

    private string SatDocs => Path.Combine(_exeDir, "satdocs.exe");

    /// <summary>
    /// Both arguments go into the start page's query string; empty values are left out of it.
    /// </summary>
    public FormTablero(string rfc, string pantalla)
    {
        _rfcInicial = rfc;
        _pantallaInicial = pantalla;
        // Until the real check finishes, the state is "vencida" and not permitted, so messages
        // that arrive early only get the licence-free operations.
        _lic = new EstadoLicencia("vencida", false, "", null, null, false,
            "Revisando la licencia…", null, null, null);
        Text = "Talnoza Tablero Fiscal";
        Width = 1360;
        Height = 900;
        StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview lets the form see F5 before the browser control does.
        KeyPreview = true;
        // Missing or unreadable icons are ignored; the window still opens with the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Controls.Add(_web);

        // Load fires once the handle exists, which EnsureCoreWebView2Async needs; the async lambda
        // keeps startup off the constructor.
        Load += async (_, _) => await IniciarAsync();

        // F5 pide a la portada que se recargue.
        KeyDown += (_, e) =>
        {
            // The page handles reloading itself, through a "recargar" event, rather than a browser
            // refresh that would drop its state.
            if (e.KeyCode == Keys.F5) { e.Handled = true; _ = Evento("recargar", null); }
        };

        // Tick is async void in effect: a slow VigilarAsync can overlap the next tick, because the
        // timer does not wait for it.
        _vigia.Tick += async (_, _) => await VigilarAsync();
        // Stopping the timer first keeps a late tick from using the disposed HttpClient.
        FormClosed += (_, _) => { _vigia.Stop(); _http.Dispose(); };
    }

    private async Task IniciarAsync()
    {
        // The WebView2 user-data folder and the virtual-host mapping both need the base folder to
        // exist.
        Directory.CreateDirectory(_baseDir);
        try
        {
            // El perfil de WebView2 se guarda en la carpeta base del Tablero.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_baseDir, "webview2"));
            // This throws WebView2RuntimeNotFoundException when the Edge runtime is absent, and
            // that case is handled below.
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show(this,
                    "Este equipo no tiene instalado Microsoft Edge WebView2 Runtime.\n" +
                    "¿Abrir la página de descarga?",
                    "Tablero Fiscal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                == DialogResult.Yes)
                AbrirExterno("https://go.tablero-fiscal.example/tf-webview2");
            // Without the runtime the dashboard cannot work, so the form closes whether or not the
            // download page was opened.
            Close();
            return;
        }

        // From here on CoreWebView2 is not null, so the handlers below can use it directly.
        var core = _web.CoreWebView2;

        // La carpeta base se publica bajo el host virtual, como si estuviera publicada.
        core.SetVirtualHostNameToFolderMapping(Host, _baseDir, CoreWebView2HostResourceAccessKind.Allow);

		// Every request to the app host goes through OnRecurso, which serves embedded resources;
		// nothing for this host is read from disk.
		core.AddWebResourceRequestedFilter($"https://{HostApp}/*", CoreWebView2WebResourceContext.All);
		core.WebResourceRequested += OnRecurso;

        core.Settings.IsStatusBarEnabled = false;
        // Developer tools open only under a debugger or when TABLERO_DEVTOOLS is exactly "1".
        core.Settings.AreDevToolsEnabled = Debugger.IsAttached ||
            Environment.GetEnvironmentVariable("TABLERO_DEVTOOLS") == "1";
        core.Settings.IsZoomControlEnabled = true;

        // La portada puede cargar otra página local; cualquier otra dirección se
        // cancela y se atiende aparte (navegador o acción propia).
        core.NavigationStarting += OnNavigationStarting;
        // Frames are filtered with the same rule as top-level navigation, so an iframe cannot
        // leave the local hosts either.
        core.FrameNavigationStarting += OnNavigationStarting;
        // Pop-ups never open a second WebView window; the address goes to Atender, which only acts
        // on satdocs: and http(s) links.
        core.NewWindowRequested += (_, e) => { e.Handled = true; Atender(e.Uri); };
        // Every page request reaches the host through this one handler and OnMensaje.
        core.WebMessageReceived += OnMensaje;

        // The first licence check runs before navigation, so the first "estado" request from the
        // page already sees the real state.
        _lic = await Task.Run(() => Licencia.Revisar());

        // Registro de la tarea programada, en segundo plano: no demora el tablero.
        _ = Task.Run(Programado.Registrar);

        // Lo de red (licencia de prueba, actualización) en segundo plano, sin frenar la portada.
        _ = Task.Run(async () =>
        {
            var cfg = Config.Cargar();
            // The trial registration and the update check share the config loaded once for this
            // background block.
            if (_lic.Modo == "prueba") await Licencia.RegistrarPruebaAsync(cfg, _http);
            // The "cfdiexplorer" mode never checks for updates, here or in "estado" and
            // "revisar_actualizacion".
            if (_lic.Modo != "cfdiexplorer")
            {
                var act = await Actualizacion.RevisarAsync(cfg, _http, false);
                // This runs on a pool thread; BeginInvoke moves the post back to the UI thread
                // that owns the WebView2.
                if (act.Nueva != null) BeginInvoke(() => Evento("actualizacion", J(act.Nueva)));
            }
        });

		// Los avisos corren aparte.
		_ = Task.Run(AvisosAlAbrirAsync);

        var q = new List<string>();
        // Values are escaped so an RFC or screen name containing & or = cannot add extra query
        // parameters.
        if (!string.IsNullOrEmpty(_rfcInicial)) q.Add("rfc=" + Uri.EscapeDataString(_rfcInicial));
        if (!string.IsNullOrEmpty(_pantallaInicial)) q.Add("p=" + Uri.EscapeDataString(_pantallaInicial));

		// The page is loaded from the app host, which is the origin OnMensaje accepts messages
		// from.
		core.Navigate($"https://{HostApp}/index.html" + (q.Count > 0 ? "?" + string.Join("&", q) : ""));

        // The watcher starts only after the environment exists, so its Evento calls find
        // CoreWebView2 ready.
        _vigia.Start();

        // El HTML se regenera en segundo plano con satdocs. Sin licencia no se corre.
        if (_lic.Permitido && File.Exists(SatDocs))
            _ = Task.Run(() => Procesos.EjecutarAsync(SatDocs,
                ["html", "--base", _baseDir, "--almacen", Rutas.Almacen],
                _baseDir, TimeSpan.FromMinutes(2)));
    }

    // ==================================================================
    // Avisos al abrir el Tablero
    // ==================================================================

    /// <summary>
    /// Latido y avisos del mensajero, en serie. Una liga solo se abre si está
    /// permitida. Nunca lanza.
    /// </summary>
    private async Task AvisosAlAbrirAsync()
    {
        // Everything runs inside one try, so a failure in the heartbeat, e.firma reminder or
        // notices ends the block silently.
        try
        {
            // The opening is marked before the heartbeat check, which may depend on it.
            Latido.MarcarApertura();
            RecordatorioEFirma.Revisar();
            var cfg = Config.Cargar();
            // SiTocaAsync reports whether new notices arrived; only then is the page told to
            // refresh its list.
            if (await Latido.SiTocaAsync(cfg, _http, _lic))
                BeginInvoke(() => _ = Evento("avisos", null));
            // The last argument true asks for notices meant for opening time; AbrirInmediatos asks
            // with false.
            var liga = Avisos.PorAbrir(null, cfg.MostrarPromociones, true);
            // A notice link opens in the browser only if Avisos.LigaPermitida accepts it.
            if (liga != null && Avisos.LigaPermitida(liga)) AbrirExterno(liga);
        }
        catch { /* los avisos nunca rompen el tablero */ }
    }

    /// <summary>Lo inmediato: corre en el vigía cada 30 segundos.</summary>
    private void AbrirInmediatos()
    {
        // This runs on a pool thread from VigilarAsync, so any error is swallowed rather than
        // allowed to break the timer.
        try
        {
            var liga = Avisos.PorAbrir(null, Config.Cargar().MostrarPromociones, false);
            if (liga != null && Avisos.LigaPermitida(liga))
            {
                AbrirExterno(liga);
                // The post goes through BeginInvoke because this method is not on the UI thread.
                BeginInvoke(() => _ = Evento("avisos", null));
            }
        }
        catch { }
    }

    // ==================================================================
    // Recursos locales y navegación
    // ==================================================================

    private void OnRecurso(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Only requests to the app host reach here, because of the filter added in IniciarAsync.
        var uri = new Uri(e.Request.Uri);
        var ruta = uri.AbsolutePath.TrimStart('/');
        if (ruta == "") ruta = "index.html";

        // Los archivos van incrustados en el ejecutable: no hay que leer decenas
        // de archivos en frío.
        var asm = Assembly.GetExecutingAssembly();
        // Manifest resource names use dots for folders, so for example "css/app.css" becomes
        // "Talnoza.TableroFiscal.ui.css.app.css".
        var recurso = "Talnoza.TableroFiscal.ui." + ruta.Replace('/', '.');
        // A null stream means there is no such embedded file; a 404 is returned instead of falling
        // through to the network.
        var recCargar = asm.GetManifestResourceStream(recurso);
        var env = _web.CoreWebView2.Environment;

        if (recCargar == null)
        {
            e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // Unknown extensions are sent as octet-stream; a new asset type needs an entry here to be
        // rendered.
        var mime = Path.GetExtension(ruta).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
        // no-store keeps WebView2 from caching embedded files, so a new executable's interface is
        // always what loads.
        e.Response = env.CreateWebResourceResponse(recCargar, 200, "OK", $"Content-Type: {mime}\r\nCache-Control: no-store");
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The two local hosts and about:/data: stay in the control; any other address is cancelled
        // and handled outside.
        if (e.Uri.StartsWith($"https://{Host}/", StringComparison.OrdinalIgnoreCase)
				|| e.Uri.StartsWith($"https://{HostApp}/", StringComparison.OrdinalIgnoreCase)   // portada nueva
				|| e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;

        e.Cancel = true;
        Atender(e.Uri);
    }

    /// <summary>
    /// This is async void because it is called from event handlers; exceptions after the await are
    /// not observed by a caller.
    /// </summary>
    private async void Atender(string uri)
    {
        // satdocs: links are in-app commands carried as URLs: the host part is the verb, and the
        // query holds the arguments.
        if (uri.StartsWith("satdocs:", StringComparison.OrdinalIgnoreCase))
        {
            var u = new Uri(uri);
            var a = Query(u.Query);
            switch (u.Host.ToLowerInvariant())
            {
                case "actualizar":
                    a.TryGetValue("rfc", out var rfc);
                    // The result string ("iniciado", "ya_corre", "sin_licencia") is sent to the
                    // page as an "orquestador" event.
                    var est = LanzarOrquestador(rfc);
                    await Evento("orquestador", (JsonNode?)est);
                    break;
                case "abrir":
                    // The path is checked by AbrirDeBase, which opens it only if it resolves
                    // inside the base folder.
                    if (a.TryGetValue("ruta", out var r)) AbrirDeBase(r);
                    break;
            }
            return;
        }
        // Other schemes, such as file: or mailto:, are dropped without any action.
        if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            AbrirExterno(uri);
    }

    /// <summary>
    /// Lanza la orquestación en un proceso aparte: el orquestador corre dentro de
    /// este mismo exe (--orquestar).
    /// </summary>
    internal string LanzarOrquestador(string rfc, string priorizar = "",
        bool soloDescarga = false)
    {
        // The licence gate and the single-instance check come before starting a process, so
        // neither a second run nor an unlicensed run is started.
        if (!_lic.Permitido) return "sin_licencia";
        if (Orquestador.Corriendo()) return "ya_corre";

        // The orchestrator is this same executable started with --orquestar; ProcessPath is
        // preferred over the WinForms path when it is known.
        var psi = new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath)
        { UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("--orquestar");
        // Sin mes priorizado la corrida es forzada; --priorizar pide los meses
        // indicados; --solo-descarga, solo la descarga.
        if (soloDescarga) psi.ArgumentList.Add("--solo-descarga");
        else if (priorizar == "") psi.ArgumentList.Add("--forzar");
        // Only a valid, upper-cased RFC is passed on; anything else gives a run for all RFCs.
        if (!string.IsNullOrEmpty(rfc) && Rutas.EsRfc(rfc.ToUpperInvariant()))
        { psi.ArgumentList.Add("--rfc"); psi.ArgumentList.Add(rfc.ToUpperInvariant()); }
        if (priorizar != "")
        { psi.ArgumentList.Add("--priorizar"); psi.ArgumentList.Add(priorizar); }
        Process.Start(psi);
        // Setting this flag makes the next watcher tick that finds no run in progress treat it as
        // finished, and send alerts and a reload.
        _corriaAntes = true;
        // Every launch also restarts the 10-minute window of LlenadoSiToca.
        _ultimoLlenado = DateTime.Now;
        return "iniciado";
    }

    /// <summary>
    /// Si algún RFC tiene el llenado inicial pendiente o solicitudes abiertas,
    /// lanza la descarga. Como mucho una vez cada 10 minutos.
    /// </summary>
    private void LlenadoSiToca()
    {
        // Checked on every watcher tick, so the 10-minute window is what limits how often the
        // automatic download runs.
        if (Orquestador.Corriendo() || DateTime.Now - _ultimoLlenado < TimeSpan.FromMinutes(10)) return;
        try
        {
            // freno_llenado holds the date on which the initial fill was paused; a pause applies
            // only for that day.
            var hoy = DateTime.Today.ToString("yyyy-MM-dd");
            bool alguno = Contribuyentes.ConEFirma().Any(r =>
            {
                // An RFC with no ultima_vuelta.json has never had a run, and does not count as
                // pending here.
                var v = Archivos.LeerNodo(Path.Combine(Rutas.Almacen, r, "estado", "ultima_vuelta.json"));
                if (v == null) return false;
                bool pend = (bool?)v["llenado"] == true && (string?)v["freno_llenado"] != hoy;
                int abiertas = 0;
                // An "abiertas" value that is not numeric throws on the cast; it is read as zero
                // instead of aborting the whole scan.
                try { abiertas = (int?)v["abiertas"] ?? 0; } catch { }
                return pend || abiertas > 0;
            });
            // When nothing is pending the window is restarted anyway, so the folders are scanned
            // at most once every 10 minutes.
            if (alguno) LanzarOrquestador(null, soloDescarga: true);
            else _ultimoLlenado = DateTime.Now;
        }
        catch { }
    }

    /// <summary>Revisa cada 30 s: licencia, llenado inicial, fin de la corrida y alertas nuevas.</summary>
    private async Task VigilarAsync()
    {
        // Primero lo inmediato: no espera a lo demás.
        await Task.Run(AbrirInmediatos);

        // A change in permission either way reloads the page, so it shows or hides the locked
        // screens.
        var antes = _lic.Permitido;
        _lic = await Task.Run(() => Licencia.Revisar());
        if (antes != _lic.Permitido) await Evento("recargar", null);
        if (!_lic.Permitido) return;   // sin licencia no se abre ningún proceso

        // This runs on the UI thread and reads one small file per RFC with an e.firma.
        LlenadoSiToca();

        bool corre = Orquestador.Corriendo();
        // Alerts are computed only on the running-to-stopped edge, so each finished run notifies
        // once.
        if (_corriaAntes && !corre)
        {
            // Only alerts that are new since the last calculation are shown.
            Notificador.Alertas(await Task.Run(() => Alertas.Nuevas(Alertas.Calcular())), false);
            await Evento("recargar", null);
        }
        // A run started outside this window, by the scheduled task, is also seen here and gives
        // its alerts when it ends.
        _corriaAntes = corre;
    }

    /// <summary>Manda un evento a la portada; sin WebView2 listo no hace nada.</summary>
    internal async Task Evento(string nombre, JsonNode? datos)
    {
        // Errors from posting, such as a disposed control while closing, are ignored; events are
        // best-effort.
        try
        {
            if (_web.CoreWebView2 == null) return;
            var msg = new JsonObject { ["evento"] = nombre, ["datos"] = datos };
            // The page tells events apart from replies by the "evento" key; replies carry "id"
            // instead.
            _web.CoreWebView2.PostWebMessageAsJson(msg.ToJsonString());
        }
        catch { }
        // This method is synchronous underneath; it returns a Task only so callers can await it
        // alongside other work.
        await Task.CompletedTask;
    }

    /// <summary>Abre un archivo de la carpeta base, solo si cae dentro de ella.</summary>
    private void AbrirDeBase(string ruta)
    {
        // Rutas.Dentro returns null for paths that leave the base folder, such as those with "..",
        // and null is treated like a missing file.
        var archivo = Rutas.Dentro(_baseDir, ruta.Replace('/', Path.DirectorySeparatorChar));
        if (archivo == null || !File.Exists(archivo))
        {
            MessageBox.Show(this, "No se encontró el archivo.", "Tablero Fiscal",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The shell opens the file with its associated application.
        Process.Start(new ProcessStartInfo(archivo) { UseShellExecute = true });
    }

    internal static void AbrirExterno(string url)
    {
        // The shell opens the URL with the default browser; failures are ignored, since there is
        // nothing to show them in.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private static Dictionary<string, string> Query(string q)
    {
        var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A pair without "=" becomes a key with an empty value; a repeated key keeps its last
        // value.
        foreach (var par in q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = par.IndexOf('=');
            var k = Uri.UnescapeDataString(i < 0 ? par : par[..i]);
            // A '+' is read as a space, as in form encoding; UnescapeDataString does not do that
            // conversion itself.
            var v = i < 0 ? "" : Uri.UnescapeDataString(par[(i + 1)..].Replace('+', ' '));
            res[k] = v;
        }
        return res;
    }

    // ==================================================================
    // Puente con la página
    // ==================================================================

	private async void OnMensaje(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
		// La portada comunica por `postMessage` sobre su propio origen.
		if (!e.Source.StartsWith($"https://{HostApp}/", StringComparison.OrdinalIgnoreCase)) return;

		// A message that is not JSON is dropped without a reply, so the page's pending call for it
		// never resolves.
		JsonNode? req;
		try { req = JsonNode.Parse(e.WebMessageAsJson); } catch { return; }
		// A missing id gives 0; a non-numeric id throws here, outside any handler, in this async
		// void method.
		int id = req?["id"]?.GetValue<int>() ?? 0;
		string op = req?["op"]?.GetValue<string>() ?? "";
		// A missing or non-object "args" becomes an empty object, so S() returns "" for every key.
		var args = req?["args"] as JsonObject ?? new JsonObject();

		var resp = new JsonObject { ["id"] = id };
		// The rest runs after the message event has returned, so long operations and modal dialogs
		// do not block inside it.
		await Task.Yield();   // la respuesta no vuelve desde dentro del despachador
		try
		{
			// Without a valid licence only the listed operations run; any other returns the
			// licence error as a normal reply.
			if (!_lic.Permitido && !PermitidasSinLicencia.Contains(op))
				throw new InvalidOperationException("La licencia no está vigente.");
			resp["ok"] = true;
			resp["datos"] = await Operacion(op, args);
		}
		catch (Exception ex)
		{
			resp["ok"] = false;
			// Expected errors show just their message; anything else keeps the exception type as a
			// prefix, for support.
			resp["error"] = ex is InvalidOperationException or FileNotFoundException or ArgumentException
				? ex.Message : ex.GetType().Name + ": " + ex.Message;
		}

		// La portada espera la respuesta por id.
		try { _web.CoreWebView2.PostWebMessageAsJson(resp.ToJsonString()); } catch { }
	}

    /// <summary>
    /// Texto de un argumento; si no es una cadena, su representación en texto.
    /// </summary>
    private static string S(JsonObject a, string k)
    {
        // A number or boolean makes GetValue<string> throw, so its JSON text is used instead, for
        // example 13 becomes "13".
        try { return a[k]?.GetValue<string>() ?? ""; } catch { return a[k]?.ToString() ?? ""; }
    }

    /// <summary>
    /// Serializa un objeto al nodo JSON que se manda a la portada. Va por la misma
    /// <see cref="JsonSerializerOptions"/> con la que el programa lee y escribe sus
    /// propios archivos, para que los datos salgan con los mismos nombres en todos
    /// lados.
    /// </summary>
    private static JsonNode? J<T>(T o) => JsonSerializer.SerializeToNode(o, Archivos.Json);

    /// <summary>
    /// RFC del argumento, ya validado y en mayúsculas: lo que se interpola en una
    /// ruta.
    /// </summary>
    private static string Rfc(JsonObject a)
    {
        // Every operation that builds a path from an RFC goes through here, so only values that
        // pass EsRfc reach Rutas.
        var r = S(a, "rfc").Trim().ToUpperInvariant();
        if (!Rutas.EsRfc(r)) throw new ArgumentException("RFC inválido");
        return r;
	}

	/// <summary>
	/// The page name decides the branch; names not handled here fall through to OperacionHistorial,
	/// and are rejected only if it does not handle them either.
	/// </summary>
	private async Task<JsonNode?> Operacion(string op, JsonObject a)
    {
        // La operación entera lee una sola vez la configuración.
        var cfg = Config.Cargar();

        switch (op)
        {
            case "estado":
				// Con CFDI Explorer no se avisa de la actualización.
				var act = Actualizacion.Leer();
				// "estado" is licence-free, so the page can always show the licence state and the
				// updater.
				return new JsonObject
				{
					["version"] = Licencia.Version,
					["licencia"] = J(_lic),
					["actualizacion"] = _lic.Modo != "cfdiexplorer" && act?.Nueva != null
						? J(act.Nueva) : null,
					["corriendo"] = Orquestador.Corriendo(),
					["cola"] = J(Orquestador.LeerCola()),
                    ["proxima"] = Orquestador.ProximaAutomatica()?.ToString("yyyy-MM-ddTHH:mm"),
					// Primera ejecución: la portada ofrece elegir los RFC a los
					// que se les descarga en automático.
					["bienvenida"] = !cfg.BienvenidaVista,
					// «Listo», no «hay carpeta»: hace falta al menos una descarga.
					["resumen_listo"] = ResumenListo(),
					["descargasat"] = File.Exists(Orquestador.BuscarDescargaSat(cfg)),
					["urls"] = J(cfg.Urls),
                    ["raiz"] = cfg.RaizEfectiva,
                };

            case "contribuyentes":
				// En Task.Run para no frenar el hilo de la ventana.
				return J(await Task.Run(() => Contribuyentes.Listar()
					.Select(c => new { c.Rfc, c.Nombre, c.TieneEFirma, vigenteHasta = c.VigenteHasta,
						dias = c.DiasRestantes,
						estado = c.EstadoEFirma, c.UltimaVuelta, codigo = c.CodigoUltimaVuelta,
						textoCodigo = Contribuyentes.TextoCodigo(c.CodigoUltimaVuelta), c.MensajeUltimaVuelta,
						ocupado = c.Ocupado })
					.ToList()));

            case "cobertura":
				// La cobertura de cada RFC sobre los últimos N meses (13 si no se indica).
				int meses = int.TryParse(S(a, "meses"), out var n) && n > 0 && n <= 60 ? n : 13;
				return J(await Task.Run(() => Descargas.Cobertura(
					Contribuyentes.ConEFirma(), cfg.RaizEfectiva, DateTime.Now, meses)));

			case "solicitudes":
				return J(await Task.Run(() => Descargas.SolicitudesParaVer(Rfc(a))));

			case "bitacora":
				return J(await Task.Run(() => Descargas.Bitacora(Rfc(a), S(a, "solicitud"),
					S(a, "llave"), 400)));

			case "visor_meses":
						// This runs on the UI thread, unlike the neighbouring reads.
						return J(Descargas.MesesConDatos(cfg.RaizEfectiva, Rfc(a)));

			case "visor":
                {
                    var rfc = Rfc(a);
                    var mes = S(a, "mes");
                    // The month must be "yyyy-MM", because it is used to build paths below the
                    // download folder.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(mes, @"^\d{4}-\d{2}$"))
                        throw new ArgumentException("Mes inválido");
                    // A null index means this month has never been indexed on this machine; the
                    // result then says so with hay_indice false.
                    var idx = Descargas.LeerIndice(cfg.RaizEfectiva, rfc, mes);
                    // Lo ya validado se lee de lo guardado: no se vuelve a preguntar,
                    // y marca el CFDI que ya se revisó.
                    var estatus = Estatus.Leer(Path.Combine(Rutas.Analisis(rfc), "estatus.json"));
                    var cfdi = new JsonArray();
                    // Each row gets the saved validation status and date when its UUID was already
                    // checked against the SAT.
                    foreach (var r in idx?.cfdi ?? new())
                    {
                        var fila = J(r)!.AsObject();
                        if (estatus.TryGetValue(r.uuid, out var s))
                        { fila["validado"] = s["estatus"]?.DeepClone(); fila["validado_el"] = s["consultado"]?.DeepClone(); }
                        cfdi.Add(fila);
                    }
                    return new JsonObject
                    {
                        ["mes"] = mes,
                        ["actualizado"] = idx?.actualizado,
                        ["cfdi"] = cfdi,
                        // En un equipo aún sin índice, los XML que ya están en el equipo de ese mes.
                        ["hay_indice"] = idx != null,
                        ["xml_en_mes"] = idx == null ? Descargas.XmlEnMes(cfg.RaizEfectiva, rfc, mes) : 0
                    };
                }

            case "abrir_xml":
                {
                    var r = Rfc(a);
                    // "documento" is either "retencion" or "cfdi"; any other value is read as
                    // "cfdi".
                    var ruta = Descargas.RutaXml(cfg.RaizEfectiva, r, S(a, "mes"), S(a, "uuid"),
                        S(a, "direccion"), S(a, "documento") == "retencion" ? "retencion" : "cfdi")
                        ?? throw new FileNotFoundException("Ese CFDI todavía no tiene XML en el equipo.");
                    // Se señala el archivo, no solo la carpeta donde cae.
                    if (S(a, "carpeta") == "1")
                        Process.Start("explorer.exe", $"/select,\"{ruta}\"");
                    else
                        Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
                    return null;
                }

            case "abrir_carpeta":
                {
                    var r = Rfc(a);
                    var mes2 = S(a, "mes");
                    // A seven-character month such as "2024-03" splits into the year "2024" and
                    // the month "03"; any other length opens the RFC folder.
                    var dir = mes2.Length == 7
                        ? Rutas.Dentro(cfg.RaizEfectiva, r, mes2[..4], mes2[5..])
                        : Rutas.Dentro(cfg.RaizEfectiva, r);
                    // La carpeta del mes se crea con el primer XML: si todavía no se descarga
                    // nada, no existe, y el explorador no lo dice.
                    if (dir == null || !Directory.Exists(dir)) throw new FileNotFoundException("La carpeta todavía no existe.");
                    Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
                    return null;
                }

            case "alertas":
                return J(await Task.Run(() => Alertas.Calcular()));

            case "progreso":
                // Los procesos: la cola del orquestador y los trabajos de satdocs.
                return new JsonObject
                {
                    ["corriendo"] = Orquestador.Corriendo(),
                    ["cola"] = J(Orquestador.LeerCola()),
                    ["trabajos"] = J(Trabajos.Lista()),
                    ["proxima"] = Orquestador.ProximaAutomatica()?.ToString("yyyy-MM-ddTHH:mm"),
                };

            case "actualizar":
            // Both operation names start the same full run through LanzarOrquestador.
            case "satdocs_actualizar":
				// Mismo arranque para ambos nombres.
				return JsonValue.Create(LanzarOrquestador(S(a, "rfc")));

			case "revisar_actualizacion":
				// ¿Hay versión nueva? Con CFDI Explorer no se revisa.
				if (_lic.Modo == "cfdiexplorer") return null;
				return J(await Actualizacion.RevisarAsync(cfg, _http, forzar: true));

			case "bienvenida":
				// Los RFC con e.firma y si se encontró SAT Descarga.
				var conFiel = await Task.Run(() => Contribuyentes.Listar().Where(c => c.TieneEFirma)
					.Select(c => new { c.Rfc, c.Nombre, estado = c.EstadoEFirma,
						vigenteHasta = c.VigenteHasta }).ToList());
				return new JsonObject
				{
					["rfcs"] = J(conFiel),
					["descargasat"] = File.Exists(Orquestador.BuscarDescargaSat(cfg)),
				};

			case "bienvenida_vista":
				// Se cerró la bienvenida: no vuelve a mostrarse.
				cfg.BienvenidaVista = true;
				cfg.Guardar();
				// "1" also starts a full run for all RFCs; the licence gate in LanzarOrquestador
				// still applies.
				return S(a, "actualizar") == "1"
					? JsonValue.Create(LanzarOrquestador(null)) : null;

			case "precio":
				// El precio por RFC.
				return await Licencia.PrecioAsync(cfg, _http, _lic.Equipo);

			case "trabajo_iniciar":
				// Procesos de satdocs: reportes, conciliación, sugerencias de
				// materialidad y «Ordenar» (extraer).
				var trRfc = Rfc(a);
				var trTipo = S(a, "tipo");
				var trPeriodo = S(a, "periodo");
				// A missing "opciones" becomes an empty object, so the report generators always
				// receive one.
				var opc = a["opciones"] as JsonObject ?? new JsonObject();
				var sd = SatDocs;
				switch (trTipo)
				{
					case "mat_sugerir":
						return J(Trabajos.Iniciar(trTipo, "Sugerencias de materialidad " + trRfc + " " + trPeriodo,
							trRfc, p => Expedientes.SugerirAsync(cfg, sd, trRfc,
							int.TryParse(trPeriodo, out var a5) ? a5 : DateTime.Now.Year, p)));

					case "mat_zip":
						return J(Trabajos.Iniciar(trTipo, "Expediente de materialidad " + S(opc, "id"),
							trRfc, p => Expedientes.ZipAsync(cfg, sd, trRfc, S(opc, "id"), p)));

					case "bancos":
						return J(Trabajos.Iniciar(trTipo, "Conciliación bancaria " + trRfc + " " + trPeriodo,
							trRfc, p => Expedientes.ConciliarAsync(cfg, sd, trRfc, trPeriodo, p)));

					case "extraer":
						return J(Trabajos.Iniciar(trTipo, "Índice de " + trRfc + " " + trPeriodo, trRfc,
							async p =>
						{
							p("Ordenando los CFDI del mes…");
							var o = new Orquestador(new OpcionesOrquestador { SatDocs = sd, Raiz = cfg.RaizEfectiva });
							// The month's index is written into the RFC's analysis folder as
							// datos-<period>.json.
							var e = await o.ExtraerAsync(trRfc, ["--periodo", trPeriodo],
								Path.Combine(Rutas.Analisis(trRfc), "datos-" + trPeriodo + ".json"), true);
							return new ResultadoReporte(e.Codigo == 0, "", [], e.Codigo == 0 ? "Índice listo."
								: "No se pudo: " + Reportes.Primera(e.Error));
						}));

					default:
						// Report types are checked against Reportes.Tipos; an unknown type never
						// starts a job.
						if (Reportes.Tipos.Contains(trTipo))
							return J(Trabajos.Iniciar(trTipo,
								NombreTipo(trTipo) + " " + trRfc + " " + trPeriodo, trRfc,
								p => Reportes.GenerarAsync(cfg, sd, trRfc, trTipo, trPeriodo, opc, p)));
						throw new ArgumentException("Proceso desconocido: " + trTipo);
				}

			case "trabajo_abrir":
                // Abre el resultado de un proceso del panel de progreso.
                var t = Trabajos.Buscar(int.TryParse(S(a, "id"), out var idT) ? idT : 0)
                    ?? throw new FileNotFoundException("Ese proceso ya no está en la lista.");
                // A job with no main file opens its folder, or the reports folder if it has none.
                if (S(a, "carpeta") == "1" || t.Principal == "")
                {
                    // La carpeta del proceso (o la de reportes) se crea antes de abrirla.
                    var dirT = t.Carpeta != "" ? t.Carpeta : cfg.CarpetaReportesEfectiva;
                    Directory.CreateDirectory(dirT);
                    if (t.Principal != "" && File.Exists(t.Principal))
                        Process.Start("explorer.exe", $"/select,\"{t.Principal}\"");
                    else
                        Process.Start(new ProcessStartInfo(dirT) { UseShellExecute = true });
                }
                else
                    Process.Start(new ProcessStartInfo(DentroDeReportes(cfg, t.Principal))
                    { UseShellExecute = true });
                return null;

            case "captura_leer":
                return Reportes.LeerCaptura(Rfc(a));

            case "mat_estado":
				// An empty id is passed as null.
				return await Expedientes.EstadoAsync(cfg, SatDocs, Rfc(a),
					S(a, "id") is { Length: > 0 } idE ? idE : null);

			case "mat_crear":
				return await Expedientes.CrearAsync(cfg, SatDocs,
					Rfc(a), S(a, "tipo"), S(a, "proveedor"),
					S(a, "proveedor_nombre"),
					int.TryParse(S(a, "ejercicio"), out var k1) ? k1 : DateTime.Now.Year,
					S(a, "titulo"));

			case "mat_marcar":
				return await Expedientes.MarcarAsync(cfg, SatDocs, Rfc(a), S(a, "id"),
					S(a, "casilla"), S(a, "estado"));

			case "mat_agregar":
				using (var dlg = new OpenFileDialog())
				{
					dlg.Title = "Evidencia para el expediente";
					dlg.Filter = "Documentos e imágenes|*.pdf;*.jpg;*.jpeg;*.png;*.docx;*.xlsx;*.xml;*.zip;*.msg;*.eml;*.txt|Todos|*.*";
					// A cancelled dialog returns null and adds nothing to the file.
					if (dlg.ShowDialog(this) != DialogResult.OK) return null;
					return await Expedientes.AgregarAsync(cfg, SatDocs, Rfc(a), S(a, "id"),
						dlg.FileName, S(a, "casilla"));
				}

			case "mat_carpeta":
                {
                    var r = Rfc(a);
                    var id = S(a, "id");
                    // A null result means the RFC and id pair resolves outside the materiality
                    // root, and that is rejected.
                    var p = Rutas.Dentro(Reportes.RaizMaterialidad(cfg), r, id)
                        ?? throw new ArgumentException("Expediente inválido");
                    Directory.CreateDirectory(p);
                    Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
                    return null;
                }

            case "bancos_elegir":
				using (var dlg = new OpenFileDialog())
				{
					dlg.Title = "Estado de cuenta del banco (CSV o Excel .xlsx)";
					dlg.Filter = "Estado de cuenta|*.csv;*.txt;*.xlsx;*.xlsm";
					return dlg.ShowDialog(this) == DialogResult.OK ? JsonValue.Create(dlg.FileName) : null;
				}

			case "bancos_importar":
				// Columnas elegidas a mano en el lector del propio archivo.
				return await Expedientes.ImportarAsync(cfg, SatDocs, Rfc(a), S(a, "archivo"),
					S(a, "banco"), S(a, "cuenta"), a["cols"] as JsonObject);

			case "bancos_resumen":
				return await Expedientes.ResumenBancosAsync(cfg, SatDocs, Rfc(a));

			case "alta_efirma":
                {
                    var dl = Orquestador.BuscarDescargaSat(cfg);
                    if (!File.Exists(dl))
                        throw new FileNotFoundException("No se encontró descargaSAT.exe junto al Tablero ni en la carpeta de CFDI Explorer.");
                    // descargaSAT gets the CFDI root as its only argument, so the folder is
                    // created first.
                    Directory.CreateDirectory(cfg.RaizEfectiva);
                    Process.Start(new ProcessStartInfo(dl)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(dl)!,
                        ArgumentList = { cfg.RaizEfectiva }
                    });
                    return null;
                }

            case "reportes_listar":
                {
                    var r = Rfc(a);
                    var raiz = cfg.CarpetaReportesEfectiva;
                    return new JsonObject
                    {
                        ["carpeta"] = Path.Combine(raiz, r),
                        ["archivos"] = J(Reportes.Listar(cfg, r)
                            .Select(f => new { ruta = f, nombre = Path.GetRelativePath(Path.Combine(raiz, r), f),
                                fecha = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm"), tamano = new FileInfo(f).Length })
                            .ToList()),
                        ["destinatario"] = cfg.Destinatarios.TryGetValue(r, out var d) ? d : ""
                    };
                }

            case "abrir_reporte":
                {
                    var ruta = DentroDeReportes(cfg, S(a, "ruta"));
                    if (S(a, "carpeta") == "1")
                        Process.Start("explorer.exe", $"/select,\"{ruta}\"");
                    else
                        Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
                    return null;
                }

            case "abrir_carpeta_reportes":
                {
                    var raiz = cfg.CarpetaReportesEfectiva;
                    // La entrada viene del cliente: solo un RFC válido puede
                    // caer dentro de la raíz, no «..».
                    var rSolo = S(a, "rfc").ToUpperInvariant();
                    // Any value that is not an RFC opens the reports root itself.
                    if (Rutas.EsRfc(rSolo)) raiz = Path.Combine(raiz, rSolo);
                    Directory.CreateDirectory(raiz);
                    Process.Start(new ProcessStartInfo(raiz) { UseShellExecute = true });
                    return null;
                }

            case "correo_enviar":
                {
                    var rfc = Rfc(a);
                    var archivos = a["archivos"] as JsonArray ?? [];
                    // Every attached file must already exist inside the reports folder; one bad
                    // path aborts the whole send.
                    var rutas = archivos.Select(x => DentroDeReportes(cfg, x!.GetValue<string>())).ToList();
                    if (rutas.Count == 0) throw new ArgumentException("Elige al menos un archivo.");
                    var para = S(a, "para").Trim();
                    // The SMTP password is stored protected and only unprotected at send time.
                    await Correo.EnviarAsync(cfg.Smtp, Config.Desproteger(cfg.Smtp.ContrasenaDpapi),
                        para, S(a, "asunto") is { Length: > 0 } s ? s : "Reporte fiscal " + rfc,
                        S(a, "cuerpo"), rutas);
                    // The address is saved only after a send that did not throw.
                    cfg.Destinatarios[rfc] = para;   // se recuerda para el siguiente reporte
                    cfg.Guardar();
                    return "Enviado a " + para;
                }

            case "config":
                var cv = J(cfg)!.AsObject();
                // La contraseña nunca sale al navegador: sale un indicador.
                cv["Smtp"]!["ContrasenaDpapi"] = string.IsNullOrEmpty(cfg.Smtp.ContrasenaDpapi) ? "" : "guardada";
                cv["CarpetaReportesEfectiva"] = cfg.CarpetaReportesEfectiva;
                cv["RaizEfectiva"] = cfg.RaizEfectiva;
                cv["DescargaSatEfectivo"] = Orquestador.BuscarDescargaSat(cfg);
                return cv;

            case "config_guardar":
                GuardarConfig(cfg, a);
                cfg.Guardar();
                return null;

            case "smtp_probar":
                // The test uses a fresh copy of the config, so testing unsaved settings never
                // saves them.
                var cc = Config.Cargar();
                GuardarConfig(cc, a);
                await Correo.ProbarAsync(cc.Smtp, Config.Desproteger(cc.Smtp.ContrasenaDpapi));
                return "Conexión correcta con el servidor de correo.";

            case "elegir_carpeta":
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Carpeta de reportes";
                    dlg.UseDescriptionForTitle = true;
                    dlg.SelectedPath = S(a, "actual");
                    return dlg.ShowDialog(this) == DialogResult.OK ? JsonValue.Create(dlg.SelectedPath) : null;
                }

            case "elegir_logo":
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Filter = "Imágenes (*.png;*.jpg;*.svg)|*.png;*.jpg;*.jpeg;*.svg";
                    dlg.Title = "Logo del despacho";
                    return dlg.ShowDialog(this) == DialogResult.OK ? JsonValue.Create(dlg.FileName) : null;
                }

			case "estatus_validar":
				{
					// Un CFDI, los marcados o los del mes: la consulta al SAT puede
					// tardar (1.5 s por UUID); el resultado se mezcla con lo ya guardado.
					var rfc = Rfc(a);
					var items = a["items"] as JsonArray ?? [];
					if (items.Count == 0) throw new ArgumentException("Elige al menos un CFDI.");
					// At 1.5 s per UUID, 500 items is about 12.5 minutes; the process limit below
					// is one hour.
					if (items.Count > 500) throw new ArgumentException("Hasta 500 CFDI por validación (1.5 s cada uno).");
					var dir = Rutas.Analisis(rfc);
					Directory.CreateDirectory(dir);
					var lote = Path.Combine(dir, "estatus-lote.json");
					// Only uuid, re, rr and total are copied to the batch file; other fields from
					// the page are dropped.
					var pedido = new JsonArray(items.Select(i => (JsonNode?)new JsonObject
					{
						["uuid"] = i?["uuid"]?.DeepClone(), ["re"] = i?["re"]?.DeepClone(),
						["rr"] = i?["rr"]?.DeepClone(), ["total"] = i?["total"]?.DeepClone(),
					}).ToArray());
					Archivos.EscribirTexto(lote, pedido.ToJsonString());
					var salidaPed = Path.Combine(dir, "estatus-pedido.json");
					var s = await Procesos.EjecutarAsync(SatDocs,
						["estatus", "--lote", lote, "--out", salidaPed], _baseDir, TimeSpan.FromHours(1));
					// Exit code 10 still leads to merging and returning the output file, the same
					// as 0.
					if ((s.Codigo is 0 or 10) && File.Exists(salidaPed))
					{
						// New results are merged into estatus.json, which the "visor" operation
						// reads to mark rows as validated.
						Estatus.Mezclar(Path.Combine(dir, "estatus.json"), salidaPed);
						return Archivos.LeerNodo(salidaPed)?["resultados"]?.DeepClone();
					}
					throw new InvalidOperationException("No se pudo consultar al SAT: " +
						s.Error.Trim().Split('\n').LastOrDefault());
				}

			case "diagnostico":
				// Paquete de diagnóstico de soporte: en el escritorio.
				var zip = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
					$"TableroFiscal-diagnostico-{DateTime.Now:yyyyMMdd-HHmm}.zip");
				// The diagnostic package is written to the desktop, with a timestamp in its name
				// so runs do not overwrite each other.
				await Task.Run(() => Diagnostico.Generar(zip, _lic, null, null, 500));
				Process.Start("explorer.exe", $"/select,\"{zip}\"");
				return zip;

			case "licencia_activar":
				var estA = Licencia.Activar(S(a, "clave"));
				_lic = Licencia.Revisar();
				// A key that is not yet in force still counts as a success; the licence shown will
				// reflect its future start.
				return new JsonObject { ["ok"] = estA.Ok || estA.Estado == EstadoClave.AunNoVigente,
					["mensaje"] = estA.Mensaje, ["licencia"] = J(_lic) };

			case "comprar":
				// La ventana de compra; al cerrarla se revisa de nuevo la licencia.
				using (var v = new FormCompra(Licencia.UrlComprar(cfg, _lic.Equipo),
					Path.Combine(_baseDir, "webview2-compra")))
				{
					v.ShowDialog(this);
					// The licence is read again whatever way the purchase window was closed.
					_lic = Licencia.Revisar();
					return J(_lic);
				}

			case "licencia_pedido":
				// La clave de un pago procesado, por número de pedido.
				var clave = await Licencia.ClaveDePedidoAsync(cfg, _http, S(a, "pedido"), _lic.Equipo);
				// A null key means the order is not yet marked as paid; the page can ask again
				// later.
				if (clave == null)
					throw new InvalidOperationException("Ese pedido todavía no aparece pagado.");
				var e2 = Licencia.Activar(clave);
				_lic = Licencia.Revisar();
				return new JsonObject { ["ok"] = e2.Ok || e2.Estado == EstadoClave.AunNoVigente,
					["mensaje"] = e2.Mensaje, ["licencia"] = J(_lic) };

			case "recuperar":
				using (var resp = await _http.PostAsync(
					cfg.UrlServicio("recuperar"),
					new StringContent(new JsonObject { ["equipo"] = _lic.Equipo }.ToJsonString(), Encoding.UTF8, "application/json")))
				{
					var rj = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
					// The service's "message" wins; otherwise "ok" equal to "1" means the keys
					// were sent.
					return JsonValue.Create(rj?["message"]?.ToString() ??
						(rj?["ok"]?.ToString() == "1" ? "Enviamos tus claves al correo de la compra." : "No se pudo."));
				}

			case "abrir_url":
                var dest = S(a, "url");
                if (!Uri.TryCreate(dest, UriKind.Absolute, out var u2) ||
                    (u2.Scheme != "https" && u2.Scheme != "http")) throw new ArgumentException("Dirección inválida");
                AbrirExterno(dest);
                return null;

			case "avisos":
				// Los avisos que el mensajero ya guardó.
				return J(await Task.Run(() => Avisos.ParaMostrar(null, cfg.MostrarPromociones)
					.Select(x => new { x.Id, x.Rev, x.Tipo, x.Urgente, x.Titulo, x.Texto,
						Liga = Avisos.LigaPermitida(x.Liga) ? x.Liga : "", x.Boton, x.Leido })
					.ToList()));

			case "aviso_evento":
				// El cliente descartó la tarjeta o leyó el aviso.
				var evento = S(a, "evento");
				// Only "descartado" and "leido" can be recorded from the page; "clic" is recorded
				// by the host itself.
				if (evento != "descartado" && evento != "leido")
					throw new ArgumentException("Evento inválido");
				if (!int.TryParse(S(a, "id"), out var idAviso))
					throw new ArgumentException("Aviso inválido");
				Avisos.Registrar(idAviso, evento);
				return null;

			case "aviso_abrir":
				// La liga solo si era la del aviso y está permitida: no se confía
				// en lo que venga de la página.
				if (!int.TryParse(S(a, "id"), out var idLiga))
					throw new ArgumentException("Aviso inválido");
				// The link is looked up by notice id; an address sent by the page is never opened.
				var liga = Avisos.Liga(idLiga);
				if (liga == null || !Avisos.LigaPermitida(liga))
					throw new ArgumentException("Esa liga no está permitida.");
				Avisos.Registrar(idLiga, "clic");
				AbrirExterno(liga);
				return null;
		}

        // ---- El visor detallado ----
        var hist = await OperacionHistorial(op, a, cfg);
        if (hist.Manejado) return hist.Resultado;
        throw new ArgumentException("Operación desconocida: " + op);
    }

	/// <summary>
	/// ¿Ya hay para mostrar la portada y al menos una descarga hecha? Lo que el
	/// tablero escribe después de montar carpetas (consulta del SAT, lote,
	/// expedientes) no cuenta.
	/// </summary>
	private bool ResumenListo()    {
        try
        {
            // Only an index.html together with a datos subfolder that has resultados.json counts
            // as ready.
            if (!File.Exists(Path.Combine(_baseDir, "index.html"))) return false;
            var raiz = Path.Combine(_baseDir, "datos");
            return Directory.Exists(raiz) && Directory.EnumerateDirectories(raiz)
                .Any(d => File.Exists(Path.Combine(d, "resultados.json")));
        }
        catch { return false; }
    }

    private static string NombreTipo(string t) => t switch
    {
        "reporte" => "Reporte fiscal",
        "diot" => "DIOT",
        "conciliar" => "Conciliación con declaraciones",
        "cierre" => "Papeles de cierre",
        "simular" => "Simulador de pago provisional",
        "calendario" => "Calendario de obligaciones",
        _ => t,
    };

    /// <summary>La ruta del argumento solo si cae dentro de la carpeta de reportes.</summary>
    private static string DentroDeReportes(Config cfg, string ruta)
    {
        // GetFullPath resolves ".." in both paths before the prefix is compared.
        var raiz = Path.GetFullPath(cfg.CarpetaReportesEfectiva);
        var archivo = Path.GetFullPath(ruta);
        // A trailing separator is added so a sibling folder whose name starts the same way is not
        // accepted.
        if (!archivo.StartsWith(raiz.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(archivo))
            throw new FileNotFoundException("El archivo no está en la carpeta de reportes.");
        return archivo;
    }

    private static void GuardarConfig(Config cfg, JsonObject a)
    {
        // Only keys that are present are changed; a partial save from the page leaves the other
        // settings as they were.
        if (a["CarpetaReportes"] != null) cfg.CarpetaReportes = S(a, "CarpetaReportes").Trim();
        if (a["Raiz"] != null) cfg.Raiz = S(a, "Raiz").Trim();
        if (a["DescargaSat"] != null) cfg.DescargaSat = S(a, "DescargaSat").Trim();
        if (a["Smtp"] is JsonObject smtp)
        {
            cfg.Smtp.Servidor = S(smtp, "Servidor").Trim();
            // A port outside 1 to 65535 leaves the stored port unchanged.
            if (int.TryParse(S(smtp, "Puerto"), out var p) && p is > 0 and < 65536) cfg.Smtp.Puerto = p;
            // Any other security value falls back to "starttls".
            cfg.Smtp.Seguridad = S(smtp, "Seguridad") is "ssl" or "starttls" or "ninguna"
                ? S(smtp, "Seguridad") : "starttls";
            cfg.Smtp.Usuario = S(smtp, "Usuario").Trim();
            cfg.Smtp.Remitente = S(smtp, "Remitente").Trim();
            cfg.Smtp.NombreRemitente = S(smtp, "NombreRemitente").Trim();
            var nueva = S(smtp, "Contrasena");
            // An empty password field keeps the stored one; BorrarContrasena="1" is checked last,
            // so it wins over a new password.
            if (nueva != "") cfg.Smtp.ContrasenaDpapi = Config.Proteger(nueva);
            if (S(smtp, "BorrarContrasena") == "1") cfg.Smtp.ContrasenaDpapi = "";
        }
        if (a["MostrarPromociones"] != null)
            cfg.MostrarPromociones = S(a, "MostrarPromociones") is "1" or "true" or "True";
        if (a["Marca"] is JsonObject marca)
        {
            cfg.Marca.Nombre = S(marca, "Nombre").Trim();
            cfg.Marca.Logo = S(marca, "Logo").Trim();
        }
        // Solo las direcciones https. La extensión es lo único que no arranca con
        // «https://»: vale vacía o «.dkl».
        if (a["Urls"] is JsonObject urls)
            foreach (var p in typeof(ConfigUrls).GetProperties())
            {
                // Properties are set by reflection, so adding a property to ConfigUrls makes it
                // editable here without any other change.
                if (urls[p.Name] == null) continue;
                var v = S(urls, p.Name).Trim();
                if (p.Name == "Extension"
                    ? v is "" or ".dkl"
                    : v.StartsWith("https://"))
                    p.SetValue(cfg.Urls, v);
            }
    }
}
