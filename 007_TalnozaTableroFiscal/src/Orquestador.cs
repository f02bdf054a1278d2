/*
 * Runs one download round for each RFC that has an e.firma on this machine, guarded by
 * orquestador.lock, which holds the process id and which other processes check through Corriendo.
 * EjecutarAsync takes the lock and writes the initial cola.json. It starts a background task for
 * the SAT blacklists and the satdocs update, then imports IMAP mail. It then runs descargaSAT
 * --vuelta through up to three workers that share one queue, and each round ends with a satdocs
 * month extraction. After the daily cancellation-status pass, it repeats fill rounds while the
 * background task is still running, then writes a summary and returns the worst exit code. Shared
 * state (_cola, the log, cola.json) is guarded by _lk, and every GuardarCola also refreshes the
 * lock's write time, which is how a live run is told apart from a stale one.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Vuelta de descarga de los RFC que tienen e.firma en este equipo, compartida por la
/// ventana y por la tarea programada: corre descargaSAT en modo <c>--vuelta</c> por cada RFC,
/// importa el correo, actualiza las listas del SAT, la consulta de documentos y el estatus
/// de canceladas, y extrae los meses con satdocs. Deja el avance en cola.json para la ventana.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Orquestador
{
    /// <summary>
    /// Returned by EjecutarAsync when another live run holds the lock. When a child process or
    /// satdocs exits with this same value, it is not counted in the worst code and does not appear
    /// in the error list.
    /// </summary>
    public const int CodigoYaCorre = 15;

    /// <summary>
    /// Used as both Mensaje and Explicacion for every item when the descargaSAT found lacks the
    /// --vuelta marker. In that case only local extraction runs.
    /// </summary>
    public const string MensajeSinVuelta = "El descargaSAT.exe instalado es de una versión anterior y no puede descargar solo del SAT (le falta el modo automático). Instala el descargaSAT que acompaña al Tablero Fiscal 1.0.1, o indica su ruta en Configuración → Avanzado.";

    private readonly OpcionesOrquestador _o;

    public Orquestador(OpcionesOrquestador o) => _o = o;

    private string ArchivoCola => Path.Combine(_o.Base, "cola.json");
    private string ArchivoLock => Path.Combine(_o.Base, "orquestador.lock");
    private string ArchivoLog => Path.Combine(_o.Base, "orquestador.log");
    private string ArchivoDiario => Path.Combine(_o.Base, "diario.json");
    private string Listados => Path.Combine(_o.Base, "listados");
    private string Analisis(string rfc) => Path.Combine(_o.Base, "datos", rfc, "analisis");
    /// <summary>
    /// _o.Hoy lets the caller pin the date. Month names, daily once-only checks and the three-month
    /// status range are all derived from it.
    /// </summary>
    private DateTime Hoy => _o.Hoy ?? DateTime.Now;
    /// <summary>
    /// Any origin other than "programado" counts as manual. Only non-manual runs omit --programado
    /// when calling satdocs actualizar.
    /// </summary>
    private bool Manual => _o.Origen != "programado";

    /// <summary>
    /// Guards _cola and its items, the peor tally, the log file and cola.json writes. Queue
    /// workers, the background task and child-process output callbacks all touch these at the same
    /// time.
    /// </summary>
    private readonly object _lk = new();
    /// <summary>
    /// Replaced with a fresh instance at the start of each EjecutarAsync, so a later run never sees
    /// items from an earlier one.
    /// </summary>
    private EstadoCola _cola = new();

    /// <summary>Hay una vuelta corriendo (el lock existe y se refresca).</summary>
    public static bool Corriendo(string? baseDir = null)
    {
        // Static so the window can ask without building an instance. Any I/O error is treated as
        // "not running".
        string lockPath = Path.Combine(baseDir ?? Rutas.Base, "orquestador.lock");
        try
        {
            if (!File.Exists(lockPath)) return false;
            // lock más viejo de 3 h no cuenta —lo refresca la vuelta—
            if (DateTime.Now - File.GetLastWriteTime(lockPath) > TimeSpan.FromHours(3)) return false;
            // The lock text is "pid timestamp", as written by EjecutarAsync, so the first
            // space-separated token is the process id.
            string texto = File.ReadAllText(lockPath).Trim().Split(' ')[0];
            if (int.TryParse(texto, out int pid))
            {
                // GetProcessById throws when no process has that id, which counts as not running.
                // A live process with that id counts as running.
                try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited; }
                catch { return false; }
            }
            // A lock that is fresh but holds no numeric pid is still treated as a running round.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Lets the window read progress without an instance. The result is nullable, as returned by
    /// Archivos.LeerJson.
    /// </summary>
    public static EstadoCola? LeerCola(string? baseDir = null) =>
        Archivos.LeerJson<EstadoCola>(Path.Combine(baseDir ?? Rutas.Base, "cola.json"));

    /// <summary>Próxima vuelta automática programada (o `--vuelta` por la tarea). null si no se conoce.</summary>
    public static DateTime? ProximaAutomatica(string? baseDir = null, DateTime? ahora = null)
    {
        // Steps hour by hour from the last programmed start until the time is no longer before
        // now. For example, last 08:10 and now 10:30 give 09:10, then 10:10, then 11:10 as the
        // result.
        var diario = Archivos.LeerJson<Diario>(Path.Combine(baseDir ?? Rutas.Base, "diario.json"));
        var ultima = Archivos.Fecha(diario?.UltimaProgramada);
        // With no recorded programmed round, or a date that Archivos.Fecha cannot read, the next
        // run is unknown.
        if (ultima is null) return null;
        var next = ultima.Value.AddHours(1);
        var now = ahora ?? DateTime.Now;
        while (next < now) next = next.AddHours(1);
        return next;
    }

    /// <summary>
    /// Sent as forzar=… to descargaSAT only on normal rounds when Forzar is set. Fill rounds never
    /// carry it.
    /// </summary>
    public static readonly string ForzarLlaves = "metadata-R,metadata-E,xml-R,xml-E";

    /// <summary>Lo que se hace una sola vez al día.</summary>
    public sealed class Diario
    {
        public string Listados { get; set; } = "";                      // yyyy-MM-dd listas SAT del día
        public Dictionary<string, string> Estatus { get; set; } = new(); // RFC: último yyyy-MM-dd con el estatus de sus facturas canceladas
        public string UltimaProgramada { get; set; } = "";              // última vuelta programada
    }

    /// <summary>Descarga y extracción de todos los RFC con e.firma. Escribe la cola.json para la ventana.</summary>
    public async Task<int> EjecutarAsync(CancellationToken ct = default)
    {
        // The lock, log and cola files all live in Base, so it must exist before anything is
        // written.
        Directory.CreateDirectory(_o.Base);
        if (Corriendo(_o.Base))
        {
            Log("ya hay un orquestador corriendo; no se hace nada");
            return CodigoYaCorre;
        }
        // The lock is written before any work. The finally block below deletes it on every exit
        // path, including exceptions and cancellation.
        File.WriteAllText(ArchivoLock, $"{Environment.ProcessId} {Archivos.Ahora()}");
        try
        {
            var rfcs = Contribuyentes.ConEFirma(_o.Almacen);
            // The filter compares case-insensitively. An RFC that has no e.firma leaves the list
            // empty, and the summary then says there is no RFC.
            if (!string.IsNullOrEmpty(_o.SoloRfc)) rfcs = rfcs.Where(r => r.Equals(_o.SoloRfc, StringComparison.OrdinalIgnoreCase)).ToList();
            // Every item starts as "En espera" and is saved right away, so the window shows the
            // full list before any download begins.
            _cola = new EstadoCola
            {
                Pid = Environment.ProcessId, Inicio = Archivos.Ahora(),
                Origen = _o.Origen, Forzar = _o.Forzar,
                Items = rfcs.Select(r => new ItemCola { Rfc = r, Detalle = "En espera" }).ToList(),
            };
            GuardarCola();
            Log($"inicio: {rfcs.Count} RFC, {_o.MaxParalelo} en paralelo, origen={_o.Origen}{(_o.Forzar ? " forzar" : "")}");
            // Only programmed rounds stamp UltimaProgramada, and ProximaAutomatica computes the
            // next hourly run from that stamp.
            if (_o.Origen == "programado")
            {
                var d0 = Archivos.LeerJson<Diario>(ArchivoDiario) ?? new Diario();
                d0.UltimaProgramada = Archivos.Ahora();
                Archivos.EscribirJson(ArchivoDiario, d0);
            }

            // Highest non-zero exit code other than CodigoYaCorre across all RFCs. It becomes the
            // process result and the cola's Codigo.
            int peor = 0;
            // Set only when descargaSAT rounds really ran. It gates the fill-round loop further
            // down.
            bool hayVuelta = false;
            // la consulta al SAT y las listas arrancan ya y corren junto con las vueltas de descarga
            Task rapido = _o.SoloDescarga ? Task.CompletedTask : Task.Run(async () =>
            {
                // ListadosAsync still skips itself when diario.json shows the lists were already
                // updated today.
                if (_o.Diarios) await ListadosAsync(ct);
                await SatDocsActualizarAsync(ct);
            }, ct);
            // correo de las cuentas IMAP activas
            if (!_o.SoloDescarga && rfcs.Count > 0 && _o.CuentasImap.Any(c => c.Activa))
            {
                try
                {
                    // Mail is imported before any descargaSAT round. A failure is only logged and
                    // never changes peor.
                    var ci = await Importar.CorreoAsync(_o.Raiz, rfcs, _o.CuentasImap, _o.Base, l => Log("correo: " + l), ct);
                    if (ci.importados > 0) Log("correo: " + ci.Texto());
                }
                catch (Exception e) { Log("correo: " + e.Message); }
            }
            // With the exe missing, every item gets code 40 and still gets its local month
            // extraction, one RFC after another.
            if (rfcs.Count > 0 && !File.Exists(_o.DescargaSat))
            {
                Log("no se encontró descargaSAT.exe; solo se hace el análisis local");
                foreach (var it in _cola.Items)
                {
                    it.Codigo = 40;
                    it.Mensaje = "No se encontró descargaSAT.exe";
                    it.Explicacion = "No se encontró el programa de descarga del SAT (descargaSAT.exe). Revisa la instalación.";
                }
                peor = 40;
                // Extraction runs before the item is marked terminado, so its progress detail
                // shows under the "extrayendo" state.
                foreach (var it in _cola.Items) { await ExtraerMesesAsync(it, ct); Actualizar(it, "terminado", fin: true, detalle: ""); }
                // el resto corre igual
            }
            else if (rfcs.Count > 0 && !SoportaVuelta(_o.DescargaSat))
            {
                Log("descargaSAT.exe no tiene el modo --vuelta (versión anterior); " +
                    "solo se hace el análisis local: " + _o.DescargaSat);
                // The same handling as a missing exe, but the user sees the message that asks for
                // an updated descargaSAT.
                foreach (var it in _cola.Items)
                {
                    it.Codigo = 40;
                    it.Mensaje = MensajeSinVuelta;
                    it.Explicacion = MensajeSinVuelta;
                }
                peor = 40;
                foreach (var it in _cola.Items) { await ExtraerMesesAsync(it, ct); Actualizar(it, "terminado", fin: true, detalle: ""); }
            }
            else if (rfcs.Count > 0)
            {
                hayVuelta = true;
                // All workers dequeue from this one queue, so each RFC is processed by exactly one
                // worker.
                var queue = new ConcurrentQueue<ItemCola>(_cola.Items);
                // The worker count is clamped to 1–3. For example, MaxParalelo 5 gives 3 workers
                // and 0 gives 1.
                await Task.WhenAll(Enumerable.Range(0, Math.Clamp(_o.MaxParalelo, 1, 3)).Select(async _ =>
                {
                    // Cancellation stops workers from taking new RFCs. Items never taken stay "En
                    // espera" in cola.json.
                    while (!ct.IsCancellationRequested && queue.TryDequeue(out var it))
                    {
                        var c = await VueltaAsync(it, ct);
                        // Updated under _lk because several workers finish at the same time. Codes
                        // 10 and 50 leave peor at 50, while 0 and 15 never change it.
                        lock (_lk) { if (c != 0 && c != CodigoYaCorre && c > peor) peor = c; }
                    }
                }));
            }
            // estatus de canceladas de los últimos 3 meses; una vez al día por RFC
            if (_o.Diarios && !_o.SoloDescarga) await EstatusDiarioAsync(rfcs, ct);
            // mientras sigue la consulta al SAT, vueltas de llenado para los RFC a los que les falta
            while (!_o.SoloDescarga && hayVuelta && !rapido.IsCompleted && !ct.IsCancellationRequested)
            {
                // Waits IntervaloLlenado, but if the background task finishes first, the loop ends
                // without another fill pass.
                if (await Task.WhenAny(rapido, Task.Delay(_o.IntervaloLlenado, ct)) == rapido) break;
                // ToList takes a snapshot. FaltaLlenado rereads each RFC's ultima_vuelta.json on
                // every pass, so RFCs drop out once their fill is done.
                foreach (var it in _cola.Items.Where(i => FaltaLlenado(i.Rfc)).ToList())
                {
                    Log($"{it.Rfc}: vuelta de llenado mientras sigue la consulta al SAT");
                    // Fill rounds send neither forzar nor the caller's priority list; only the
                    // stored pending priorities go along.
                    var c = await VueltaAsync(it, ct, llenado: true);
                    lock (_lk) { if (c != 0 && c != CodigoYaCorre && c > peor) peor = c; }
                }
            }
            // Awaiting here also rethrows any exception from the lists/satdocs task. The finally
            // block still removes the lock.
            await rapido;
            IndiceVisor.Invalidar();
            lock (_lk)
            {
                // Counts every request still in an open state across all RFCs. The summary reports
                // these as packages the SAT is preparing.
                _cola.EnPreparacion = rfcs.Sum(r => Descargas.LeerSolicitudes(r, _o.Almacen).solicitudes
                    .Count(x => Descargas.EstadosAbiertos.Contains(x.estado)));
                // Errors are items whose code is not null, 0 or CodigoYaCorre. A satdocs result
                // that starts with ⚠ is added without the marker.
                _cola.Errores = _cola.Items.Where(i => i.Codigo is not (null or 0 or CodigoYaCorre))
                    .Select(i => i.Rfc + ": " + i.Explicacion).ToList();
                if (_cola.SatResultado.StartsWith("⚠")) _cola.Errores.Add(_cola.SatResultado.TrimStart('⚠', ' '));
                _cola.Resumen = ArmarResumen();
                // Final fields are set under the lock, then saved once, so the window never sees
                // "terminado" without the summary.
                _cola.Fase = "terminado"; _cola.Fin = Archivos.Ahora(); _cola.Codigo = peor;
            }
            GuardarCola();
            Log($"fin: código {peor}");
            return peor;
        }
        finally { try { File.Delete(ArchivoLock); } catch { } }
    }

    /// <summary>Resumen de la vuelta para la ventana.</summary>
    private string ArmarResumen()
    {
        // Only codes null and 0 count as clean here. A single RFC that came back with 15 therefore
        // shows as "con avisos".
        int total = _cola.Items.Count;
        int sinError = _cola.Items.Count(i => i.Codigo is null or 0);
        var partes = new List<string>();
        // With two or more RFCs the text reads, for example, "2 de 3 RFC sin problemas…" when one
        // of three has an error code.
        if (total == 0) partes.Add("No hay RFC con e.firma en este equipo.");
        else partes.Add(total == 1
            ? (sinError == 1 ? "Descarga revisada sin problemas." : "La descarga terminó con avisos.")
            : $"{sinError} de {total} RFC sin problemas en la descarga.");
        // Singular or plural noun chosen from the count, e.g. 1 → "paquete", 4 → "paquetes".
        if (_cola.EnPreparacion > 0)
            partes.Add($"El SAT está preparando {_cola.EnPreparacion} {(_cola.EnPreparacion == 1 ? "paquete" : "paquetes")}; " +
                "se revisan solos en la siguiente vuelta (tarda de minutos a horas).");
        if (_cola.SatResultado != "") partes.Add(_cola.SatResultado.TrimStart('⚠', ' '));
        return string.Join(" ", partes);
    }

    /// <summary>La última vuelta del RFC dejó llenado pendiente o solicitudes abiertas.</summary>
    private bool FaltaLlenado(string rfc)
    {
        try
        {
            // Reads the state file that descargaSAT leaves after its round. A missing file means
            // nothing pending.
            var vuelta = Archivos.LeerNodo(Path.Combine(_o.Almacen, rfc, "estado", "ultima_vuelta.json"));
            if (vuelta is null) return false;
            var hoy = (_o.Hoy ?? DateTime.Today).ToString("yyyy-MM-dd");
            bool llenado = (bool?)vuelta["llenado"] ?? false;
            string frenoLlenado = (string?)vuelta["freno_llenado"] ?? "";
            // A fill marked as pending is skipped when freno_llenado already holds today's date,
            // so a fill stopped today is not retried until tomorrow.
            bool llenadoPendiente = llenado && frenoLlenado != hoy;
            // A non-numeric "abiertas" value counts as zero. Any other read error makes the whole
            // check false, so a damaged file never triggers rounds.
            int abiertas = 0; try { abiertas = (int?)vuelta["abiertas"] ?? 0; } catch { }
            return llenadoPendiente || abiertas > 0;
        }
        catch { return false; }
    }

    private async Task<int> VueltaAsync(ItemCola it, CancellationToken ct, bool llenado = false)
    {
        Actualizar(it, "descargando", inicio: true,
            detalle: "Pidiendo tus CFDI al SAT (el SAT tarda de minutos a horas en prepararlos; te avisamos)…");
        // Trailing slashes are trimmed from raiz before it is passed as a key=value argument.
        var args = new List<string> { "--vuelta", "rfc=" + it.Rfc, "raiz=" + _o.Raiz.TrimEnd('\\', '/') };
        if (_o.Forzar && !llenado) args.Add("forzar=" + ForzarLlaves);
        // The config file is written only when settings differ from 5 history years with
        // retentions on. If the write fails, the round runs without config=.
        if (_o.HistorialAnios != 5 || !_o.Retenciones)
        {
            string cfgv = Path.Combine(_o.Base, "vuelta-config.json");
            try
            {
                Archivos.EscribirTexto(cfgv, new JsonObject
                {
                    ["historial_anios"] = _o.HistorialAnios,
                    ["retenciones"] = _o.Retenciones,
                }.ToJsonString());
                args.Add("config=" + cfgv);
            }
            catch { }
        }
        // Pending priorities are kept per RFC. The caller's list is added only on normal rounds,
        // and only for the RFC named in SoloRfc when one is set. Union drops duplicates.
        var prio = Priorizados.Pendientes(_o.Base, it.Rfc);
        if (_o.Priorizar != "" && !llenado
            && (_o.SoloRfc == null || _o.SoloRfc.Equals(it.Rfc, StringComparison.OrdinalIgnoreCase)))
            prio = prio.Union(_o.Priorizar.Split(',', StringSplitOptions.RemoveEmptyEntries)).ToList();
        if (prio.Count > 0) args.Add("priorizar=" + string.Join(",", prio));
        // Each output line is forwarded live to DetalleVuelta, so the progress bar follows
        // descargaSAT's events while it runs.
        SalidaProceso r = await Procesos.EjecutarAsync(_o.DescargaSat, args,
            directorio: Path.GetDirectoryName(_o.DescargaSat), tiempoMaximo: _o.TiempoVuelta,
            onSalida: l => DetalleVuelta(it, l), ct: ct);
        string mensaje = "";
        // Scans from the last line backwards. The first line that parses as JSON and has "mensaje"
        // wins; other lines are ignored.
        foreach (string linea in r.Salida.Split('\n').Reverse())
        {
            try
            {
                var nodo = JsonNode.Parse(linea.Trim());
                if (nodo?["mensaje"] != null) { mensaje = (string)nodo["mensaje"]!; break; }
            }
            catch { }
        }
        // A timeout or a negative exit code maps to 50. For example, -1 gives 50 with the message
        // taken from stderr.
        int code = r.Tiempo ? 50 : r.Codigo < 0 ? 50 : r.Codigo;
        if (r.Tiempo) mensaje = "La vuelta tardó demasiado y se detuvo";
        else if (r.Codigo == -1) mensaje = r.Error.Trim();
        // When no message was found, the text for the code is used, e.g. 50 after an unexpected
        // negative exit.
        if (mensaje == "") mensaje = Contribuyentes.TextoCodigo(code);
        if (prio.Count > 0)
        {
            // quita de la cola los priorizados que la vuelta ya atendió
            var vr = Archivos.LeerNodo(Path.Combine(_o.Almacen, it.Rfc, "estado", "ultima_vuelta.json"));
            var cumplidos = vr?["priorizados"] is JsonArray pv
                ? pv.Select(x => x?.ToString() ?? "").ToList() : new List<string>();
            Priorizados.Quitar(_o.Base, it.Rfc, cumplidos);
        }
        it.Codigo = code; it.Mensaje = mensaje;
        // On success the explanation stays empty, so the item never enters the final Errores list.
        it.Explicacion = code == 0 ? "" : Mensajes.Explicar(mensaje, code);
        Log($"{it.Rfc}: descargaSAT código {code} {Recortar(mensaje)}");
        // Extraction comes after the download so the XML just fetched gets indexed in the same
        // round.
        await ExtraerMesesAsync(it, ct);
        Actualizar(it, "terminado", fin: true, detalle: "");
        return code;
    }

    /// <summary>Línea de descargaSAT → detalle de la barra.</summary>
    private void DetalleVuelta(ItemCola it, string linea)
    {
        try
        {
            // Non-JSON lines and unknown events leave the detail unchanged. The state is always
            // kept as it was.
            var ev = JsonNode.Parse(linea.Trim())?["evento"]?.ToString() ?? "";
            string? rastro = ev switch
            {
                "integridad" => "Revisando que no falte ningún CFDI…",
                "solicitada" => "Solicitud enviada al SAT; el SAT la prepara (de minutos a horas)…",
                "verificada" => "Verificando con el SAT las solicitudes pendientes…",
                "descargado" or "paquete" or "descarga" => "Descargando paquetes del SAT…",
                "extraer" or "extraido" => "Guardando los XML en tu carpeta…",
                _ => null,
            };
            if (rastro != null) Actualizar(it, it.Estado, detalle: rastro);
        }
        catch { }
    }

    private async Task ExtraerMesesAsync(ItemCola it, CancellationToken ct)
    {
        // Without satdocs, or without the RFC's downloaded folder, there is nothing to extract.
        if (!File.Exists(_o.SatDocs)) return;
        if (!Directory.Exists(Path.Combine(_o.Raiz, it.Rfc))) return;
        // Items already marked terminado keep that state; otherwise the extraction shows under
        // "extrayendo".
        string estado = it.Estado == "terminado" ? "terminado" : "extrayendo";
        // primero los recientes (mes actual y el anterior); después los del historial
        var recientes = new[] { Hoy.ToString("yyyy-MM"), Hoy.AddMonths(-1).ToString("yyyy-MM") };
        // The yyyy-MM strings sort in chronological order, so the first and last entries give the
        // range ends.
        var viejos = Descargas.MesesSinIndice(_o.Raiz, it.Rfc)
            .Where(m => !recientes.Contains(m)).OrderBy(m => m).ToList();
        if (viejos.Count > 0)
        {
            Actualizar(it, estado, detalle: $"Ordenando los CFDI que ya tenías ({viejos.Count} {(viejos.Count == 1 ? "mes" : "meses")})…");
            // un solo extraer del primer al último mes sin índice
            var desde = DateTime.ParseExact(viejos[0] + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var hasta = DateTime.ParseExact(viejos[^1] + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                .AddMonths(1).AddDays(-1);
            // This output file only serves to produce the indexes and is deleted afterwards.
            var tmp = Path.Combine(Analisis(it.Rfc), "datos-indices.json");
            var r = await ExtraerAsync(it.Rfc,
                new[] { "--desde", desde.ToString("yyyy-MM-dd"), "--hasta", hasta.ToString("yyyy-MM-dd") }, tmp, indices: true, ct: ct);
            Log($"{it.Rfc}: extraer {viejos[0]} a {viejos[^1]} (índices): código {r.Codigo} {ResumenExtraer(r)}");
            try { File.Delete(tmp); } catch { }
        }
        foreach (var p in recientes)
        {
            Actualizar(it, estado, detalle: $"Ordenando los CFDI de {p}…");
            // The two recent months are re-extracted on every round, and their datos-yyyy-MM.json
            // files are kept.
            var r = await ExtraerAsync(it.Rfc, new[] { "--periodo", p }, Path.Combine(Analisis(it.Rfc), $"datos-{p}.json"), indices: true, ct: ct);
            Log($"{it.Rfc}: extraer {p}: código {r.Codigo} {ResumenExtraer(r)}");
        }
    }

    private static string ResumenExtraer(SalidaProceso s)
    {
        // On failure the trimmed stderr is returned; otherwise the last JSON line with "cfdi"
        // gives the counts.
        if (s.Codigo != 0) return Recortar(s.Error);
        foreach (string linea in s.Salida.Split('\n').Reverse())
        {
            try
            {
                var nodo = JsonNode.Parse(linea.Trim());
                if (nodo?["cfdi"] != null)
                    return $"{nodo["cfdi"]} CFDI, {nodo["xml_leidos"]} XML leídos, " +
                        $"{(nodo["indices"] as JsonArray)?.Count ?? 0} índices";
            }
            catch { }
        }
        return "";
    }

    /// <summary>satdocs extraer del periodo dado al archivo <paramref name="salida"/>.</summary>
    public Task<SalidaProceso> ExtraerAsync(string rfc, IEnumerable<string> periodo, string salida, bool indices,
        CancellationToken ct = default)
    {
        // Creates the output folder first, so callers can point at analysis folders that do not
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(salida)!);
        var args = new List<string> { "extraer", "--rfc", rfc };
        args.AddRange(periodo);                            // --periodo yyyy-MM | --desde --hasta
        args.AddRange(new[] { "--xml-dir", _o.Raiz, "--estado-dir", Path.Combine(_o.Almacen, rfc, "estado"), "--out", salida });
        // Optional inputs are added only when present: the blacklist folder and the RFC's merged
        // cancellation status.
        if (Directory.Exists(Listados)) args.AddRange(new[] { "--listados-dir", Listados });
        // el estatus de canceladas de todo el RFC se cruza también en el extraer
        string estRfc = Path.Combine(Analisis(rfc), "estatus.json");
        if (File.Exists(estRfc)) args.AddRange(new[] { "--estatus", estRfc });
        // Callers that only need the data pass indices: false, e.g. the three-month status batch.
        if (!indices) args.Add("--sin-indice");
        // tope de 20 minutos
        return Procesos.EjecutarAsync(_o.SatDocs, args, _o.Base, tiempoMaximo: TimeSpan.FromMinutes(20), ct: ct);
    }

    private async Task ListadosAsync(CancellationToken ct)
    {
        if (!File.Exists(_o.SatDocs)) return;
        var diario = Archivos.LeerJson<Diario>(ArchivoDiario) ?? new Diario();
        string hoy = Hoy.ToString("yyyy-MM-dd");
        // Runs at most once per day, tracked by the Listados date in diario.json.
        if (diario.Listados == hoy) return;
        lock (_lk) { _cola.Listas = "Revisando listas negras del SAT (69, 69-B y 69-B Bis)…"; }
        GuardarCola();
        Directory.CreateDirectory(Listados);
        var r = await Procesos.EjecutarAsync(_o.SatDocs, new[] { "listados", "actualizar", "--dir", Listados },
            _o.Base, tiempoMaximo: TimeSpan.FromMinutes(30), ct: ct);
        Log($"listados 69/69-B: código {r.Codigo}");
        // Reread before writing because other parts of this run also write diario.json while the
        // download took place.
        diario = Archivos.LeerJson<Diario>(ArchivoDiario) ?? new Diario();
        // Codes 0 and 10 mark the day as done. Any other code leaves it for a retry on a later
        // round that day.
        if (r.Codigo is 0 or 10) diario.Listados = hoy;
        Archivos.EscribirJson(ArchivoDiario, diario);
        lock (_lk) { _cola.Listas = ""; }
        GuardarCola();
    }

    /// <summary>
    /// Estatus de las canceladas de los últimos 3 meses de cada RFC: extrae el lote con satdocs,
    /// consulta su estatus y, si termina bien, lo mezcla en estatus.json. Una vez al día por RFC.
    /// </summary>
    private async Task EstatusDiarioAsync(List<string> rfcs, CancellationToken ct)
    {
        if (!File.Exists(_o.SatDocs)) return;
        string hoy = Hoy.ToString("yyyy-MM-dd");
        foreach (var rfc in rfcs)
        {
            if (ct.IsCancellationRequested) break;
            var diario = Archivos.LeerJson<Diario>(ArchivoDiario) ?? new Diario();
            // Skips RFCs whose status was already updated today, according to diario.json.
            if (diario.Estatus.TryGetValue(rfc, out var prev) && prev == hoy) continue;
            // sin carpeta descargada no hay de qué consultar
            if (!Directory.Exists(Path.Combine(_o.Raiz, rfc))) continue;
            lock (_lk) { _cola.Listas = $"Revisando en el SAT si se canceló algún CFDI de los últimos 3 meses ({rfc})…"; }
            GuardarCola();
            // del primer día de hace 2 meses a hoy
            var inicio = new DateTime(Hoy.Year, Hoy.Month, 1).AddMonths(-2);
            var lote = Path.Combine(Analisis(rfc), "datos-3meses.json");
            var r = await ExtraerAsync(rfc,
                new[] { "--desde", inicio.ToString("yyyy-MM-dd"), "--hasta", Hoy.ToString("yyyy-MM-dd") },
                lote, indices: false, ct: ct);
            // A failed extraction is not stamped in diario.json, so the RFC is retried on the next
            // round.
            if (r.Codigo != 0) { Log($"{rfc}: extraer 3 meses código {r.Codigo}"); continue; }
            string nuevo = Path.Combine(Analisis(rfc), "estatus-diario.json");
            var args = new List<string> { "estatus", "--lote", lote, "--out", nuevo };
            // The --max limit is sent only when MaxEstatusDiario is positive.
            if (_o.MaxEstatusDiario > 0) args.AddRange(new[] { "--max", _o.MaxEstatusDiario.ToString() });
            var s = await Procesos.EjecutarAsync(_o.SatDocs, args, _o.Base, tiempoMaximo: TimeSpan.FromHours(2), ct: ct);
            // Only codes 0 or 10 with an output file merge into estatus.json and stamp today.
            // Anything else is retried on the next round.
            if (s.Codigo is 0 or 10 && File.Exists(nuevo))
            {
                Estatus.Mezclar(Path.Combine(Analisis(rfc), "estatus.json"), nuevo);
                // al terminar con éxito: queda el estatus base y la fecha del día
                diario = Archivos.LeerJson<Diario>(ArchivoDiario) ?? new Diario();
                diario.Estatus[rfc] = hoy;
                Archivos.EscribirJson(ArchivoDiario, diario);
            }
            Log($"{rfc}: estatus diario código {s.Codigo}");
        }
        lock (_lk) { _cola.Listas = ""; }
        GuardarCola();
    }

    private async Task SatDocsActualizarAsync(CancellationToken ct)
    {
        if (!File.Exists(_o.SatDocs)) return;
        var args = new List<string> { "actualizar", "--base", _o.Base, "--almacen", _o.Almacen };
        if (!Manual) args.Add("--programado");
        if (!string.IsNullOrEmpty(_o.SoloRfc)) args.AddRange(new[] { "--rfc", _o.SoloRfc });
        // Set from the output callback so each step label can name the RFC that satdocs is working
        // on.
        string rfcActual = "";
        int intento = 0;
        SalidaProceso s;
        while (true)
        {
            lock (_lk) { _cola.Sat = "Consultando al SAT tu constancia, opinión, buzón y declaraciones…"; }
            GuardarCola();
            s = await Procesos.EjecutarAsync(_o.SatDocs, args, _o.Base, tiempoMaximo: TimeSpan.FromHours(1),
                onSalida: l =>
                {
                    // satdocs anuncia cada RFC con "== RFC ==" y luego sus pasos
                    string t = l.Trim();
                    // A header line like "== RFC ==" switches the current RFC; the following step
                    // lines are labeled with it.
                    if (t.StartsWith("== ") && t.EndsWith(" ==")) rfcActual = t.Trim('=', ' ');
                    var paso = Mensajes.PasoSatDocs(t);
                    if (paso != null)
                    {
                        lock (_lk) _cola.Sat = rfcActual != "" ? paso + " (" + rfcActual + ")" : paso;
                        GuardarCola();
                    }
                }, ct: ct);
            // código 15 = otra actualización en curso: se reintenta tras EsperaOcupado, hasta
            // ReintentosOcupado veces; si sigue ocupado, queda para la próxima vuelta
            if (s.Codigo != CodigoYaCorre || intento >= _o.ReintentosOcupado || ct.IsCancellationRequested) break;
            intento++;
            Log($"satdocs actualizar: ocupado (otra actualización en curso); reintento {intento} en {_o.EsperaOcupado.TotalSeconds:0} s");
            lock (_lk) { _cola.Sat = "Esperando a que termine otra consulta al SAT…"; }
            GuardarCola();
            try { await Task.Delay(_o.EsperaOcupado, ct); }
            catch (OperationCanceledException) { break; }
        }
        // programado.log queda con el último resultado
        try
        {
            // Overwritten on each call. The base and store paths are left out of the logged
            // command.
            File.WriteAllText(Path.Combine(_o.Base, "programado.log"),
                $"{DateTime.Now:s} satdocs {string.Join(' ', args.Where(a => a != _o.Base && a != _o.Almacen))}\r\n" +
                $"{s.Error}[código {s.Codigo}]\r\n");
        }
        catch { }
        Log($"satdocs actualizar{(Manual ? "" : " --programado")}: código {s.Codigo}");
        // Failure detail lines start with "✗ " on stderr and are cut to 200 characters each.
        var detalles = s.Error.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("✗ "))
            .Select(x => Mensajes.Recortar(x[2..], 200)).ToList();
        // Code 10 shows up to three details and other failures up to two. The leading ⚠ is what
        // EjecutarAsync uses to copy the text into Errores.
        string resultado = s.Codigo switch
        {
            0 => "Constancia, opinión, buzón y declaraciones al día (lo consultado hace poco no se repite).",
            CodigoYaCorre => "⚠ No se pudo consultar la constancia, la opinión, el buzón ni las declaraciones " +
                "porque otra consulta seguía en curso; se intentará en la siguiente vuelta.",
            10 => "⚠ Algunos documentos del SAT no se pudieron consultar: " + string.Join("; ", detalles.Take(3)),
            _ => "⚠ No se pudieron consultar los documentos del SAT: " +
                Mensajes.Explicar(string.Join("; ", detalles.Take(2)), s.Codigo),
        };
        lock (_lk) { _cola.Sat = ""; _cola.SatResultado = resultado; }
        GuardarCola();
    }

    /// <summary>
    /// A null detalle leaves the current detail as it was. The file is saved after the lock is
    /// released.
    /// </summary>
    private void Actualizar(ItemCola it, string estado, bool inicio = false, bool fin = false, string? detalle = null)
    {
        lock (_lk)
        {
            it.Estado = estado;
            if (detalle != null) it.Detalle = detalle;
            if (inicio) it.Inicio = Archivos.Ahora();
            if (fin) it.Fin = Archivos.Ahora();
        }
        GuardarCola();
    }

    private void GuardarCola()
    {
        lock (_lk)
        {
            // Each save also touches the lock's write time, which keeps Corriendo's three-hour
            // window open while progress is reported.
            try { Archivos.EscribirJson(ArchivoCola, _cola); } catch { }
            try { File.SetLastWriteTime(ArchivoLock, DateTime.Now); } catch { }
        }
    }

    private void Log(string m)
    {
        lock (_lk)
        {
            try
            {
                // 2 << 20 is 2,097,152 bytes. Past that size the log is moved to .1, replacing any
                // earlier copy.
                if (File.Exists(ArchivoLog) && new FileInfo(ArchivoLog).Length > 2 << 20)
                    File.Move(ArchivoLog, ArchivoLog + ".1", true);
                // Each line carries a timestamp and the process id, written as UTF-8 without a
                // BOM.
                File.AppendAllText(ArchivoLog, $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss} [{Environment.ProcessId}] {m}\r\n",
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }

    private static string Recortar(string s)
    {
        // Newlines become spaces so a child's message fits on one log line, and it is cut to 300
        // characters.
        s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length > 300 ? s[..300] : s;
    }

    /// <summary>El ejecutable trae el modo --vuelta (se busca la marca en UTF-16).</summary>
    public static bool SoportaVuelta(string exe)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(exe);
            // Files that do not start with "MZ" are assumed to support the mode and are tried
            // anyway.
            if (bytes.Length < 2 || bytes[0] != (byte)'M' || bytes[1] != (byte)'Z') return true; // no es PE: se intenta igual
            // Searches the whole file for the UTF-16LE bytes of "--vuelta".
            return new ReadOnlySpan<byte>(bytes).IndexOf(MarcaVuelta) >= 0;
        }
        catch { return true; } // si no se puede leer, se intenta igual
    }

    private static readonly byte[] MarcaVuelta = System.Text.Encoding.Unicode.GetBytes("--vuelta");

    /// <summary>
    /// Ruta de descargaSAT.exe: la configurada; si no, junto a la app o instalada en Program Files,
    /// de preferencia una que tenga el modo --vuelta.
    /// </summary>
    public static string BuscarDescargaSat(Config cfg)
    {
        // An existing configured path wins even when it lacks --vuelta.
        if (!string.IsNullOrWhiteSpace(cfg.DescargaSat) && File.Exists(cfg.DescargaSat)) return cfg.DescargaSat;
        string junto = Path.Combine(AppContext.BaseDirectory, "descargaSAT.exe");
        var candidatos = new List<string>();
        // primero junto a la app
        foreach (string ruta in new[] { junto, Path.Combine(AppContext.BaseDirectory, "descargasat", "descargaSAT.exe") })
        {
            if (File.Exists(ruta)) candidatos.Add(ruta);
        }
        // después instaladas (SAT CFDI primero, luego cualquier descargaSAT.exe)
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            // Searches the vendor folder under both Program Files locations, up to three levels
            // deep, skipping folders it cannot read.
            string dirTalnoza = Path.Combine(Environment.GetFolderPath(pf), "Talnoza");
            if (!Directory.Exists(dirTalnoza)) continue;
            try
            {
                candidatos.AddRange(Directory.EnumerateFiles(dirTalnoza, "descargaSAT.exe",
                        new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true })
                    .OrderByDescending(x => x.Contains("CFDI", StringComparison.OrdinalIgnoreCase)));
            }
            catch { }
        }
        // primero una con --vuelta (un instalado viejo no estorba si hay uno nuevo)
        return candidatos.FirstOrDefault(SoportaVuelta) ?? candidatos.FirstOrDefault() ?? junto;
    }

    /// <summary>
    /// Opciones de la vuelta desde la configuración guardada.
    /// </summary>
    public static OpcionesOrquestador Opciones(Config cfg, bool forzar, string origen, string? rfc = null,
        string priorizar = "", bool soloDescarga = false) => new()
    {
        Priorizar = priorizar,
        SoloDescarga = soloDescarga,
        HistorialAnios = Math.Max(1, cfg.HistorialEjercicios - 1),
        Retenciones = cfg.DescargarRetenciones,
        CuentasImap = cfg.CuentasImap,
        DescargaSat = BuscarDescargaSat(cfg),
        SatDocs = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "satdocs.exe" : "satdocs"),
        Raiz = cfg.RaizEfectiva,
        MaxParalelo = cfg.MaxParalelo,
        MaxEstatusDiario = cfg.MaxEstatusDiario,
        Forzar = forzar,
        Origen = origen,
        SoloRfc = rfc,
    };
}
