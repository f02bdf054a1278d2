/*
 * Runs the TableroFiscal program inside the test process and talks to it as its page would. The
 * constructor builds a temporary folder tree, points the TABLERO_* environment variables at it and
 * seeds one RFC with e.firma files, state, a log and a month holding two CFDI plus their index.
 * Abrir must come next: it queues the program's entry point on the one shared STA thread and waits
 * for the new FormTablero and its navigated CoreWebView2. Pedir and Datos then post {id, op, args}
 * messages and block until the MensajePublicado handler matches the reply by id, while event
 * messages go to Eventos. SmtpDePrueba is a loopback SMTP listener that keeps each message body it
 * receives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Talnoza.TableroFiscal;

namespace TableroFiscal.Tests
{
    /// <summary>
    /// Arranca TableroFiscal (su Main, con los argumentos que da el usuario) en su propio hilo de
    /// interfaz, con carpetas propias, y hace de página: manda {id, op, args} por el WebView2
    /// sustituto y espera la respuesta {id, ok, datos|error}.
    /// </summary>
    sealed class TableroVentana : IDisposable
    {
        /// <summary>
        /// The taxpayer under test: the folder name under Almacen and Raiz, and the emitter of one
        /// seeded CFDI and the receiver of the other.
        /// </summary>
        public const string Rfc = "AAA010101AAA";
        /// <summary>
        /// Per-instance folders, all under Dir; Dispose deletes Dir with everything under it.
        /// </summary>
        public readonly string Dir, Base, Almacen, Raiz, LicenciaDir, Reportes;
        /// <summary>El mes con CFDI (el anterior al actual, dentro de la cobertura) y sus UUID.</summary>
        public readonly string Mes = DateTime.Now.AddMonths(-1).ToString("yyyy-MM");
        /// <summary>
        /// Fixed UUIDs of the two seeded CFDI; they name the XML files and the index rows, so tests
        /// can look them up.
        /// </summary>
        public const string UuidEmitido = "11111111-2222-3333-4444-555555555555";
        public const string UuidRecibido = "66666666-7777-8888-9999-000000000000";
        /// <summary>
        /// Every environment variable the constructor sets; Dispose sets each back to null so one
        /// instance's folders are not seen by the next.
        /// </summary>
        static readonly string[] Variables = { "TABLERO_BASE", "TABLERO_ALMACEN", "TABLERO_RAIZ", "TABLERO_LICENCIA_DIR", "TABLERO_PROGRAMDATA" };

        /// <summary>
        /// Un solo hilo de ventanas para todo el proceso: en Mono el contexto de sincronización
        /// de Windows Forms queda atado al primer hilo que lo crea, y los await de un segundo
        /// hilo de ventanas no vuelven nunca. Cada arranque del programa corre en él, uno tras otro.
        /// </summary>
        static readonly BlockingCollection<Action> HiloDeVentanas = IniciarHilo();
        /// <summary>
        /// Creates the queue and its single consumer thread, which runs queued actions one after
        /// another until the queue is completed; it is STA for Windows Forms, and as a background
        /// thread it does not keep the test host alive while it waits for work.
        /// </summary>
        static BlockingCollection<Action> IniciarHilo()
        {
            var cola = new BlockingCollection<Action>();
            var h = new Thread(() => { foreach (var a in cola.GetConsumingEnumerable()) a(); });
            h.SetApartmentState(ApartmentState.STA);
            h.IsBackground = true;
            h.Start();
            return cola;
        }
        /// <summary>
        /// Starts set, so Dispose without Abrir does not wait; Abrir resets it and the queued
        /// action sets it in finally once Main returns or throws.
        /// </summary>
        readonly ManualResetEventSlim _terminado = new ManualResetEventSlim(true);
        public Form Form;
        public CoreWebView2 Core;
        /// <summary>
        /// Pending requests by id: Pedir adds one and the MensajePublicado handler removes and
        /// completes it when a reply with that id arrives.
        /// </summary>
        readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _esperas = new ConcurrentDictionary<int, TaskCompletionSource<JsonNode>>();
        /// <summary>
        /// Messages carrying an evento field, in arrival order; these never complete a request.
        /// </summary>
        public readonly ConcurrentQueue<JsonNode> Eventos = new ConcurrentQueue<JsonNode>();
        /// <summary>
        /// Last request id; Interlocked.Increment in Pedir makes the first id 1 and keeps ids
        /// unique across threads.
        /// </summary>
        int _id;

        /// <summary>
        /// Folders, variables, config.json and the seeded data are all in place before Abrir starts
        /// Main.
        /// </summary>
        public TableroVentana()
        {
            // The first 8 hex digits of a new GUID give each instance its own folder under the
            // temp path, for example tablero-3f9a0c12.
            Dir = Path.Combine(Path.GetTempPath(), "tablero-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Base = Path.Combine(Dir, "base"); Almacen = Path.Combine(Dir, "almacen"); Raiz = Path.Combine(Dir, "cfdi");
            LicenciaDir = Path.Combine(Dir, "licencia"); Reportes = Path.Combine(Dir, "reportes");
            foreach (var d in new[] { Base, Almacen, Raiz, LicenciaDir, Reportes }) Directory.CreateDirectory(d);
            Environment.SetEnvironmentVariable("TABLERO_BASE", Base);
            Environment.SetEnvironmentVariable("TABLERO_ALMACEN", Almacen);
            Environment.SetEnvironmentVariable("TABLERO_RAIZ", Raiz);
            Environment.SetEnvironmentVariable("TABLERO_LICENCIA_DIR", LicenciaDir);
            // ProgramData only gets a path; unlike the five folders above it is not created here.
            Environment.SetEnvironmentVariable("TABLERO_PROGRAMDATA", Path.Combine(Dir, "programdata"));
            // Portal, actualización y latido apuntan a un puerto cerrado de este equipo.
            File.WriteAllText(Path.Combine(Base, "config.json"), new JsonObject
            {
                ["CarpetaReportes"] = Reportes,
                ["Urls"] = new JsonObject
                {
                    ["Licencias"] = "https://127.0.0.1:9/tablero/v1/",
                    ["Actualizacion"] = "https://127.0.0.1:9/tablerofiscal.json",
                },
            }.ToJsonString());
            IndiceVisor.Invalidar();

            // El RFC como lo deja descargaSAT: e.firma, estado, bitácora y el mes con su índice.
            var caja = Path.Combine(Almacen, Rfc);
            Directory.CreateDirectory(Path.Combine(caja, "estado"));
            foreach (var f in new[] { "e.firma.cer", "e.firma.key", "e.firma.pwd" }) File.WriteAllText(Path.Combine(caja, f), "x");
            // The fin time is the current local time, so the last run always has a recent stamp
            // whenever the test runs.
            File.WriteAllText(Path.Combine(caja, "estado", "ultima_vuelta.json"),
                "{\"fin\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\",\"codigo\":0,\"mensaje\":\"Vuelta completa\"}");
            // One request, S-1, covering day 01 to day 28 of Mes, already downloaded with one new
            // file.
            File.WriteAllText(Path.Combine(caja, "estado", "solicitudes.json"),
                "{\"version\":1,\"rfc\":\"" + Rfc + "\",\"solicitudes\":[{\"id\":\"S-1\",\"clase\":\"CFDI\",\"tipo\":\"R\",\"desde\":\"" + Mes +
                "-01\",\"hasta\":\"" + Mes + "-28\",\"estado\":\"descargada\",\"creada\":\"" + Mes + "-28T10:00:00\",\"nuevos\":1}]}");
            // Two JSON lines for S-1, each ending in \n: the request and then its package, five
            // minutes later.
            File.WriteAllText(Path.Combine(caja, "bitacora.jsonl"),
                "{\"fecha\":\"" + Mes + "-28T10:00:00\",\"solicitud\":\"S-1\",\"evento\":\"solicitud\",\"mensaje\":\"Enviada al SAT\"}\n" +
                "{\"fecha\":\"" + Mes + "-28T10:05:00\",\"solicitud\":\"S-1\",\"evento\":\"paquete\",\"mensaje\":\"1 nuevo\"}\n");
            // Raiz/Rfc/yyyy/MM, split from Mes: the first four characters give the year and
            // everything after the dash the month.
            var mes = Path.Combine(Raiz, Rfc, Mes.Substring(0, 4), Mes.Substring(5));
            Directory.CreateDirectory(Path.Combine(mes, "Emitidos"));
            Directory.CreateDirectory(Path.Combine(mes, "Recibidos"));
            // The emitted CFDI has Rfc as emitter and a total of 1160.00; the received one has Rfc
            // as receiver and 580.00, matching the two index rows written below.
            File.WriteAllText(Path.Combine(mes, "Emitidos", UuidEmitido + ".xml"), Cfdi(UuidEmitido, Rfc, "XAXX010101000", "1160.00"));
            File.WriteAllText(Path.Combine(mes, "Recibidos", UuidRecibido + ".xml"), Cfdi(UuidRecibido, "BBB020202BBB", Rfc, "580.00"));
            File.WriteAllText(Path.Combine(mes, "indice.json"), new JsonObject
            {
                ["version"] = 1, ["rfc"] = Rfc, ["mes"] = Mes, ["actualizado"] = Mes + "-28T10:05:00",
                ["cfdi"] = new JsonArray(
                    Renglon(UuidEmitido, "emitido", Rfc, "XAXX010101000", 1160m),
                    Renglon(UuidRecibido, "recibido", "BBB020202BBB", Rfc, 580m)),
            }.ToJsonString());
        }

        /// <summary>
        /// One index entry; its fecha is the tenth of the previous month, the same day as the XML
        /// that Cfdi writes, and total is stored as a JSON number.
        /// </summary>
        static JsonObject Renglon(string uuid, string direccion, string re, string rr, decimal total) => new JsonObject
        {
            ["documento"] = "cfdi", ["uuid"] = uuid, ["direccion"] = direccion, ["fecha"] = DateTime.Now.AddMonths(-1).ToString("yyyy-MM") + "-10T12:00:00",
            ["rfc_emisor"] = re, ["nombre_emisor"] = "Emisor " + re, ["rfc_receptor"] = rr, ["nombre_receptor"] = "Receptor " + rr,
            ["tipo"] = "I", ["estatus"] = "vigente", ["total"] = total, ["tiene_xml"] = true,
        };

        /// <summary>Un CFDI 4.0 timbrado, lo que el visor y la importación leen de él.</summary>
        public string Cfdi(string uuid, string emisor, string receptor, string total) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\" Serie=\"A\" Folio=\"7\" Fecha=\"" + Mes + "-10T12:00:00\"" +
            " SubTotal=\"" + (decimal.Parse(total, System.Globalization.CultureInfo.InvariantCulture) / 1.16m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "\"" +
            " Total=\"" + total + "\" Moneda=\"MXN\" TipoDeComprobante=\"I\" MetodoPago=\"PUE\" FormaPago=\"03\" LugarExpedicion=\"01000\">" +
            "<cfdi:Emisor Rfc=\"" + emisor + "\" Nombre=\"Emisor " + emisor + "\" RegimenFiscal=\"601\"/>" +
            "<cfdi:Receptor Rfc=\"" + receptor + "\" Nombre=\"Receptor " + receptor + "\" UsoCFDI=\"G03\"/>" +
            "<cfdi:Conceptos><cfdi:Concepto ClaveProdServ=\"84111506\" Cantidad=\"1\" Descripcion=\"Servicio\" ValorUnitario=\"1\" Importe=\"1\"/></cfdi:Conceptos>" +
            "<cfdi:Complemento><tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" Version=\"1.1\" UUID=\"" + uuid +
            "\" FechaTimbrado=\"" + Mes + "-10T12:01:00\"/></cfdi:Complemento></cfdi:Comprobante>";

        /// <summary>Arranca el programa como el usuario: TableroFiscal.exe con sus argumentos.</summary>
        public TableroVentana Abrir(params string[] args)
        {
            // Captured by the queued action and read by Esperar's error callback, so an exception
            // from Main ends the waits at once instead of after 30 seconds.
            Exception error = null;
            // Forms already open before this run; the new FormTablero is the first one not in this
            // list and not disposed, so forms left from an earlier run cannot match.
            var antes = Formas();
            // Reset before queuing, so Dispose waits for this run's Main to return.
            _terminado.Reset();
            // If an earlier run's Main has not returned yet, this run waits in the queue behind
            // it.
            HiloDeVentanas.Add(() =>
            {
                // The entry point gets the args array as its single string[] parameter, as the
                // executable would receive it.
                try { typeof(FormTablero).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
                catch (Exception e) { error = e; }
                finally { _terminado.Set(); }
            });
            Form = Esperar(() => Formas().OfType<FormTablero>().FirstOrDefault(f => !antes.Contains(f) && !f.IsDisposed), 30, () => error);
            // The WebView2 is taken as the form's first control; the cast throws if that control
            // is something else.
            var web = (Microsoft.Web.WebView2.WinForms.WebView2)Form.Controls[0];
            // La portada ya navegó cuando el programa terminó de revisar la licencia.
            Core = Esperar(() => web.CoreWebView2?.Source != null ? web.CoreWebView2 : null, 30, () => error);
            // The handler is attached only after Source is set, so messages published before that
            // are not seen here.
            Core.MensajePublicado += json =>
            {
                var m = JsonNode.Parse(json);
                // Event messages are queued and are never taken as replies.
                if (m["evento"] != null) { Eventos.Enqueue(m); return; }
                // TryRemove completes each request at most once; a reply whose id has no pending
                // request is dropped.
                if (_esperas.TryRemove((int)m["id"], out var t)) t.TrySetResult(m);
            };
            return this;
        }

        /// <summary>Lo que la página manda con chrome.webview.postMessage, y lo que le contestan.</summary>
        public JsonNode Pedir(string op, JsonObject args = null, int segundos = 60)
        {
            int id = Interlocked.Increment(ref _id);
            var t = new TaskCompletionSource<JsonNode>();
            _esperas[id] = t;
            // args is deep-cloned because a JsonNode can belong to only one parent, so the
            // caller's object stays reusable; a null args is sent as an empty object.
            Core.RecibirDePagina(new JsonObject { ["id"] = id, ["op"] = op, ["args"] = args?.DeepClone() ?? new JsonObject() }.ToJsonString());
            // Blocks for up to segundos, 60 by default; on timeout the exception names the
            // operation.
            if (!t.Task.Wait(TimeSpan.FromSeconds(segundos))) throw new TimeoutException("sin respuesta a " + op);
            return t.Task.Result;
        }

        /// <summary>La respuesta de una operación que debe salir bien: sus datos.</summary>
        public JsonNode Datos(string op, JsonObject args = null, int segundos = 60)
        {
            var r = Pedir(op, args, segundos);
            // The cast throws if ok is missing; when ok is false the error text goes into the
            // exception message.
            if ((bool)r["ok"] != true) throw new Exception(op + ": " + r["error"]);
            return r["datos"];
        }

        public static Form[] Formas()
        {
            // Copying Application.OpenForms can throw InvalidOperationException when forms open or
            // close during the copy; it retries every 50 ms, and a failure on the 21st attempt is
            // let through.
            for (int i = 0; ; i++)
                try { return Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) when (i < 20) { Thread.Sleep(50); }
        }

        /// <summary>
        /// Polls f every 100 ms until it returns non-null or segundos pass. The error callback is
        /// checked first on each pass, so a failed program ends the wait with that exception as the
        /// inner one. On timeout the message lists the open forms' type names and marks the
        /// disposed ones.
        /// </summary>
        public static T Esperar<T>(Func<T> f, int segundos, Func<Exception> error = null) where T : class
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            while (DateTime.Now < limite)
            {
                var e = error?.Invoke();
                if (e != null) throw new Exception("el programa terminó con error", e);
                var v = f();
                if (v != null) return v;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no llegó a tiempo; ventanas: " + string.Join(", ", Formas().Select(x => x.GetType().Name + (x.IsDisposed ? "(cerrada)" : ""))));
        }

        public void Dispose()
        {
            try
            {
                // Close runs on the form's own thread through Invoke; the catch covers the form
                // being disposed between the check and the Invoke.
                if (Form != null && !Form.IsDisposed) Form.Invoke((Action)(() => Form.Close()));
                // Lets Main return before the variables are cleared and the folder is deleted;
                // after 15 seconds cleanup goes ahead anyway.
                _terminado.Wait(TimeSpan.FromSeconds(15));
            }
            catch (ObjectDisposedException) { }
            foreach (var v in Variables) Environment.SetEnvironmentVariable(v, null);
            // A failed delete is swallowed, so Dispose never throws from it.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>Un servidor SMTP mínimo en 127.0.0.1: acepta el correo y lo guarda tal cual llegó.</summary>
    sealed class SmtpDePrueba : IDisposable
    {
        /// <summary>
        /// Port 0 makes the system pick a free loopback port; Puerto reads it back once Start has
        /// run.
        /// </summary>
        readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each message body as received, without the closing dot line; writes happen under a lock
        /// on this list.
        /// </summary>
        public readonly List<string> Correos = new List<string>();
        public int Puerto => ((IPEndPoint)_l.LocalEndpoint).Port;

        public SmtpDePrueba()
        {
            _l.Start();
            // Serves one client at a time on a pool thread, and the next connection is accepted
            // only after the current one ends. Once Dispose stops the listener, AcceptTcpClient
            // throws and the catch ends the loop.
            Task.Run(() => { try { while (true) Atender(_l.AcceptTcpClient()); } catch { } });
        }

        /// <summary>
        /// Answers each line by its first word, in any case: EHLO, HELO and anything unrecognized
        /// get 250, DATA collects lines up to a lone dot, and QUIT replies 221 and ends the
        /// session. NewLine is CRLF as SMTP requires, and AutoFlush sends each reply at once.
        /// </summary>
        void Atender(TcpClient c)
        {
            using (c)
            using (var s = c.GetStream())
            using (var r = new StreamReader(s, Encoding.ASCII))
            using (var w = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                w.WriteLine("220 127.0.0.1 ESMTP");
                string linea;
                while ((linea = r.ReadLine()) != null)
                {
                    var cmd = linea.Split(' ')[0].ToUpperInvariant();
                    if (cmd == "EHLO" || cmd == "HELO") w.WriteLine("250 127.0.0.1");
                    else if (cmd == "DATA")
                    {
                        w.WriteLine("354 fin con .");
                        // Body lines are joined again with Environment.NewLine, and dot-stuffed
                        // lines are kept as they arrived.
                        var sb = new StringBuilder();
                        while ((linea = r.ReadLine()) != null && linea != ".") sb.AppendLine(linea);
                        lock (Correos) Correos.Add(sb.ToString());
                        w.WriteLine("250 aceptado");
                    }
                    else if (cmd == "QUIT") { w.WriteLine("221 adios"); return; }
                    else w.WriteLine("250 OK");
                }
            }
        }

        public void Dispose() => _l.Stop();
    }
}
